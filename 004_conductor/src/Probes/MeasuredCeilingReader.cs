using System.Text.Json;
using PriroTec.LmStudio;
using PriroTec.ProbeSuite.Orchestration.Screens;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// The SINGLE reader of a model's measured ceiling. It never
/// invents a number. Only a COMPLETED run counts and only a TAVAN_VAR /
/// TAVAN_YOK verdict; a running / failed / killed probe says nothing
/// ceiling-shaped.
/// </summary>
public sealed class MeasuredCeilingReader
{
    private readonly IProbeRunStore _runs;

    // A model with ≥3 completed runs is well past the default
    // history window, and the DOM guard must see every config attempt.
    public const int ScanDepth = 20;

    public MeasuredCeilingReader(IProbeRunStore runs) => _runs = runs;

    public MeasuredCeiling Latest(string modelKey)
        => ReadAll(modelKey).FirstOrDefault() ?? MeasuredCeiling.NotMeasured(modelKey);

    public const int HistoryDepth = 3;

    /// <summary>
    /// The one place that decides which ceiling counts as the model's. Runs
    /// are ordered newest-first, so element 0 is the latest run. The latest
    /// run is always reported; older runs are reported only while they were
    /// made on this same disk configuration — on a change, prior
    /// values are history, not the model's state.
    /// </summary>
    public MeasuredCeilingHistory History(string modelKey, int max = HistoryDepth)
    {
        var all = ReadAll(modelKey);
        if (all.Count == 0)
        {
            return new MeasuredCeilingHistory(
                MeasuredCeiling.NotMeasured(modelKey), [], 0);
        }

        var latest = all[0];
        var hash = latest.DiskConfigHash;
        var sameConfig = string.IsNullOrEmpty(hash)
            ? [latest]
            : all.Where(c => string.Equals(c.DiskConfigHash, hash, StringComparison.Ordinal))
                 .Take(max).ToList();
        var otherCount = string.IsNullOrEmpty(hash)
            ? all.Count - 1
            : all.Count(c => !string.Equals(c.DiskConfigHash, hash, StringComparison.Ordinal));
        return new MeasuredCeilingHistory(latest, sameConfig, otherCount);
    }

    private List<MeasuredCeiling> ReadAll(string modelKey)
    {
        if (string.IsNullOrWhiteSpace(modelKey))
        {
            return [];
        }

        return _runs.ListByModel(modelKey, ScanDepth, kind: "ceiling")
            .Where(r => r.Status == ProbeRunStatus.Completed)
            .OrderByDescending(r => r.CompletedAt ?? r.UpdatedAt)
            .Select(FromRun)
            .Where(c => c is not null)
            .Select(c => c!)
            .ToList();
    }

    /// <summary>
    /// The newest completed run, read as a blocked attempt when its
    /// verdict is KOSULAMADI; null otherwise. Completed runs only — a
    /// running probe blocks nothing.
    /// </summary>
    public CeilingBlockedAttempt? LastBlocked(string modelKey)
    {
        if (string.IsNullOrWhiteSpace(modelKey))
        {
            return null;
        }

        var run = _runs.ListByModel(modelKey, ScanDepth, kind: "ceiling")
            .Where(r => r.Status == ProbeRunStatus.Completed)
            .OrderByDescending(r => r.CompletedAt ?? r.UpdatedAt)
            .FirstOrDefault();
        return run is null ? null : BlockedFromRun(run);
    }

    internal static CeilingBlockedAttempt? BlockedFromRun(ProbeRunRecord run)
    {
        if (string.IsNullOrEmpty(run.OutcomeSummaryJson))
        {
            return null;
        }

        try
        {
            var root = JsonDocument.Parse(run.OutcomeSummaryJson!).RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || Text(root, "verdict") != "KOSULAMADI")
            {
                return null;
            }

            return new CeilingBlockedAttempt(
                    run.Id,
                    run.CompletedAt ?? run.UpdatedAt,
                    Text(root, "setupBlock"))
            {
                ReasonCode = Text(root, "setupBlockCode"),
                ReasonParams = root.TryGetProperty("setupBlockParams", out var p)
                    && p.ValueKind == JsonValueKind.Object
                    ? p.EnumerateObject()
                        .ToDictionary(
                            prop => prop.Name,
                            prop => (object)prop.Value.Clone(),
                            StringComparer.Ordinal)
                    : null,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The ceiling a probe run measured, from its stored outcome. null when
    /// the run has no TAVAN_VAR / TAVAN_YOK verdict to read.
    /// <see cref="MeasuredCeiling.DiskConfigHash"/> is the hash of the exact
    /// setting set the ceiling probe measured; the caller compares it to the
    /// model's current disk hash.
    /// </summary>
    public static MeasuredCeiling? FromRun(ProbeRunRecord run)
    {
        if (string.IsNullOrEmpty(run.OutcomeSummaryJson))
        {
            return null;
        }

        try
        {
            var root = JsonDocument.Parse(run.OutcomeSummaryJson!).RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            var verdict = Text(root, "verdict");
            if (verdict != "TAVAN_VAR" && verdict != "TAVAN_YOK")
            {
                return null;
            }
            var detail = Child(root, "detail");
            var result = Child(detail, "result");

            return new MeasuredCeiling(
                ModelKey: run.ModelKey,
                State: verdict,
                Ceiling: verdict == "TAVAN_VAR" ? Long(result, "ceilingCtx") : null,
                RunId: run.Id,
                MeasuredAt: run.CompletedAt ?? run.UpdatedAt,
                DiskConfigHash: Text(Child(detail, "diskConfig"), "contentHash"),
                AllocObservation: Text(root, "allocObservation"),
                CeilingTps: Double(result, "ceilingTps"),
                HeadroomMib: Int(result, "headroomMib"),
                KCacheQuantization: Text(Child(detail, "diskConfig"), "kCacheQuantization"),
                VCacheQuantization: Text(Child(detail, "diskConfig"), "vCacheQuantization"),
                OffloadRatio: Double(Child(detail, "diskConfig"), "offloadRatio"),
                Prediction: ReadPrediction(Child(detail, "diskConfig")),
                // What the ceiling was measured under, nested under
                // detail.hardware.
                Hardware: Read<HardwareSignature>(detail, "hardware"),
                // Whether the ceiling search hit its own cap.
                SearchCapped: Bool(result, "searchCapped"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static PredictionConfigSnapshot? ReadPrediction(JsonElement? diskConfig)
        => Read<PredictionConfigSnapshot>(diskConfig, "prediction");

    // A nested object read back as its typed record; null when it is absent
    // or unreadable.
    private static T? Read<T>(JsonElement? parent, string name) where T : class
    {
        if (parent is not { ValueKind: JsonValueKind.Object } el
            || !el.TryGetProperty(name, out var child)
            || child.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<T>(child, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // --- tolerant member access

    private static JsonElement? Child(JsonElement? parent, string name)
    {
        if (parent is not { ValueKind: JsonValueKind.Object } el
            || !el.TryGetProperty(name, out var child)
            || child.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        return child;
    }

    private static string? Text(JsonElement? el, string name)
        => el is { ValueKind: JsonValueKind.Object } o
           && o.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    private static long? Long(JsonElement? el, string name)
        => el is { ValueKind: JsonValueKind.Object } o
           && o.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.Number
           && v.TryGetInt64(out var n)
            ? n
            : null;

    private static int? Int(JsonElement? el, string name)
        => el is { ValueKind: JsonValueKind.Object } o
           && o.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.Number
           && v.TryGetInt32(out var n)
            ? n
            : null;

    private static bool? Bool(JsonElement? el, string name)
        => el is { ValueKind: JsonValueKind.Object } o
           && o.TryGetProperty(name, out var v)
           && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean()
            : null;

    private static double? Double(JsonElement? el, string name)
        => el is { ValueKind: JsonValueKind.Object } o
           && o.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.Number
           && v.TryGetDouble(out var d)
            ? d
            : null;
}

/// <summary>
/// The DOM's ONE ceiling endpoint: the measured ceiling, its
/// staleness against the current disk config, the same-config history and
/// the newest blocked attempt.
/// </summary>
public static class MeasuredCeilingEndpoints
{
    public static IResult GetCeiling(string? model, MeasuredCeilingReader reader)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            throw ProbeErrors.ModelRequired().ToException();
        }

        var key = model.Trim();

        // The disk hash this ceiling is judged against.
        var history = reader.History(key);
        var latest = history.Latest;
        var disk = LoadConfigProbe.Locate(key, null, null);

        // Verdict vs CONFIG, not vs the clock — no
        // timestamp path, and never judged off a not-measured ceiling.
        var staleness = latest.State == "OLCULMEDI"
            ? null
            : MeasurementStaleness.Compare(latest.DiskConfigHash, disk.ContentHash);

        return Results.Ok(new MeasuredCeilingView(
            latest.ModelKey,
            latest.State,
            latest.Ceiling,
            latest.CeilingTps,
            latest.HeadroomMib,
            latest.RunId,
            latest.MeasuredAt,
            latest.DiskConfigHash,
            latest.AllocObservation,
            latest.KCacheQuantization,
            latest.VCacheQuantization,
            latest.OffloadRatio,
            latest.Prediction,
            latest.ConfigRecorded,
            staleness,
            disk.ContentHash,
            // The same-config ceilings.
            [
                .. history.SameConfig.Select(c =>
                    new CeilingHistoryEntry(
                        c.State,
                        c.Ceiling,
                        c.CeilingTps,
                        c.RunId,
                        c.MeasuredAt))
            ],
            history.OtherCount,
            // DOM guard: the search cap, the hardware and the newest
            // KOSULAMADI attempt.
            latest.SearchCapped,
            latest.Hardware,
            reader.LastBlocked(key)));
    }
}

/// <summary>
/// One entry of the same-config ceiling history.
/// </summary>
public sealed record CeilingHistoryEntry(
    string State,
    long? Ceiling,
    double? CeilingTps,
    string? RunId,
    DateTimeOffset? MeasuredAt);
