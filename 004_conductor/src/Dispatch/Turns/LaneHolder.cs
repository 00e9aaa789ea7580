/*
 * Immutable records describing who holds a lane. Id, Status and Host are required, and the
 * dispatch, turn, task, timing and coordinator details default to null when unknown.
 */
namespace PriroTec.Conductor.Dispatch.Turns
{
    public sealed record LaneHolder(
        string Id, string Status, string Host,
        string? DispatchId = null, string? TurnId = null, string? TurnName = null,
        string? Project = null, string? TaskRef = null, int? TaskNumber = null,
        int? PhaseNumber = null, string? Intent = null, string? Standing = null,
        string? BirthOutcome = null,
        DateTimeOffset? OpenedAt = null,
        LaneCoordinator? Coordinator = null,
        string? HostCode = null);

    /// <summary>
    /// Coordinator nested in a holder. Address and Liveness are required, and the current name and
    /// absence code are optional.
    /// </summary>
    public sealed record LaneCoordinator(string Address, string Liveness,
                                         string? CurrentName = null, string? AbsenceCode = null);
}
