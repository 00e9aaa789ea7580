/*
 * Immutable record of where a build request came from: a required trigger string, optional lane,
 * turn, coordinator and caller details, and a coordinator absence split into text, code and
 * params.
 */
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Builds;

public sealed record BuildRequestOrigin(
    string Trigger, string? Lane = null, string? LaneTreePath = null,
    string? TurnName = null, string? CoordinatorAddress = null,
    string? CoordinatorSessionId = null, string? Caller = null,
    string? CoordinatorAbsence = null, string? CoordinatorAbsenceCode = null,
    IReadOnlyDictionary<string, object>? CoordinatorAbsenceParams = null)
{
    /// <summary>
    /// Returns a copy with the three coordinator absence fields set from one CodedText, or all
    /// cleared when given null.
    /// </summary>
    public BuildRequestOrigin WithCoordinatorAbsence(CodedText? absence) =>
        this with { CoordinatorAbsence = absence?.Text, CoordinatorAbsenceCode = absence?.Code, CoordinatorAbsenceParams = absence?.Params };

    public const string LaneRequest = "lane-request";
    public const string VerifyDispatch = "verify-dispatch";
    public const string AcceptGate = "accept-gate";
    public const string LaneProbe = "lane-probe";
    public const string LaneOldCodeRequest = "lane-old-code";
}
