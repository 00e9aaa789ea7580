using System.Globalization;
using System.Text;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// Dogrulama agacinda biten islerin dotnet-test adimlarinda suite suresinin
/// artip artmadigini saptar. <see cref="Window"/> genisligindeki son pencere
/// (son 7 gun) ile ondan onceki pencere (7-14 gun once) medyanlari
/// <c>(son - onceki) / onceki</c> orani ile karsilastirilir.
/// </summary>
/// <remarks>
/// <para>
/// Gruplama (proje, adim adi) ciftine gore yapilir; her grup icin toplam adim suresi
/// ve test sayisi medyanlari ile en cok buyuyen test siniflari raporlanir.
/// </para>
/// </remarks>
public static class BuildDurationTrend
{
    /// <summary>Her pencere icin analiz zaman penceresi genisligi (7 gun).</summary>
    public static readonly TimeSpan Window = TimeSpan.FromDays(7);

    /// <summary>
    /// Medyan sure artisi bu orani astiginda grup bulgu olarak isaretlenir.
    /// 0.25 = +%25.
    /// </summary>
    public const double GrowthFindingRatio = 0.25;

    /// <summary>
    /// Bulgu icin her pencerede bulunmasi gereken en az adim sayisi.
    /// </summary>
    public const int MinJobsPerWindow = 3;

    /// <summary>Her grup icin raporlanan en cok buyuyen sinif sayisi.</summary>
    public const int TopGrowingClasses = 5;

    /// <summary>
    /// Her calistirma yeri icin dotnet-test adiminin etiket oneki (etiket + bosluk);
    /// adim adlari bu oneklerden biriyle basliyorsa dotnet-test adimi sayilir.
    /// </summary>
    private static readonly IReadOnlyList<string> DotnetTestLabels = Enum.GetValues<BuildStepHost>()
        .Select(host => $"{new BuildStepSpec(BuildStepKind.DotnetTest, "", null, null, null, host, null).RunLabel} ")
        .ToList();

    public static BuildDurationTrendReport Compute(IEnumerable<BuildJobRecord> jobs, DateTimeOffset now)
    {
        var currentStart = now - Window;
        var previousStart = currentStart - Window;

        var steps = jobs
            .Where(j => j is not null && j.TreeKind == BuildTreeKind.Verify && j.Status == BuildJobStatus.Done)
            .Select(j => (Job: j, At: j.StartedAt ?? j.QueuedAt))
            .Where(x => x.At >= previousStart && x.At < now)
            .SelectMany(x => (x.Job.Steps ?? Array.Empty<BuildStepResult>())
                .Where(s => DotnetTestLabels.Any(label => s.Name.StartsWith(label, StringComparison.Ordinal)) && s.Tests is not null)
                .Select(s => (x.Job.Request.Project, StepName: s.Name, Current: x.At >= currentStart, Step: s)))
            .ToList();

        var groups = steps
            .GroupBy(s => (s.Project, s.StepName))
            .OrderBy(g => g.Key.Project, StringComparer.Ordinal)
            .ThenBy(g => g.Key.StepName, StringComparer.Ordinal)
            .Select(g =>
            {
                var current = g.Where(s => s.Current).Select(s => s.Step).ToList();
                var previous = g.Where(s => !s.Current).Select(s => s.Step).ToList();
                var currentStats = Stats(current);
                var previousStats = Stats(previous);
                double? growth = currentStats is not null && previousStats is not null && previousStats.MedianDurationMs > 0
                    ? (double)(currentStats.MedianDurationMs - previousStats.MedianDurationMs) / previousStats.MedianDurationMs
                    : null;
                var finding = growth > GrowthFindingRatio && current.Count >= MinJobsPerWindow && previous.Count >= MinJobsPerWindow;
                return new BuildDurationTrendGroup(
                    g.Key.Project,
                    g.Key.StepName,
                    currentStats,
                    previousStats,
                    growth,
                    finding,
                    GrowingClasses(current, previous));
            })
            .ToList();

        return new BuildDurationTrendReport(now, Window, groups, groups.Count(g => g.Finding));
    }

    private static BuildDurationWindowStats? Stats(IReadOnlyList<BuildStepResult> steps) =>
        steps.Count == 0
            ? null
            : new BuildDurationWindowStats(
                steps.Count,
                Median(steps.Select(s => s.DurationMs)),
                Median(steps.Select(s => (long)s.Tests!.Total)));

    /// <summary>Iki pencerede de bulunan ve medyan suresi en cok artan test siniflari.</summary>
    private static IReadOnlyList<BuildClassGrowth> GrowingClasses(IReadOnlyList<BuildStepResult> current, IReadOnlyList<BuildStepResult> previous)
    {
        var c = ClassMedians(current);
        var p = ClassMedians(previous);
        return c
            .Where(kv => p.ContainsKey(kv.Key))
            .Select(kv => new BuildClassGrowth(kv.Key, p[kv.Key], kv.Value, kv.Value - p[kv.Key]))
            .Where(g => g.DeltaMs > 0)
            .OrderByDescending(g => g.DeltaMs)
            .ThenBy(g => g.Class, StringComparer.Ordinal)
            .Take(TopGrowingClasses)
            .ToList();
    }

    /// <summary>Adimlardaki sinif surelerinin sinif basina medyani; sinif suresi olmayan adimlar atlanir.</summary>
    private static Dictionary<string, long> ClassMedians(IReadOnlyList<BuildStepResult> steps) =>
        steps
            .SelectMany(s => s.Timings?.Classes ?? Array.Empty<TestClassDuration>())
            .GroupBy(c => c.Class, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => Median(g.Select(c => c.DurationMs)), StringComparer.Ordinal);

    /// <summary>Siralanmis degerlerin medyani (cift sayida alt medyan).</summary>
    private static long Median(IEnumerable<long> values)
    {
        var ordered = values.Order().ToList();
        return ordered[(ordered.Count - 1) / 2];
    }

    /// <summary>Raporu okunabilir metin olarak yazar.</summary>
    public static string Render(BuildDurationTrendReport report)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.AppendLine("# Suite suresi egilimi (dotnet-test, dogrulama agaci)");
        sb.AppendLine();
        sb.AppendLine(inv, $"Uretildi: {report.GeneratedAt:o}");
        sb.AppendLine(inv, $"Pencere: {report.Window.TotalDays:0} gun (son pencere / onceki pencere); medyan adim suresi.");
        sb.AppendLine(inv, $"Bulgu esigi: medyan artisi > %{GrowthFindingRatio * 100:0}, her pencerede en az {MinJobsPerWindow} is.");
        sb.AppendLine(inv, $"Bulgu: {report.FindingCount}");
        if (report.Groups.Count == 0)
        {
            sb.AppendLine();
            sb.AppendLine("Iki pencerede de dogrulama agacinda sayi ureten dotnet-test adimi yok.");
            return sb.ToString();
        }
        foreach (var g in report.Groups)
        {
            sb.AppendLine();
            sb.AppendLine(inv, $"## {g.Project} · {g.Step}{(g.Finding ? " [BULGU]" : "")}");
            sb.AppendLine(inv, $"- son pencere: {Fmt(g.Current)}");
            sb.AppendLine(inv, $"- onceki pencere: {Fmt(g.Previous)}");
            sb.AppendLine(inv, $"- degisim: {(g.Growth is null ? "karsilastirilamaz (bir pencere bos)" : $"{g.Growth.Value * 100:+0.0;-0.0;0.0}%")}");
            if (g.GrowingClasses.Count > 0)
            {
                sb.AppendLine("- en cok buyuyen siniflar (medyan toplam sure):");
                foreach (var c in g.GrowingClasses)
                    sb.AppendLine(inv, $"  - {c.Class}: {c.PreviousMs} ms -> {c.CurrentMs} ms (+{c.DeltaMs} ms)");
            }
        }
        return sb.ToString();
    }

    internal static string Fmt(BuildDurationWindowStats? s) =>
        s is null ? "is yok" : string.Create(CultureInfo.InvariantCulture, $"{s.Jobs} is, medyan {s.MedianDurationMs} ms, medyan {s.MedianTests} test");
}

/// <summary>Suite suresi egilimi raporu.</summary>
/// <param name="GeneratedAt">Raporun uretildigi an.</param>
/// <param name="Window">Pencere genisligi.</param>
/// <param name="Groups">(proje, adim) gruplari.</param>
/// <param name="FindingCount">Bulgu olarak isaretlenen grup sayisi.</param>
public sealed record BuildDurationTrendReport(
    DateTimeOffset GeneratedAt,
    TimeSpan Window,
    IReadOnlyList<BuildDurationTrendGroup> Groups,
    int FindingCount);
