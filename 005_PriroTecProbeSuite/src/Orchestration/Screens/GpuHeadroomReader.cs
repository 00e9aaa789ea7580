using System.Globalization;
using PriroTec.ProbeSuite.Process;

namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// <c>nvidia-smi</c> ile GPU bellek kullanımını okur: her aygıt için dizin, kullanılan ve toplam MiB, sürücü sürümü ve ad.
/// </summary>
public sealed class GpuHeadroomReader(IProcessRunner runner)
{
    public const string Executable = "nvidia-smi";

    /// <summary>
    /// <see cref="Executable"/>'a verilen sorgu argümanları; alan sırası <see cref="Parse"/> ile aynıdır.
    /// </summary>
    public static IReadOnlyList<string> Arguments { get; } = ["--query-gpu=index,memory.used,memory.total,driver_version,name", "--format=csv,noheader,nounits"];

    /// <summary>Satır başına alan sayısı; son alan (<c>name</c>) virgül içerse de bölünmez.</summary>
    private const int FieldCount = 5;

    public async Task<GpuHeadroomReading> ReadAsync(CancellationToken ct = default)
    {
        ProcessResult result;
        try { result = await runner.RunAsync(Executable, Arguments, cancellationToken: ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return Blocked(ProbeBlockNotes.GpuExecFailed(Executable, Trim(ex.Message))); }
        if (!result.Success)
        {
            var cause = FirstLine(result.Stderr) ?? FirstLine(result.Stdout) ?? "(cikti yok)";
            return Blocked(ProbeBlockNotes.GpuExit(Executable, result.ExitCode, Trim(cause)));
        }
        return Parse(result.Stdout);
    }

    /// <summary>CSV çıktısını aygıt belleklerine çözer; çözülemeyen bir satır ya da boş çıktı okumayı engellenmiş sayar.</summary>
    public static GpuHeadroomReading Parse(string? stdout)
    {
        var devices = new System.Collections.Generic.List<GpuDeviceMemory>();
        foreach (var raw in (stdout ?? string.Empty).Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            var f = line.Split(',', FieldCount);
            if (f.Length != FieldCount || !TryInt(f[0], out var index) || !TryInt(f[1], out var used) || !TryInt(f[2], out var total))
                return Blocked(ProbeBlockNotes.GpuUnparsed(Executable, FieldCount, Trim(line)));
            devices.Add(new(index, used, total, Field(f[4]), Field(f[3])));
        }
        if (devices.Count == 0) return Blocked(ProbeBlockNotes.GpuEmpty(Executable));
        return new(devices, devices.Min(d => d.FreeMib), null, Summarize(devices));
    }

    private static GpuHeadroomReading Blocked(CodedNote reason) => new([], null, reason.Text, "(okunamadi)") { BlockNote = reason };

    /// <remarks>Boş alan <c>null</c> olarak döner.</remarks>
    private static string? Field(string value) { var text = value.Trim(); return text.Length > 0 ? text : null; }

    private static string Summarize(System.Collections.Generic.IReadOnlyList<GpuDeviceMemory> devices) =>
        string.Join(" | ", devices.Select(d => $"{d.Index}: {d.UsedMib}/{d.TotalMib} MiB"));

    private static bool TryInt(string value, out int parsed) => int.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out parsed);

    private static string? FirstLine(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);

    private static string Trim(string text) => text.Length > 160 ? text[..160] : text;
}
