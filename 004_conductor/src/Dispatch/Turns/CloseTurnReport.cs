namespace PriroTec.Conductor.Dispatch.Turns;

using System.Text.Json.Serialization;

/// <summary>
/// The machine-readable outcome stamped onto every <c>closed</c> journal row
/// (<c>DurableTurns.Closed.Reason</c>) and quoted by close acknowledgements —
/// result reads (<c>subagent answer</c> / <c>subagent result</c>) and the MCP
/// close tools' reply — so a consumer never string-matches free-form prose.
/// Exactly one vocabulary. Every member of <see cref="All"/> doubles as both
/// the registry's default close-outcome label and the
/// journal's <c>closed</c> row reason for that floor — one string per arm,
/// never a second minted copy.
/// </summary>
public static class TurnCloseReason
{
    /// <summary>
    /// The registry button fired because the turn's wake delivery confirmed:
    /// <c>finished</c> reached the caller's host and the turn was still
    /// closable. PROWL.05 §3's <c>finished-delivered</c>: confirmed seam
    /// delivery is the floor's highest-confidence success read.
    /// The observing host retains the wake body in its own prompt history.
    /// </summary>
    public const string FinishedDelivered = "finished-delivered";

    /// <summary>
    /// The registry fold/timer actor fired <c>finished</c>'s resumption and
    /// close, but the host-side injection could not be confirmed — the
    /// observing host's context may still want the full result/tail pointer,
    /// or the harvest budget waited on a still-running process. Tails
    /// downgrade one rung from delivered.
    /// </summary>
    public const string FinishedJournaled = "finished-journaled";

    /// <summary>
    /// Discovery adopted a child process conductor did not launch and found a
    /// DONE/ERROR envelope on its standing pipe before terminal observation.
    /// It closes from that envelope and never writes a resume message.
    /// </summary>
    public const string FinishedSignaled = "finished-signaled";

    /// <summary>
    /// The close rode a result-read and <c>wait=true</c> observed the terminal
    /// rung in the process's result probe (standing <c>ended</c> with
    /// <c>outcome=completed</c>) before the fold or timer raced it. The
    /// registry reported no armed wake emission — the process simply finished
    /// while nothing had yet watched.
    /// </summary>
    public const string PhaseTerminal = "phase-terminal";

    /// <summary>
    /// The supervised process ended abnormally — killed, launch failure,
    /// timeout, or the like (standing <c>ended</c> with outcome other than
    /// <c>completed</c>). The outcome read during close is
    /// captured on the result ref (e.g. <c>question: exited abnormally …</c>);
    /// tails consult it before prescribing salvage (PROWL.05 §7).
    /// </summary>
    public const string ExecutionError = "execution-error";

    /// <summary>
    /// The turn closed with no resolved wake — an explicit <c>--forced</c>
    /// operator cancel, an un-armed configuration, or a close for which the fold
    /// printed nothing — so no delivery outcome can be attributed. This arm
    /// also covers the registry-error floor when no verdict resolved that error
    /// to an exemption. Tails consult the result ref and staging
    /// state rather than assuming "finished, continue".
    /// </summary>
    public const string Forced = "forced";

    /// <summary>
    /// A manual cancel or a non-staleness close override(s) on a delayed
    /// resolution, and no exemption verdict explains it. This remains a warning
    /// path: a real armed no-resolution would name one of the exemption floors.
    /// </summary>
    public const string Cancelled = "cancelled";

    /// <summary>
    /// A default wake emission could not resolve because a bound host is gone,
    /// lost the socket race, or was rejected as stale, and no exemption verdict
    /// names that host. This is a live defect path, not operator intent: the
    /// subagent finished on a host that stopped listening.
    /// </summary>
    public const string HostGone = "host-gone";

    /// <summary>
    /// A default wake emission could not resolve because the turn has no
    /// durable <c>turn-armed</c> projection (a pre-fix or dry-run turn armed only
    /// a timer), and no exemption verdict names that missing row. This is
    /// contract failure rather than cancel or host loss.
    /// </summary>
    public const string NotInRoster = "not-in-roster";

    /// <summary>
    /// A default wake emission could not resolve because the process never
    /// launched, and no exemption verdict names that runtime setup gap.
    /// </summary>
    public const string LaunchFailed = "launch-failed";

    /// <summary>
    /// Resolved the <c>DurableTurns.Closed.Reason</c> (via the floor's registry
    /// <c>:close-outcome</c>) for a freshly closed turn. A close override that
    /// forces while the turn is still staging is a manual cancel; otherwise any
    /// operator force before terminal emission remains <see cref="Forced"/>. A
    /// still-open turn whose host is gone maps to <see cref="HostGone"/>, while
    /// force on an open live host remains the older <see cref="Forced"/>
    /// operator-intent label. Missing wake registration behaves like host loss
    /// here: there is no registered host to protect.
    /// </summary>
    public static string ForCloseTurn(bool bornWhileCancelling, string? exemptionArm, bool hostAlive) =>
        bornWhileCancelling
            ? Cancelled
            : exemptionArm ?? (hostAlive ? Forced : HostGone);

    /// <summary>
    /// Every reason the vocabulary carries, in the grammar's order.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        FinishedDelivered, FinishedJournaled, FinishedSignaled,
        PhaseTerminal, ExecutionError,
        Forced, Cancelled, HostGone, NotInRoster, LaunchFailed,
    ];
}

/// <summary>
/// What closing a routed turn did, in the shape the <c>conductor turn close</c>
/// endpoint returns to its HTTP caller — so a launching Claude can just print
/// it. Close turns out to be nearly a no-op in the common case: delivered
/// <c>finished</c> already wrote the turn's journaled record, and bounded eager
/// harvesting for still-running turns is the bubbling's own companion (PROWL.05 §7). The
/// close's remaining footguns are the ones this report makes LOUD instead of
/// silent: a close that <c>--forced</c> away a still-staging wake looks
/// byte-identical to a successful one without it, so the override is named
/// (reason-coded <c>cancelled</c>), and an emission that could not resolve because no
/// turn host is reachable is named <c>host-gone</c> instead of reading as a
/// successful close.
/// </summary>
/// <param name="TurnId">The closed turn's id.</param>
/// <param name="Standing">
/// The underlying child's standing envelope (<c>launched</c> for a live process,
/// <c>ended</c> when it had finished) read at close time, or <c>null</c> when the
/// process was already gone, when closing or shutdown falls off the clock before
/// its bounded refresh returns, or sampling declines.
/// </param>
/// <param name="Forced">
/// True when the close overrode an armed wake still inside its debounce window
/// (<c>force="1"</c> on the fold) — the turn retires without the wake ever
/// emitting, which is the difference between a turn-close delivery and a close.
/// Always true for <paramref name="Harvest"/> = <c>forced</c>.
/// </param>
/// <param name="Harvest">
/// <c>attempted</c> (live process got one bounded harvest across the close
/// socket — bubbling's eager-harvest companion: a lost handoff must not strand
/// work at the caller), <c>forced</c> (the wall elapsed while that confidence
/// call was UNFINISHED — close's balanced policy doesn't wait out a harvest on
/// a still-running process; when the lossy close emission was already carrying
/// a real wake, that wake is preserved and this remains confidence loss only),
/// <c>skipped</c> (operator/timer close, engine shutdown, harvest disabled,
/// child missing, or wake-carried close — the wake already delivered a tail
/// from the same reader), or <c>already-closed</c> (nothing left to harvest).
/// </param>
/// <param name="Message">One human line summarizing all of the above.</param>
/// <param name="HarvestFailure">
/// Why a non-empty confidence call produced no tail envelope, when that is
/// knowable; null when the harvest succeeded, was empty, or was not requested.
/// </param>
/// <param name="StopFailure">
/// Why confirming the child's termination yielded no clean "stopped or gone"
/// reading, when that is knowable; null when confirmed, already gone,
/// unapplicable, or not reached.
/// </param>
/// <param name="HarvestSource">
/// State provenance for <paramref name="Harvest"/>: wake-carried outcome,
/// eager confidence call, or skipped. The close probes output materiality after
/// terminal proof: closing context-dead state may shed noise, while non-dead
/// durable tails retain a bounded SQLite sidecar.
/// </param>
/// <param name="Transcript">
/// Canonical agent-readable reading rendered from the close-owned proof bundle:
/// terminal process facts plus output captured from the same consumed readers
/// (projection for wakes, eager harvest when used, or the bounded standing-file
/// fallback).
/// Its structured helper preserves provenance and timestamp even when a later
/// process status probe is unavailable.
/// Omitted for already-closed retries.
/// </param>
/// <param name="Events">
/// Counts and bounded preview of the Codex event sidecar observed during close.
/// Stored as projection data, not inline transcript and not a copy of the full
/// reader transcript.
/// </param>
/// <param name="Usage">
/// Latest terminal-backed usage summary known at or after close. A close-time
/// <c>turn.completed</c> wins; otherwise conductor retains the observed
/// Codex row for an open older-daemon compatibility tail. A missing terminal
/// <c>turn.completed</c> row is exactly that: insufficient evidence, never a
/// placeholder zero.
/// </param>
/// <param name="Exemption">
/// When the close was allowed to have no orchestrator-registry wake resolution
/// because conductor knew why, the cited root cause:
/// <c>runtime-failure</c> (process never launched), <c>contract-failure</c>
/// (no <c>turn-armed</c> row), <c>cancel</c> (operator-intent close override),
/// or <c>terminal-delivery-failure</c> (durable process state after resolution
/// failure). Null for an ordinary close-owned turn close, and for
/// close-harvest <c>finished</c> while its resume message stays in flight.
/// </param>
/// <param name="KeyRevocations">
/// Bearer labels revoked because this close also let go of a finished
/// one-shot handoff lease (the revocation grants think-backend family); null
/// when none. The adapter does its own revoking on its own close path — this
/// rides in the report so the engine close path does not turn its voice call
/// into a needless fourth of these three reports.
/// </param>
/// <param name="AlreadyClosedAt">
/// Set only when <c>Harvest</c> is <c>already-closed</c>.
/// </param>
/// <param name="Hints">
/// Self-learning launch hints (PROWL.13) addressed at the operator or launching
/// agent, from inspecting the settled child's own trace. Omitted from the JSON
/// reply when there is nothing to say (which is nearly always), and carried
/// verbatim in the wake reminder envelope (PROWL.13.01) when the wake path
/// quietly closed the child (PROWL.13.02).
/// </param>
public sealed record CloseTurnReport(
    string TurnId,
    string? Standing,
    bool Forced,
    string Harvest,
    string Message,
    string? HarvestFailure = null,
    string? StopFailure = null,
    string HarvestSource = "terminal-tail",
    TurnTranscriptReading? Transcript = null,
    TurnEventSummary? Events = null,
    TurnUsageSummary? Usage = null,
    string? Exemption = null,
    IReadOnlyList<string>? KeyRevocations = null,
    DateTimeOffset? AlreadyClosedAt = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<string>? Hints = null);
