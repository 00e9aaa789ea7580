using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Sandbox;

/// <summary>
/// One sandbox job's state, assembled fresh for a regular read route. <see cref="Result"/>
/// holds the job's content for the route along with the window metadata:
/// <see cref="ResultOmitted"/> is set only when nothing of the content was returned, and
/// <see cref="ResultWindow"/> only when a window was applied; both null means the full result
/// fits or a side route was requested. The per-type field contract lives in
/// sandbox-route-notes.md.
/// </summary>
/// <param name="Id">Job id — the caller-suggested id if one was given and accepted, else a
/// generated 16-hex-char id.</param>
/// <param name="Caller">Who queued the job (cwd, or <see langword="null"/> for the no-cwd lane).</param>
/// <param name="JobName">Human label from an <c>prirotec-sandbox:</c> header, or <see langword="null"/>.</param>
/// <param name="Status"><see cref="SandboxJobStatus"/> rendered snake_case.</param>
/// <param name="QueuedAt">When the queue file was written.</param>
/// <param name="StartedAt">When the runner picked the job up.</param>
/// <param name="FinishedAt">When the job went terminal.</param>
/// <param name="Outcome">Terminal-state summary — a <see cref="SandboxJobOutcome"/> rendered snake_case, or <see langword="null"/> while in flight.</param>
/// <param name="Class">Failure class for the state word — a
/// <see cref="SandboxJobClass"/> rendered snake_case, or <see langword="null"/> unless the job
/// closed with a determined failure class. Written from exit 124 and <see cref="SandboxJobCode.OutputExhausted"/>.</param>
/// <param name="Code">Machine-readable reason some jobs carry (see <see cref="SandboxJobCode"/>).</param>
/// <param name="Note">Human-readable elaboration of <see cref="Code"/>, or <see langword="null"/>.</param>
/// <param name="ExitCode">The container's exit code.</param>
/// <param name="Summary">Probe-<c>test</c> tally facts, or <see langword="null"/>.</param>
/// <param name="Sections">Probe-<c>logs</c> section index, or <see langword="null"/>.</param>
/// <param name="Part">Which head probe <c>logs</c> resolved (e.g. "Unit" / "Integration"), or
/// <see langword="null"/> when the route had no part split to make.</param>
/// <param name="FailedCalls">Failed MCP tool calls — probe <c>logs</c> only, otherwise
/// <see langword="null"/>. Populated only for an unreadable-outcome job whose log contains
/// failed-invocation records: the capped list of entries, or <see langword="null"/>
/// when no such records were found (older log shape).</param>
/// <param name="FailedCallsTruncated">Probe <c>logs</c> only; otherwise
/// <see langword="null"/>. <see langword="true"/> when
/// the failure-detection window cut the ring-buffer log's earliest lines before parsing
/// (<see cref="SandboxLogView.FailedCallTruncated"/>) while <c>logs</c> echoed the key — records
/// parsed from the kept remainder may understate the call count.
/// Distinguishes truncated (<see langword="true"/>) from complete (<see langword="false"/>) from
/// unknown-because-log-unavailable-or-uncapped (<see langword="null"/>). Populated only
/// for an unreadable-outcome job whose log contains failed-invocation records, like the
/// other <b>fc</b>-row fields.</param>
/// <param name="Result">The raw result document, or <see langword="null"/> when
/// <see cref="ResultOmitted"/> or <see cref="AuditPage"/> carries the job's content.</param>
/// <param name="ResultOmitted">Why the result text was withheld — the file's oversized, or carries
/// capture failures — or <see langword="null"/> when it was returned whole.</param>
/// <param name="ResultWindow">The windowing applied to the returned result text, or
/// <see langword="null"/> when the full result text was returned.</param>
/// <param name="AuditPage">One page of an audit-format job's records — the shape a text
/// reader of the old bare <c>result</c>/<c>logs</c> audit route saw: the record array's
/// <c>offset</c>/<c>limit</c>/<c>returned</c>/<c>total</c>/<c>nextOffset</c> plus the bare
/// <c>items</c>. Set instead of <see cref="Result"/> on the per-type audit routes (<c>describe</c>,
/// <c>build</c> schemas, probe <c>logs</c> — not their side modes, which keep the raw window);
/// otherwise <see langword="null"/>.</param>
/// <param name="OutputTail">Raw container output for jobs whose result file is absent/corrupt,
/// or <see langword="null"/> when a readable result is present.</param>
/// <param name="Image">Docker image this job ran under, or <see langword="null"/> for
/// jobs that pre-date the field.</param>
/// <param name="PartialWritePossible">The job reached the running state without reaching a
/// sandbox-observed terminal state — host SIGKILL/OOM — so the job's writes to the work
/// tree may be partial and unverifiable. The terminal result is the service's conservative
/// record, not a sandbox-authored record.</param>
/// <param name="ServiceRestartedAt">When the service restarted (the watchdog certainty line's
/// timestamp), or <see langword="null"/> unless <see cref="PartialWritePossible"/>.</param>
/// <param name="Hints">Soft notes the view attaches to a readable result — v1: a
/// status_change tuple on a green run's result telling the caller the lane's v1.x names and the
/// removal date. <see langword="null"/> (omitted from the wire) when there is nothing to say.</param>
public sealed record SandboxJobView(
    string Id,
    SandboxCaller Caller,
    string JobName,
    SandboxJobStatus Status,
    DateTimeOffset QueuedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    SandboxJobOutcome? Outcome,
    SandboxJobClass? Class,
    string Code,
    string Note,
    int? ExitCode,
    SandboxJobResultSummary Summary,
    SandboxJobSections Sections,
    string Part,
    IReadOnlyList<SandboxFailedCall> FailedCalls,
    bool? FailedCallsTruncated,
    JsonElement? Result,
    SandboxResultOmitted ResultOmitted,
    SandboxResultWindow ResultWindow,
    SandboxAuditPage AuditPage,
    string OutputTail,
    string Image,
    bool PartialWritePossible,
    DateTimeOffset? ServiceRestartedAt,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string> Hints = null);
