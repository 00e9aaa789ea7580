/*
 * Serves the LM Studio status: it probes the backend and reads the loaded model windows at the
 * same time, then maps both readings into one view.
 */
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Dispatch.Local;

/// <summary>
/// Local backend durumu — gercek probe, sahte degil.
/// Durum Reachable/Unreachable/Unmeasured olarak olculmus okumadan turetilir.
/// </summary>
public static class LocalModelEndpoints
{
    public const string Reachable = "reachable";
    public const string Unreachable = "unreachable";
    public const string Unmeasured = "unmeasured";

    public static async Task<IResult> GetLmStudioStatus(
        ILocalBackendProbe probe,
        ILocalLoadedWindowReader windows,
        CancellationToken ct)
    {
        // Both tasks start before either is awaited, so the two reads overlap.
        var readingTask = probe.ProbeAsync(ct: ct);
        var loadedTask = windows.ReadLoadedAsync(ct);
        var reading = await readingTask;
        var loaded = await loadedTask;
        return Results.Ok(StatusOf(reading, loaded));
    }

    /// <summary>
    /// An unmeasured reading wins over Ok. Model lists appear only when Ok. Detail is always passed
    /// on. The window list is null when loaded.Models is null.
    /// </summary>
    public static LmStudioStatusView StatusOf(LocalBackendReading reading, LoadedModelsReading loaded) => new(
        !reading.Measured ? Unmeasured : reading.Ok ? Reachable : Unreachable,
        reading.Address,
        reading.Ok ? reading.Models : null,
        reading.Ok ? reading.Loaded : null,
        reading.Detail,
        loaded.Models?.Select(m => new LoadedModelWindowView(m.Key, m.LoadedContextLength)).ToList());
}

/// <summary>Bir yuklu modelin baglam penceresi.</summary>
public sealed record LoadedModelWindowView(string Key, long? LoadedContextLength);
