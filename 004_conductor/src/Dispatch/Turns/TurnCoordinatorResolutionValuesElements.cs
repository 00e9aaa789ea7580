/*
 * Defines the result records for reading a coordinator's lock and identity, plus the string codes
 * that name the outcomes of resolving a coordinator. Both verdicts treat success as having no
 * failure.
 */
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed record CoordinatorReading(string Liveness, string CurrentName);

public sealed record CoordinatorLockVerdict(
    ConductorError? Failure,
    string? Takeover,
    string? Warning)
{
    /// <summary>
    /// Ok depends only on Failure, so a successful verdict can still carry a Takeover or a Warning.
    /// </summary>
    public bool Ok => Failure is null;
}

public sealed record CoordinatorIdentityVerdict(
    string? SessionId,
    CodedText EvidenceText,
    ConductorError? Failure)
{
    public bool Ok => Failure is null;
    /// <summary>
    /// Evidence returns only EvidenceText.Text.
    /// </summary>
    public string Evidence => EvidenceText.Text;
}

public static class TurnCoordinatorResolutionCodes
{
    public const string Resolved = "turn.coordinator.resolution.resolved";
    public const string ResolvedRows = "turn.coordinator.resolution.resolved.rows";
    public const string Anonymous = "turn.coordinator.resolution.anonymous";
    public const string Absent = "turn.coordinator.resolution.absent";
    public const string AbsentUnread = "turn.coordinator.resolution.absent.unread";
    public const string Ambiguous = "turn.coordinator.resolution.ambiguous";

    /// <summary>
    /// Lists each of the six codes once, in the order they are declared.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Resolved,
        ResolvedRows,
        Anonymous,
        Absent,
        AbsentUnread,
        Ambiguous
    ];
}
