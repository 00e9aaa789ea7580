namespace PriroTec.Conductor.Dispatch.Turns;

using PriroTec.Conductor.Errors;

using PriroTec.Conductor.Messages;

/// <summary>
/// The reverse address of a turn message — the single <c>{return}</c> field, a bare address or absence
/// (design §2.4): the single schema cannot both omit it entirely AND substitute a value (the §2.2 silent-forward
/// foreclosure). Present only when the dispatching agent has a durable address. A spawned child has
/// a live port; a spawned reporter does not, so the gate rejects <c>--return</c> on turn-messages (§10.4) rather than
/// pretending to deliver to something structurally unreachable.
/// </summary>
/// <remarks>Values are only created through <see cref="To"/> or <see cref="None"/>; <see cref="HasLeg"/> is
/// <c>true</c> exactly when an address is present.</remarks>
public sealed record TurnReturn
{
    /// <summary>No reverse leg — the schema-valid value for a caller with no durable address (design §2.4).</summary>
    public static readonly TurnReturn None = new(address: null);

    private TurnReturn(string? address)
    {
        Address = address;
    }

    /// <summary>The reverse address. Null exactly when <see cref="HasLeg"/> is <c>false</c>.</summary>
    public string? Address { get; }

    /// <summary>
    /// Whether this value carries a real reverse leg, that is, whether <see cref="Address"/> is present.
    /// </summary>
    public bool HasLeg => Address is not null;

    /// <summary>
    /// A turn message WITH a reverse leg. The address must already be absolutized (design §11) — the reverse
    /// channel carries a bare address only and never relativizes.
    /// </summary>
    public static TurnReturn To(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            throw ConductorException.Rejected(
                "turn.return.address.missing",
                ConductorMessages.Text("turn.return.address.missing"));
        }
        return new TurnReturn(TurnCoordinatorGate.BareAddress(address));
    }
}

/// <summary>The structured fields of a §4.3 turn-message schema.</summary>
/// <param name="Project">The durable add target.</param>
/// <param name="TaskRef">A bare local TaskRef.</param>
/// <param name="PhaseNumber">A positive Phase ordinal.</param>
/// <param name="Intent">The fresh per-hop instruction.</param>
/// <param name="Lane">An agent-contributed lane id.</param>
/// <param name="WorktreePath">The destination path, taken verbatim.</param>
/// <param name="Return">The reverse address, or absent.</param>
/// <param name="PendingChecklistCount">A count in place of an unbounded pending-checklist array.</param>
/// <param name="RuleCount">A count over the rules document's flattened Task/Phase rule list.</param>
/// <param name="PreviousPhaseHasBinding">Optional: whether the immediately preceding phase has a binding.</param>
/// <param name="CounterpartAddress">Optional: the counterpart turn's address.</param>
/// <param name="Delta">Optional: file paths changed since the last hop at this Task.</param>
/// <param name="Environment">Optional: the data-root posture object.</param>
/// <param name="VerifyBuild">Optional: a free-form shell command the caller declared.</param>
/// <param name="BindingSource">Optional: the shared binding-origin token.</param>
/// <param name="Fallback">Optional: how a decision the caller can't decide should resolve.</param>
/// <param name="Language">Optional: the binding language — separate from <see cref="UserLanguage"/> per design
/// §2.6.6 (a worker executing a procedure does not speak to the user).</param>
/// <param name="UserLanguage">Optional: the user's declared language, if any.</param>
/// <param name="Resolution">Optional: the <c>.ai/result.md</c> path when the caller already wrote one.</param>
public sealed record TurnMessageInput(
    string Project,
    string TaskRef,
    int PhaseNumber,
    string Intent,
    string Lane,
    string WorktreePath,
    TurnReturn Return,
    int PendingChecklistCount,
    int RuleCount,
    bool? PreviousPhaseHasBinding,
    string? CounterpartAddress = null,
    IReadOnlyList<string>? Delta = null,
    string? Environment = null,
    string? VerifyBuild = null,
    TurnBindingSource? BindingSource = null,
    string? Fallback = null,
    string? Language = null,
    string? UserLanguage = null,
    string? Resolution = null);

/// <summary>The structured fields of a §7.4 Issue authority-turn schema.</summary>
/// <param name="Project">The durable add target.</param>
/// <param name="IssueRef">A bare local IssueRef.</param>
/// <param name="WorkOrdinal">The current dispatch/review work ordinal (design §10.3, §10.1).</param>
/// <param name="Stage">One of <c>issue-dispatch</c>, <c>issue-review</c>, <c>pr-review</c>.</param>
/// <param name="Lane">An agent-contributed lane id.</param>
/// <param name="WorktreePath">The destination path, taken verbatim.</param>
/// <param name="Return">The reverse address, or absent.</param>
/// <param name="Delta">Optional: file paths changed since the last hop.</param>
/// <param name="Environment">Optional: the data-root posture object.</param>
/// <param name="Fallback">Optional: how a decision the caller can't decide should resolve.</param>
/// <param name="Language">Optional: the binding language, separate from <see cref="UserLanguage"/>.</param>
/// <param name="UserLanguage">Optional: the user's declared language, if any.</param>
public sealed record TurnIssueMessageInput(
    string Project,
    string IssueRef,
    int WorkOrdinal,
    string Stage,
    string Lane,
    string WorktreePath,
    TurnReturn Return,
    IReadOnlyList<string>? Delta = null,
    string? Environment = null,
    string? Fallback = null,
    string? Language = null,
    string? UserLanguage = null);
