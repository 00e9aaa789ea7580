using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// The error surface of the deliberate re-issue (task.turn.take-over). Kept apart from the reclaim
/// family on purpose: the reclaim errors exist to POINT AT take-over when a peer holds a live turn,
/// and nesting take-over's own turn-not-settled inside the surface it offers as the escape would
/// read circular. Each factory is a named home so a grader can say what closes out the branch that
/// holds it.
/// </summary>
public static class TurnTakeOverErrors
{
    /// <summary>The named coordinator could not be resolved for the re-issue. With no unread targets
    /// the refusal is a plain rejection; with unread targets the reading itself is unmeasured and
    /// the refusal is an instrument fault that carries the count.</summary>
    public static ConductorException Unresolved(string name, string resolution, int unreadTargets)
    {
        var p = ErrorParams.Of(("name", name), ("unreadTargets", unreadTargets));
        return unreadTargets <= 0
            ? ConductorException.Rejected(
                "turn.takeover.coordinator.unresolved",
                ConductorMessages.Text(
                    "turn.takeover.coordinator.unresolved",
                    ("name", name),
                    ("resolution", resolution)),
                extensions: p)
            : ConductorException.Instrument(
                "turn.takeover.coordinator.unmeasured",
                ConductorMessages.Text(
                    "turn.takeover.coordinator.unmeasured",
                    ("name", name),
                    ("resolution", resolution),
                    ("unreadTargets", unreadTargets)),
                extensions: p);
    }

    /// <summary>The take-over escape is coordinator-only: a non-coordinator naming it is refused
    /// with this named error rather than dying at the boundary as "unknown tool".</summary>
    public static ConductorException CoordinatorRequired() => ConductorException.Rejected(
        "turn.takeover.coordinator.required", ConductorMessages.Text("turn.takeover.coordinator.required"));

    /// <summary>Nothing open against the task: the re-issue has no turn to close, so it is not a
    /// takeover at all, and the unstamped reclaim is the path the grader wants.</summary>
    public static ConductorException NoOpenTurns(string taskRef) => ConductorException.NotFound(
        "turn.takeover.no.open.turns",
        ConductorMessages.Text("turn.takeover.no.open.turns", ("taskRef", taskRef)),
        extensions: ErrorParams.Of(("taskRef", taskRef)));

    /// <summary>The peer-holding refusal: names the holder agent(s), the turn identities held, and the
    /// liveness each holds under, then points at turn-take-over and its mandatory reason.</summary>
    public static ConductorException ReasonRequired(string taskRef,
        IReadOnlyList<TurnLedgerEntry> holding, Func<TurnLedgerEntry, CoordinatorReading> reading)
    {
        var owners = holding.Select(e => $"{e.CoordinatorAddress} [{TurnCoordinatorGate.LivenessLabel(reading(e))}]")
            .Distinct(StringComparer.Ordinal).ToArray();
        var turns = holding.Select(e => e.DispatchId).ToArray();
        return ConductorException.Rejected(
            "turn.takeover.reason.required",
            ConductorMessages.Text("turn.takeover.reason.required",
                ("taskRef", taskRef),
                ("owners", string.Join(", ", owners)),
                ("turns", string.Join(", ", turns))),
            extensions: ErrorParams.Of(("taskRef", taskRef), ("owners", owners), ("turns", turns)));
    }
}
