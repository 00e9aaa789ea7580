using System.Collections.Generic;
using PriroTec.Conductor.Errors;
namespace PriroTec.Conductor.Dispatch.Turns
{
    // T6.3 memory parity: ahead of each event's text, the recorded evidence
    // the assistant cited, as coded text with optional structured parts.
    public sealed record TurnEvidence(
        CodedText Text, IReadOnlyList<CodedPart>? Parts = null)
    {
        public static TurnEvidence Of(
            string code, string text,
            params (string Name, object? Value)[] parameters)
            => new(CodedText.Of(code, text, parameters));
    }

    // T4.10 REST response shape for a turn roster answer.
    public sealed record TurnRosterReport(
        IReadOnlyList<TurnView> Turns,
        IReadOnlyList<string> LaneConflicts,
        int LiveCount,
        int CooledCount,
        IReadOnlyList<string>? Warnings = null,
        string? CoordinatorResolution = null,
        // T7.10.6 sinks: compact counts and pagination state sit beside the
        // roster data so REST clients can see whether the wire result is
        // complete or a cursor is required for more input.
        TurnRosterCounts? Counts = null,
        TurnRosterGroupPage? Page = null,
        TurnCooledWindow? CooledWindow = null,
        TurnWaitCommand? WaitCommand = null,
        // T7.10.9: additive structured parts for the two long diagnostic
        // strings above. The text properties remain the compatibility
        // fallback; these parts let surfaces translate by code and params.
        IReadOnlyList<CodedPart>? WarningParts = null,
        IReadOnlyList<CodedPart>? LaneConflictParts = null,

        // T7.10.12 structured resolution hint. Keep the prose property above
        // as the compatibility fallback; surfaces with message codes can
        // translate this part by its stable code when it is present.
        string? CoordinatorResolutionCode = null,
        IReadOnlyDictionary<string, object?>? CoordinatorResolutionParams = null,
        IReadOnlyList<TurnHandedOverView>? HandedOverTurns = null,
        // T7.10.12 guidance for empty wait/list answers: labels that point to
        // relevant sibling turns a status filter left out. Omitted from the
        // JSON when null.
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<string>? Hints = null);
}
