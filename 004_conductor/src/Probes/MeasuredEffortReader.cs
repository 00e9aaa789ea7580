using System.Text.Json;
using PriroTec.LmStudio;
using PriroTec.ProbeSuite.Orchestration.Screens;

namespace PriroTec.Conductor.Probes;

/// <summary>Bir modelin etki geçmişi: en son ölçüm, aynı config'teki ölçümler (en yenisi ilk) ve
/// farklı config'teki ölçüm sayısı.</summary>
public sealed record MeasuredEffortHistory(
    MeasuredEffort Latest,
    IReadOnlyList<MeasuredEffort> SameConfig,
    int OtherCount);

/// <summary>Son etki ölçümü — <see cref="MeasuredEffort"/>. Son completed etki koşusu
/// <see cref="EffortDetail"/>la yeniden kurulur. Son kabul denemesi <see cref="MeasuredCeilingReader"/>den
/// okunur.</summary>
public sealed class MeasuredEffortReader
{
    private IProbeRunStore _runs;

    /// <summary>Taranan en fazla etki koşusu sayısı — arşivin tamamı değil, tarama tavanıdır.</summary>
    public const int ScanDepth = 20;

    /// <summary>Etki geçmişi serisinin varsayılan uzunluğu — Latest dahil.</summary>
    public const int HistoryDepth = 3;

    public MeasuredEffortReader(IProbeRunStore runs)
    {
        _runs = runs;
    }

    /// <summary>Son completed ölçüm; yoksa boş kapı gösterilerek belirsiz değil, açıkça
    /// NotMeasured — çekmece ölçülmemiş olarak gösterilir.</summary>
    public MeasuredEffort Latest(string modelKey)
    {
        return ReadAll(modelKey).FirstOrDefault() ?? MeasuredEffort.NotMeasured(modelKey);
    }

    /// <summary>Etki geçmişi: en son ölçüm, son run'ın DiskConfigHash'iyle aynı config'teki en
    /// fazla <paramref name="max"/> run (en yenisi ilk) ve farklı config'teki ölçümlerin sayısı.
    /// Hash yoksa seri yalnız en son ölçümdür.</summary>
    public MeasuredEffortHistory History(string modelKey, int max = HistoryDepth)
    {
        var all = ReadAll(modelKey);
        if (all.Count == 0)
        {
            return new MeasuredEffortHistory(MeasuredEffort.NotMeasured(modelKey), Array.Empty<MeasuredEffort>(), 0);
        }

        var latest = all[0];
        var hash = latest.DiskConfigHash;
        var sameConfig = string.IsNullOrEmpty(hash)
            ? [latest]
            : all.Where(e => string.Equals(e.DiskConfigHash, hash, StringComparison.Ordinal)).Take(max).ToList();
        var otherCount = string.IsNullOrEmpty(hash)
            ? all.Count - 1
            : all.Count(e => !string.Equals(e.DiskConfigHash, hash, StringComparison.Ordinal));
        return new MeasuredEffortHistory(latest, sameConfig, otherCount);
    }

    /// <summary>Son completed etki koşusunun kabul denemesi — <see cref="MeasuredCeilingReader.BlockedFromRun"/> ile okunur.</summary>
    public CeilingBlockedAttempt? LastBlocked(string modelKey)
    {
        if (string.IsNullOrWhiteSpace(modelKey))
        {
            return null;
        }

        var run = Completed(modelKey).FirstOrDefault();
        return run is null ? null : MeasuredCeilingReader.BlockedFromRun(run);
    }

    private List<MeasuredEffort> ReadAll(string modelKey)
    {
        if (string.IsNullOrWhiteSpace(modelKey))
        {
            return new List<MeasuredEffort>();
        }

        return Completed(modelKey).Select(FromRun).Where(e => e is not null).Select(e => e!).ToList();
    }

    private IEnumerable<ProbeRunRecord> Completed(string modelKey) => _runs
        .ListByModel(modelKey, limit: ScanDepth, offset: 0, kind: "effort")
        .Where(r => r.Status == ProbeRunStatus.Completed)
        .OrderByDescending(r => r.CompletedAt ?? r.UpdatedAt);

    /// <summary>Completed koşudan yayınlanabilir etki ölçümü; kararı KULLANILABILIR ya da ETKISIZ
    /// değilse, sınıf kararı ya da kabul kararı yoksa null. Seçilebilir set yalnız KULLANILABILIR
    /// kararda dolar.</summary>
    public static MeasuredEffort? FromRun(ProbeRunRecord run)
    {
        if (string.IsNullOrWhiteSpace(run.OutcomeSummaryJson))
        {
            return null;
        }

        string? verdict;
        EffortDetail? detail;
        try
        {
            using var doc = JsonDocument.Parse(run.OutcomeSummaryJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            verdict = root.TryGetProperty("verdict", out var verdictProp) && verdictProp.ValueKind == JsonValueKind.String
                ? verdictProp.GetString()
                : null;
            if (verdict != "KULLANILABILIR" && verdict != "ETKISIZ")
            {
                return null;
            }

            detail = root.TryGetProperty("detail", out var detailProp) && detailProp.ValueKind == JsonValueKind.Object
                ? JsonSerializer.Deserialize<EffortDetail>(detailProp, Web)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }

        if (detail?.Judgment is null)
        {
            return null;
        }

        var judgment = detail.Acceptance?.Judgment;
        if (judgment is null)
        {
            return null;
        }

        return new MeasuredEffort(
            run.ModelKey,
            verdict,
            detail.Judgment.Classes,
            run.Id,
            run.CompletedAt ?? run.UpdatedAt,
            detail.DiskConfig?.ContentHash,
            detail.Hardware,
            detail)
        {
            Selectable = verdict == "KULLANILABILIR" ? judgment.Selectable : Array.Empty<string>(),
        };
    }

    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
}
