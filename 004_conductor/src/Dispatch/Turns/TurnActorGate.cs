using PriroTec.Conductor.Auth;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// The actor-category gate for the turn operations. The dispatch side covers
/// <c>dispatch_turn</c>, <c>dispatch_issue_turn</c> and <c>read_turn_birth</c>.
/// The accept side covers <c>accept_turn</c>, <c>read_accept_gate</c> and
/// <c>rerun_accept_gate</c>.
///
/// <para>
/// The gate refuses in these cases:
/// <list type="bullet">
///   <item><description>the caller carries more than one actor role, which is
///   ambiguous;</description></item>
///   <item><description>under <c>auth.enforce=true</c>, the caller cannot
///   coordinate;</description></item>
///   <item><description>otherwise, the caller is not a PAT that resolves to
///   exactly one role, or that role is not one of the configured dispatch
///   actor roles (compared case-insensitively).</description></item>
/// </list>
/// Each refusal carries a message specific to the operation's side.
/// </para>
/// </summary>
public sealed class TurnActorGate(IHttpContextAccessor accessor, IOptions<ConductorOptions> options)
{
    /// <summary>
    /// Operation names gated here, mapped to the side of the turn lifecycle
    /// each one acts on. Operations outside this map pass through unchecked.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Requirement> GatedOperations =
        new Dictionary<string, Requirement>(StringComparer.Ordinal)
        {
            ["dispatch_turn"] = Requirement.Dispatch,
            ["dispatch_issue_turn"] = Requirement.Dispatch,
            ["read_turn_birth"] = Requirement.Dispatch,
            ["accept_turn"] = Requirement.Accept,
            ["read_accept_gate"] = Requirement.Accept,
            ["rerun_accept_gate"] = Requirement.Accept,
        };

    /// <summary>
    /// The gated operations' names, kept as constants so callers and the gate
    /// use the same spelling.
    /// </summary>
    public static class Operations
    {
        public const string DispatchTurn = "dispatch_turn";
        public const string DispatchIssueTurn = "dispatch_issue_turn";
        public const string ReadTurnBirth = "read_turn_birth";
        public const string AcceptTurn = "accept_turn";
        public const string ReadAcceptGate = "read_accept_gate";
        public const string RerunAcceptGate = "rerun_accept_gate";
    }

    /// <summary>
    /// Which side of the turn lifecycle an operation acts on.
    /// </summary>
    public enum Requirement
    {
        /// <summary>Dispatch-side operations.</summary>
        Dispatch,

        /// <summary>Accept-side operations.</summary>
        Accept,
    }

    /// <summary>
    /// The actor role the consuming PAT carries, or <c>null</c> when there is
    /// no current request, the caller is not a PAT, or the PAT does not carry
    /// exactly one role.
    /// </summary>
    public string? ActorRole
    {
        get
        {
            HttpContext? context = accessor.HttpContext;
            if (context is null)
            {
                return null;
            }
            CallerIdentity identity = CallerAuth.IdentityOf(context);
            return identity.Kind == CallerKind.Pat && identity.ActorRoles is [string role]
                ? role
                : null;
        }
    }

    /// <summary>
    /// Enforces the actor-category gate for one operation. Callers invoke
    /// this before running a gated handler body. No-op for operations outside
    /// <see cref="GatedOperations"/>.
    /// </summary>
    public void Require(string operation)
    {
        if (!GatedOperations.TryGetValue(operation, out Requirement requirement))
        {
            return;
        }
        if (requirement == Requirement.Dispatch)
        {
            RequireDispatchRole();
            return;
        }
        RequireAcceptRole();
    }

    /// <summary>
    /// Enforces the dispatch-side category gate. No-op when the caller's
    /// category allows dispatching. The category allows when either:
    /// <list type="bullet">
    ///   <item><description>the per-user ceiling is enforcing
    ///   (<c>auth.enforce=true</c>) and the caller can coordinate;
    ///   or</description></item>
    ///   <item><description>the ceiling is not enforcing, the PAT resolves to
    ///   exactly one role, and that role is one of the configured dispatch
    ///   actor roles.</description></item>
    /// </list>
    /// A caller carrying multiple roles is rejected as ambiguous (cannot
    /// disambiguate which role the call is acting under), and a caller with
    /// no PAT identity is rejected under the "no usable role" path.
    /// </summary>
    internal void RequireDispatchRole()
    {
        RequireCoordinatorRole(Requirement.Dispatch);
    }

    /// <summary>The accept-side counterpart.</summary>
    internal void RequireAcceptRole()
    {
        RequireCoordinatorRole(Requirement.Accept);
    }

    private void RequireCoordinatorRole(Requirement requirement)
    {
        bool dispatch = requirement == Requirement.Dispatch;
        string operationKey = dispatch ? "turn.dispatch" : "turn.accept";
        string actorQualifier = dispatch
            ? ConductorMessages.Text("turn.dispatch.actor#part.denial")
            : ConductorMessages.Text("turn.accept.actor#part.denial");
        CallerIdentity caller = accessor.HttpContext is { } context
            ? CallerAuth.IdentityOf(context)
            : CallerIdentity.Anonymous;

        if (caller.ActorRoles.Count > 1)
        {
            string roles = string.Join(", ", caller.ActorRoles);
            string ambiguousOperationKey = $"{operationKey}.actor.ambiguous";
            string ambiguousText = dispatch
                ? ConductorMessages.Text(
                    "turn.dispatch.actor.ambiguous",
                    ("roles", roles),
                    ("denial", actorQualifier))
                : ConductorMessages.Text(
                    "turn.accept.actor.ambiguous",
                    ("roles", roles),
                    ("denial", actorQualifier));
            throw ConductorException.Rejected(
                ambiguousOperationKey,
                ambiguousText);
        }

        ConductorOptions conductorOptions = options.Value;
        if (conductorOptions.Auth.Enforce)
        {
            // Per-user mode: a caller that can coordinate may proceed;
            // every other caller is refused here.
            if (caller.CanCoordinate)
            {
                return;
            }
            string forbiddenKey = $"{operationKey}.actor.forbidden";
            string forbiddenText = dispatch
                ? ConductorMessages.Text(
                    "turn.dispatch.actor.forbidden#identity",
                    ("denial", actorQualifier))
                : ConductorMessages.Text(
                    "turn.accept.actor.forbidden#identity",
                    ("denial", actorQualifier));
            throw ConductorException.Rejected(
                forbiddenKey,
                forbiddenText);
        }
        string[] allowed = conductorOptions.Turns.DispatchActorRoles;
        string allowedLabel = string.Join(" | ", allowed);
        string? role = ActorRole;

        // Surface the PAT-side "not tagged" case separately from a
        // proper "wrong role" rejection.
        if (role is null && caller.Kind == CallerKind.Pat)
        {
            string missingKey = $"{operationKey}.actor.missing";
            string missingText = dispatch
                ? ConductorMessages.Text("turn.dispatch.actor.missing#pat", ("allowed", allowedLabel))
                : ConductorMessages.Text("turn.accept.actor.missing#pat", ("allowed", allowedLabel));
            throw ConductorException.Rejected(
                missingKey,
                missingText);
        }

        if (role is null)
        {
            string missingKey = $"{operationKey}.actor.missing";
            string missingText = dispatch
                ? ConductorMessages.Text("turn.dispatch.actor.missing#patless", ("allowed", allowedLabel))
                : ConductorMessages.Text("turn.accept.actor.missing#patless", ("allowed", allowedLabel));
            throw ConductorException.Rejected(
                missingKey,
                missingText);
        }

        if (!allowed.Contains(role, StringComparer.OrdinalIgnoreCase))
        {
            string forbiddenKey = $"{operationKey}.actor.forbidden";
            string forbiddenText = dispatch
                ? ConductorMessages.Text(
                    "turn.dispatch.actor.forbidden#role",
                    ("role", role),
                    ("denial", actorQualifier),
                    ("allowed", allowedLabel))
                : ConductorMessages.Text(
                    "turn.accept.actor.forbidden#role",
                    ("role", role),
                    ("denial", actorQualifier),
                    ("allowed", allowedLabel));
            throw ConductorException.Rejected(
                forbiddenKey,
                forbiddenText);
        }
    }
}
