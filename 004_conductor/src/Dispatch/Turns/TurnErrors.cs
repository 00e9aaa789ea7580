using System.Collections.Generic;
using System.Linq;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// The deterministic, sign-bearing errors of the turn layer — each message is
/// rendered through <see cref="ConductorMessages.Text"/> (§3.6/
/// <c>lanes-turn-layer.md</c> §4.10). The authority/validation split of §3.6
/// holds here exactly: a <b>missing/empty value</b> is a validation
/// <b>rejection</b> (422), but a <b>qualifying blocking state</b> selected
/// by a <i>valid</i> filter is an authority <b>conflict</b> (409).
/// </summary>
public static class TurnErrors
{
    /// <summary>A turn verb called without the Turn id it addresses — a
    /// validation rejection (422).</summary>
    public static ConductorException IdRequired() =>
        ConductorException.Rejected("turn.id.required", ConductorMessages.Text("turn.id.required"));

    /// <summary>No Turn with the given id exists where it was looked up — a
    /// not-found (404); the detail, when given, is appended to the
    /// message.</summary>
    public static ConductorException NotFound(string id, string where, string? detail = null)
        => ConductorException.NotFound("turn.not.found",
            string.IsNullOrWhiteSpace(detail)
                ? ConductorMessages.Text("turn.not.found#bare",
                    ("id", id), ("where", where))
                : ConductorMessages.Text("turn.not.found#detail",
                    ("id", id), ("where", where), ("detail", detail)));

    /// <summary>§9 Q11: <c>turn open</c> names its lane — default decision
    /// path; the <c>--lane</c>-omitting workflow path resolves from the
    /// consuming CLAUDE.md / MCP config. The affordance is the literal new
    /// <c>--lane</c> syntax.</summary>
    public static ConductorException LaneRequired() =>
        ConductorException.Rejected("turn.lane.required", ConductorMessages.Text("turn.lane.required"));

    /// <summary>§9 Q3 gate 4: <c>turn issue-work</c>'s closed
    /// <c>--stage</c> set (<c>developer|analyst</c>, the design default
    /// <c>developer</c>); outside it the verb refuses before any client,
    /// disk, or git touch — a guard, so a rejection (422).</summary>
    public static ConductorException IssueWorkStageUnknown(string stage)
        => ConductorException.Rejected("turn.issue.work.stage.unknown",
            ConductorMessages.Text("turn.issue.work.stage.unknown",
                ("stage", stage)));

    /// <summary>§6.12: the addressed ordinal does not exist on the
    /// addressed issue — nothing named by the filter exists, so a
    /// not-found (404).</summary>
    public static ConductorException IssueWorkNotFound(string issueRef, int ordinal, int count)
        => ConductorException.NotFound("turn.issue.work.not.found",
            ConductorMessages.Text("turn.issue.work.not.found",
                ("issueRef", issueRef), ("ordinal", ordinal), ("count", count)));

    /// <summary>§6.12/§9 Q3 gate 5: the addressed note is not <c>open</c>
    /// — a filter that chose nothing actionable, so a conflict
    /// (409).</summary>
    public static ConductorException IssueWorkNotOpen(string issueRef, int ordinal, string status)
        => ConductorException.Conflict("turn.issue.work.not.open",
            ConductorMessages.Text("turn.issue.work.not.open",
                ("issueRef", issueRef), ("ordinal", ordinal), ("status", status)));

    /// <summary>§6.12: the addressed ordinal belongs to a <b>different</b>
    /// issue than the one the Turn was scoped to at dispatch (a foreign
    /// <c>--issue</c>, §9 Q14) — an argument not matching the work, so a
    /// validation rejection (422).</summary>
    public static ConductorException IssueWorkForeign(string issueRef, int ordinal, string workIssueRef)
        => ConductorException.Rejected("turn.issue.work.foreign",
            ConductorMessages.Text("turn.issue.work.foreign",
                ("ordinal", ordinal), ("workIssueRef", workIssueRef), ("issueRef", issueRef)));

    /// <summary>§6.14/§7.2: the explicit <c>--ordinal</c> names a note
    /// the Turn has not delivered — the fail is synchronous, with an
    /// actionable remedy (<c>turn prefetch</c>): a conflict (409).</summary>
    public static ConductorException IssueNotDelivered(string issueRef, int ordinal, string progress)
        => ConductorException.Conflict("turn.issue.not.delivered",
            ConductorMessages.Text("turn.issue.not.delivered",
                ("issueRef", issueRef), ("ordinal", ordinal), ("progress", progress)));

    /// <summary>§6.13: a live Turn already occupies the issue (invariant I1
    /// adapted) — selecting by a <i>valid</i> issue reference that is
    /// occupied is a blocking state, so an authority conflict (409), naming
    /// the occupant.</summary>
    public static ConductorException IssueBusy(string issueRef, string occupant)
        => ConductorException.Conflict("turn.issue.busy",
            ConductorMessages.Text("turn.issue.busy",
                ("issueRef", issueRef), ("occupant", occupant)));

    /// <summary>§6.14: <c>turn comments</c> is analyst-role only — a
    /// plain lane rejects (422); the remedy names the role.</summary>
    public static ConductorException IssueLaneNotAnalyst(string lane, string role)
        => ConductorException.Rejected("turn.issue.lane.role",
            ConductorMessages.Text("turn.issue.lane.role",
                ("lane", lane), ("role", role), ("analystRole", "analyst")));

    /// <summary>§6.13: a local profile carries no delivery path — a
    /// validation rejection (422).</summary>
    public static ConductorException IssueProfileLocal(string profile)
        => ConductorException.Rejected("turn.issue.profile.local",
            ConductorMessages.Text("turn.issue.profile.local",
                ("profile", profile)));

    /// <summary>The MCP client was not constructed by the composition
    /// root — an instrument-misconfiguration recording.</summary>
    public static ConductorException IssueClientMissing()
        => ConductorException.Instrument("turn.issue.client.missing",
            ConductorMessages.Text("turn.issue.client.missing"));

    /// <summary>A <c>turn signal</c> whose first positional is not one of
    /// <see cref="TurnReturnSignalKind.All"/> — a validation rejection
    /// (422) listing the recognized kinds.</summary>
    public static ConductorException SignalKindInvalid(string kind)
        => ConductorException.Rejected("turn.signal.kind.invalid",
            ConductorMessages.Text("turn.signal.kind.invalid",
                ("kind", kind), ("kinds", string.Join(" | ", TurnReturnSignalKind.All))));

    /// <summary>§9 Q16: a resolved lane seat has no open Turn to signal — a
    /// seat whose Turn closed (or was abandoned) leaves a signalling agent
    /// nothing to return to; the recovery is <c>turn dispatch</c>. A
    /// blocking state a valid filter selected, so an authority conflict
    /// (409) per the §3.6 split.</summary>
    public static ConductorException SignalTurnNotOpen(string keyId)
        => ConductorException.Conflict("turn.signal.turn.not.open",
            ConductorMessages.Text("turn.signal.turn.not.open",
                ("keyId", keyId)));

    /// <summary>Two or more Turns open for the resolved lane seat — the
    /// signal cannot pick one: a conflict (409), the candidate set named
    /// in the order given.</summary>
    public static ConductorException SignalTurnAmbiguous(string keyId, IReadOnlyList<string> dispatchIds)
        => ConductorException.Conflict("turn.signal.turn.ambiguous",
            ConductorMessages.Text("turn.signal.turn.ambiguous",
                ("keyId", keyId), ("count", dispatchIds.Count),
                ("turns", string.Join(", ", dispatchIds))));

    /// <summary>§9 Q16: <c>turn signal wait</c> without the ids it must
    /// wait for — a validation rejection (422).</summary>
    public static ConductorException SignalIdsRequired()
        => ConductorException.Rejected("turn.signal.ids.required",
            ConductorMessages.Text("turn.signal.ids.required"));

    /// <summary>§6.6: a fresh <b>identity-less</b> worktree — the project
    /// and lane are both required up front; without them the dispatch
    /// would run unattributed. The sign stands the dispatch down, naming
    /// the MCP config path and the consequence (rejection ⇒ 422).</summary>
    public static ConductorException IdentityMissing(string mcpConfigPath, string consequence)
        => ConductorException.Rejected("turn.environment.identity.missing",
            ConductorMessages.Text("turn.environment.identity.missing",
                ("path", mcpConfigPath), ("consequence", consequence)));

    /// <summary>§4.2: the seat exists but no project <c>lanes</c> block
    /// registers it — refuse with the register block as affordance and
    /// anchor (rejection ⇒ 422).</summary>
    public static ConductorException LaneUnregistered(string project, string lane, string source)
        => ConductorException.Rejected("turn.lane.unregistered",
            ConductorMessages.Text("turn.lane.unregistered",
                ("lane", lane), ("project", project), ("source", source),
                ("where", LaneSeatLedger.Home)));

    /// <summary>§4.4: registered but <c>enabled: false</c> — stand down,
    /// naming the project config that disabled it and the re-enable
    /// affordance (rejection ⇒ 422).</summary>
    public static ConductorException LaneDisabled(string project, string lane, string source)
        => ConductorException.Rejected("turn.lane.disabled",
            ConductorMessages.Text("turn.lane.disabled",
                ("lane", lane), ("project", project), ("source", source),
                ("where", LaneSeatLedger.Home)));

    /// <summary>§9 Q20: the seat's worktree is dirty — a prior Turn's
    /// not-yet-committed work blocks the dispatch (invariant I2). A
    /// conflict (409) — the seat is not in a state to dispatch; the
    /// pending changes follow the message on their own lines.</summary>
    public static ConductorException LaneDirty(string worktreePath, string stampChange, string pending,
        string? previousTurn)
        => ConductorException.Conflict("turn.lane.dirty",
            ConductorMessages.Text("turn.lane.dirty",
                ("worktree", worktreePath), ("stampChange", stampChange),
                ("previousTurn", previousTurn
                    ?? ConductorMessages.Text("turn.lane.dirty#part.previous.none"))) + Environment.NewLine + pending);

    /// <summary>§9 Q20, <c>lanes-turn-layer.md</c> §4.4 — the scope-overlap
    /// guard: a live Turn whose scope overlaps the incoming dispatch refuses
    /// it naming the blocker — a conflict (409). The message carries the
    /// whole-repo remedy (see <see cref="WholeRepoRemedy"/>) and the
    /// precondition-wait suffix (see <see cref="WaitPart"/>); the blocker
    /// and the wait ride along as parameters.</summary>
    internal static ConductorException ScopeOverlap(string incoming, TurnScope incomingScope,
        string other, TurnScope otherScope, string overlap, string blocker, TurnWaitCommand wait)
        => ConductorException.Conflict("turn.scope.overlap",
            ConductorMessages.Text("turn.scope.overlap",
                ("incoming", incoming), ("other", other),
                ("overlap", overlap),
                ("incomingScope", incomingScope.Describe()),
                ("otherScope", otherScope.Describe()),
                ("remedy", WholeRepoRemedy(incomingScope, otherScope))) + WaitPart(wait),
            null, WaitParams(new[] { blocker }, wait));

    /// <summary>The contention remedy's precondition-wait suffix
    /// (<c>turn.wait.blocked#part.ready</c>/<c>#part.unavailable</c>): the
    /// wait command when the registration carries one — else the
    /// unavailable phrase carrying the registration's own state and
    /// reason.</summary>
    internal static string WaitPart(TurnWaitCommand wait)
        => wait.Command is { } command
            ? ConductorMessages.Text("turn.wait.blocked#part.ready",
                ("command", command))
            : ConductorMessages.Text("turn.wait.blocked#part.unavailable",
                ("state", wait.State), ("reason", wait.Reason));

    /// <summary>§9 Q20: the scope-overlap error's parameters — the live
    /// Turn(s) preventing the dispatch plus the wait registration's state,
    /// command and reason, so an Agent reads a structured reason without
    /// parsing prose.</summary>
    internal static IReadOnlyDictionary<string, object?> WaitParams(IReadOnlyList<string> blockers, TurnWaitCommand wait)
        => ErrorParams.Of(
            ("blockers", blockers.ToArray()),
            ("waitState", wait.State),
            ("waitCommand", wait.Command),
            ("waitReason", wait.Reason));

    /// <summary>§9 Q20, <c>lanes-turn-layer.md</c> §4.4: when either side
    /// is a whole-repo scope with an unregistered key, the remedy names
    /// those keys (<c>turn.scope.overlap#part.remedy.unregistered</c>);
    /// else, when either side is whole-repo, the whole-repo remedy
    /// (<c>turn.scope.overlap#part.remedy.whole.repo</c>). An empty string
    /// when neither side is whole-repo.</summary>
    private static string WholeRepoRemedy(TurnScope incomingScope, TurnScope otherScope)
    {
        List<string> unregisteredKeys = [..new[] { incomingScope, otherScope }
            .Where(s => s.Kind == TurnScopeKind.WholeRepo && s.UnregisteredKey is not null)
            .Select(s => $"'{s.UnregisteredKey}'")
            .Distinct(StringComparer.OrdinalIgnoreCase)];

        if (unregisteredKeys.Count > 0)
            return ConductorMessages.Text("turn.scope.overlap#part.remedy.unregistered",
                ("keys", string.Join(", ", unregisteredKeys)));

        if (incomingScope.Kind == TurnScopeKind.WholeRepo || otherScope.Kind == TurnScopeKind.WholeRepo)
            return ConductorMessages.Text("turn.scope.overlap#part.remedy.whole.repo");

        return "";
    }
}
