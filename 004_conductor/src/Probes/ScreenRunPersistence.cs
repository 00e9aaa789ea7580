using System.Text.Json;
using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.Orchestration.Screens;

namespace PriroTec.Conductor.Probes;

/// <summary>Projects a finished screen execution into the run record: the compact outcome summary, the warnings and the evidence
/// paths. Kept pure so the mapping is covered without a DI host.</summary>
public static class ScreenRunPersistence
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static ProbeRunRecord ApplyOutcome(ProbeRunRecord run, ScreenRunOutcome outcome)
    {
        var now = DateTimeOffset.UtcNow;
        return run with
        {
            Status = ProbeRunStatus.Completed,
            OutcomeSummaryJson = JsonSerializer.Serialize(new ScreenOutcomeSummary(
                outcome.ModelKey, outcome.Kind, outcome.Verdict, outcome.SetupBlock, outcome.SetupBlock is not null,
                outcome.AllocObservation, ParseDetail(outcome.DetailJson, out var unparsed), unparsed)
            {
                SetupBlockCode = outcome.SetupBlockNote?.Code,
                SetupBlockParams = outcome.SetupBlockNote?.Params,
            }, Json),
            AxisResultsJson = null,
            WarningsJson = JsonSerializer.Serialize(outcome.Warnings, Json),
            WarningParts = outcome.Warnings.Select(w => ProbeRunWarningCodes.SuiteText(w).Part("warnings")).ToList(),
            EvidencePathsJson = string.IsNullOrWhiteSpace(outcome.EvidencePath) ? null : JsonSerializer.Serialize(
                new Dictionary<string, string> { [outcome.Kind] = outcome.EvidencePath }, Json),
            Error = null,
            ErrorCode = null,
            ErrorParams = null,
            UpdatedAt = now,
            CompletedAt = now,
        };
    }

    private static JsonElement? ParseDetail(string? detailJson, out string? unparsed)
    {
        unparsed = null;
        if (string.IsNullOrWhiteSpace(detailJson))
        {
            return null;
        }

        try
        {
            return JsonDocument.Parse(detailJson).RootElement.Clone();
        }
        catch (JsonException)
        {
            unparsed = detailJson;
            return null;
        }
    }
}

/// <summary>Compact screen-run summary kept on the run record as JSON.</summary>
public sealed record ScreenOutcomeSummary(
    string ModelKey,
    string Kind,
    string? Verdict,
    string? SetupBlock,
    bool Blocked,
    string? AllocObservation,
    JsonElement? Detail,
    string? DetailUnparsed)
{
    /// <summary>Stable key for how the run's preparation stopped, with optional placeholder params.</summary>
    public string? SetupBlockCode { get; init; }

    public IReadOnlyDictionary<string, object>? SetupBlockParams { get; init; }
}
