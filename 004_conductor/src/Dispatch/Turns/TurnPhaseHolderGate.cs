using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Single-active-holder proofs for one phase row. Only a <c>do</c> turn on an in-progress phase is
/// compared against its holder root; supplying <c>--takeover-reason</c> is the one override.
/// </summary>
public sealed class TurnPhaseHolderGate
{
    /// <summary>
    /// <c>taskRef</c>, <c>phase</c>, <c>holderRoot</c>, <c>heldAt</c>, <c>lastWriteAt</c>, <c>project</c>,
    /// <c>role</c>, <c>ownRoot</c>.
    /// </summary>
    public const string HeldCode = "turn.dispatch.phase.held";

    public const string UnmeasuredCode = "turn.dispatch.phase.holder.unmeasured";
    public const string IdentityMissingCode = "turn.dispatch.phase.takeover.identity.missing";

    /// <summary>Lifecycle status key of an in-progress phase row.</summary>
    private const string InProgress = "in-progress";

    private readonly IPatParentsSource parentsSource;
    private readonly IIdentityClient identityClient;
    private readonly IPhaseTakeOverClient takeOverClient;

    /// <summary>Wires the own-root proof and the take-over client.</summary>
    public TurnPhaseHolderGate(IPatParentsSource parents, IIdentityClient identity, IPhaseTakeOverClient takeOver)
    {
        parentsSource = parents;
        identityClient = identity;
        takeOverClient = takeOver;
    }

    /// <summary>
    /// The holder root to protect for <paramref name="intent"/>; <c>null</c> unless this is a <c>do</c>
    /// turn on an in-progress phase that carries a holder.
    /// </summary>
    private static string? HolderOf(PhaseDetail phase, string intent)
    {
        var root = intent == "do" && string.Equals(
            phase.Status?.Trim(), InProgress, StringComparison.OrdinalIgnoreCase) ? phase.Holder?.Root?.Trim() : null;
        return string.IsNullOrEmpty(root) ? null : root;
    }

    /// <summary>
    /// Require this turn to own the phase (a <c>do</c> turn on an in-progress phase), or carry a
    /// <paramref name="takeOverReason"/> to displace the holder; returns the holder to take over.
    /// </summary>
    internal static async Task<string?> RequireAsync(
        TurnPhaseHolderGate? gate, PhaseDetail phase, int phaseNumber, string intent, string? takeOverReason,
        List<string> warnings, CancellationToken ct)
    {
        var reasonGiven = !string.IsNullOrWhiteSpace(takeOverReason);
        var holder = HolderOf(phase, intent);
        if (holder != null)
        {
            var (own, failure) = gate == null
                ? (null, ConductorMessages.Text(UnmeasuredCode + "#part.identity.unbound"))
                : await gate.OwnRootAsync(phase, ct);
            if (!string.Equals(own, holder, StringComparison.Ordinal))
            {
                if (!reasonGiven || gate == null)
                {
                    throw Rejection(phase, phaseNumber, holder, own, failure);
                }

                return holder;
            }
        }

        if (reasonGiven)
        {
            warnings.Add(ConductorMessages.Text(
                "turn.warning.phase.takeover.unused",
                ("taskRef", phase.TaskContext.RefOrNumber()), ("phase", phaseNumber), ("intent", intent),
                ("status", phase.Status), ("holder", phase.Holder?.Root ?? ConductorMessages.Text("turn.warning.phase.takeover.unused#part.none"))));
        }
        return null;
    }

    /// <summary>
    /// Move the phase-holder record to this lane (reason required) and report the move.
    /// </summary>
    internal async Task<string> TakeOverAsync(
        PhaseDetail phase, int phaseNumber, string holder, string reason, string? worktreePath, CancellationToken ct)
    {
        var taskRef = phase.TaskContext.RefOrNumber();
        var pat = TurnLaneSurface.LanePat(worktreePath);
        if (pat == null)
        {
            throw ConductorException.Rejected(
                IdentityMissingCode, ConductorMessages.Text(
                    IdentityMissingCode, ("taskRef", taskRef), ("phase", phaseNumber), ("worktree", worktreePath),
                    ("file", ".mcp.json"), ("servers", string.Join("/", TurnLaneSurface.PatEntries))),
                null,
                ErrorParams.Of(("taskRef", taskRef), ("phase", phaseNumber), ("worktree", worktreePath)));
        }

        var result = await takeOverClient.TakeOverAsync(
            new PhaseTakeOverRequest(phase.TaskContext.Project, taskRef, phaseNumber, reason.Trim(), holder),
            pat, ct);
        return result.Changed
            ? ConductorMessages.Text(
                "turn.dispatch.phase.takeover.report#moved", ("taskRef", taskRef), ("phase", phaseNumber),
                ("previous", result.PreviousHolder ?? ConductorMessages.Text("turn.dispatch.phase.takeover.report#part.none")), ("holder", result.Holder))
            : ConductorMessages.Text(
                "turn.dispatch.phase.takeover.report#unchanged", ("taskRef", taskRef), ("phase", phaseNumber), ("holder", result.Holder));
    }

    /// <summary>
    /// The caller PAT's measured root identity from the active parent token; a missing parent, an invalid
    /// validation, or an expected failure leaves it unmeasured with a reason.
    /// </summary>
    private async Task<(string? Own, string? Failure)> OwnRootAsync(PhaseDetail phase, CancellationToken ct)
    {
        try
        {
            var token = parentsSource.Load().FindParent(phase.TaskContext.Project, phase.Role.Trim());
            if (token == null)
            {
                return (null, ConductorMessages.Text(UnmeasuredCode + "#part.no.parent"));
            }

            var validation = await identityClient.ValidatePatAsync(token, ct);
            var keyId = (validation?.Valid == true) ? validation.KeyId : null;
            return string.IsNullOrEmpty(keyId) ? (null, ConductorMessages.Text(UnmeasuredCode + "#part.parent.invalid")) : (TurnCloseExemption.PatIdentity(keyId), null);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex, ct))
        {
            return (null, SecretRedaction.Apply(ex.Message));
        }
    }

    /// <summary>
    /// The rejection naming the blocking holder: <c>turn.dispatch.phase.held</c> when the own root was
    /// measured, otherwise <c>turn.dispatch.phase.holder.unmeasured</c> with the <c>failure</c>.
    /// </summary>
    private static ConductorException Rejection(PhaseDetail phase, int phaseNumber, string holder, string? own, string? failure)
    {
        var taskRef = phase.TaskContext.RefOrNumber();
        var heldAt = phase.Holder?.HeldAt;
        var lastWriteAt = phase.Holder?.LastWriteAt;
        var project = phase.TaskContext.Project;
        var role = phase.Role;
        return own != null
            ? ConductorException.Conflict(
                HeldCode, ConductorMessages.Text(
                    HeldCode, ("taskRef", taskRef), ("phase", phaseNumber), ("holderRoot", holder), ("heldAt", heldAt),
                    ("lastWriteAt", lastWriteAt), ("project", project), ("role", role), ("ownRoot", own)),
                null,
                ErrorParams.Of(
                    ("taskRef", taskRef), ("phase", phaseNumber), ("holderRoot", holder), ("heldAt", heldAt),
                    ("lastWriteAt", lastWriteAt), ("project", project), ("role", role), ("ownRoot", own)))
            : ConductorException.Instrument(
                UnmeasuredCode, ConductorMessages.Text(
                    UnmeasuredCode, ("taskRef", taskRef), ("phase", phaseNumber), ("holderRoot", holder), ("heldAt", heldAt),
                    ("lastWriteAt", lastWriteAt), ("project", project), ("role", role), ("failure", failure)),
                null,
                ErrorParams.Of(
                    ("taskRef", taskRef), ("phase", phaseNumber), ("holderRoot", holder), ("heldAt", heldAt),
                    ("lastWriteAt", lastWriteAt), ("project", project), ("role", role), ("failure", failure)));
    }
}
