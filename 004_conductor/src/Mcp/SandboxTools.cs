/*
 * Exposes sandbox job handling as three MCP tools that a client finds through the
 * McpServerToolType attribute. Every tool hands its arguments straight to the injected
 * SandboxJobRequests, and the long Description texts are the only guidance the calling agent gets.
 * Starting a job and reading it back both return a SandboxJobView, so the run_sandbox_job id feeds
 * read_sandbox_result's job_id. The two job tools pass their views through a TurnMcpResponses
 * method before returning them, while the guide tool returns what SandboxJobRequests gives back
 * unchanged. No state is held here beyond the injected requests object.
 */
using System.ComponentModel;
using PriroTec.Conductor.Sandbox;
using ModelContextProtocol.Server;

namespace PriroTec.Conductor.Mcp;

/// <summary>MCP tools of Sandbox Scripting: run_sandbox_job, read_sandbox_result, read_sandbox_guide.</summary>
[McpServerToolType]
public class SandboxTools(SandboxJobRequests requests)
{
    /// <summary>
    /// The names are constants so the McpServerTool attributes below can use them, since attribute
    /// arguments must be compile-time constants. Renaming one changes the tool name clients call,
    /// and the Description texts spell these names literally, so they would also need editing.
    /// </summary>
    public const string RunSandboxJobName = "run_sandbox_job";
    /// <summary>
    /// Other code can refer to these names without repeating the literal.
    /// </summary>
    public const string ReadSandboxResultName = "read_sandbox_result";
    /// <summary>
    /// The guide description names this tool as the fallback when the local README copy is missing
    /// or outdated.
    /// </summary>
    public const string ReadSandboxGuideName = "read_sandbox_guide";

    /// <summary>
    /// UseStructuredContent asks the SDK to return the SandboxJobView as structured content rather
    /// than only as text.
    /// </summary>
    [McpServerTool(Name = RunSandboxJobName, UseStructuredContent = true)]
    [Description("""
                 Conductor runs the script in a job folder in the agent-runtime sandbox and waits a BOUNDED time: if the job
                 ends within wait_seconds the final record returns (status=done, outcome, summary, result), otherwise the job id
                 + current state (queued | running) and the job continues; read the result with read_sandbox_result. The
                 response has the same shape as the default read_sandbox_result answer.
                 GUIDE: first read .agent-runtime-jobs/_guide/README.md at the root (ready template, call, result
                 classification, method reference reference/<server>.json); if it is missing or its version is stale,
                 read_sandbox_guide returns the same text.
                 JOB FOLDER: write env.json + script.ts under .agent-runtime-jobs/<job_name>/ at the root. ROOT: on the lane
                 endpoint (conductor-lane) the lane's working tree, on the conductor endpoint the working folder this call's PAT
                 is registered to (from the Conductor record). There is NO path parameter; job_name is a single segment
                 ([A-Za-z0-9_.-], not '.'/'..'), a symbolic link is rejected.
                 Conductor copies only env.json + script.ts to its own data directory and runs the copy: later folder changes do
                 not affect it; result.json is NOT written to the folder, the result is in the record.
                 IDENTITY: the job runs with this call's PAT. If its remaining lifetime is shorter than the job's maximum
                 duration or its expiry is unknown, the job is not opened (sandbox.job.key.lifetime.short | .unmeasured); if
                 the PAT is registered to no working folder, sandbox.job.key.unrecorded.
                 Sandbox off on this machine: sandbox.disabled.
                 Result classes: outcome succeeded | failed (the script threw, class konu) | error (unmeasured: kit, timeout,
                 identity revoked, service restart). With partial_write_possible=true some of the script's MCP writes may have
                 been applied; which ones: read_sandbox_result part='audit'.
                 Example: job_name='read-phase'; job_name='read-phase', wait_seconds=0.
                 Do NOT take outcome=succeeded as success of the MCP calls: look at summary.final_succeeded.
                 """)]
    public async Task<SandboxJobView> RunSandboxJobAsync(
        [Description("Name of the job folder (.agent-runtime-jobs/<name>); not a path")] string job_name,
        [Description("Bounded wait (seconds); default and cap are the setting Conductor:Sandbox:ToolWaitSeconds (read_sandbox_guide names its value), 0 = return without waiting")] int? wait_seconds = null,
        CancellationToken cancellationToken = default)
    {
        // Both wait_seconds and job_name pass through unchanged. This method applies no default,
        // cap or validation of its own, so a null wait or a malformed job_name is handled by
        // SandboxJobRequests. Cancellation of the MCP request reaches RunAsync through the token.
        var view = await requests.RunAsync(job_name, wait_seconds, cancellationToken);
        return TurnMcpResponses.SandboxRun(view);
    }

    /// <summary>
    /// This tool covers both the default answer and the paged part reads. Which one applies depends
    /// only on whether part is given, and this method passes that choice on without checking it.
    /// </summary>
    [McpServerTool(Name = ReadSandboxResultName, UseStructuredContent = true)]
    [Description("""
                 Reads a sandbox job's record; if the job is unfinished it waits up to wait_seconds (final record if it ends,
                 otherwise the current state). Only this caller's jobs are read. CALLER: on the lane endpoint (conductor-lane)
                 the lane (project + lane name), so a job this lane opened is read; on the conductor endpoint the working folder
                 this call's PAT is registered to. A job opened by another lane, another working folder or on the other endpoint
                 is sandbox.job.not.found.
                 DEFAULT ANSWER (no part): status, outcome + class + code + note, summary, failed_calls (at most 20), section
                 sizes and result inline when it is within the inline threshold (otherwise result_omitted names the read call).
                 The audit.mcp_calls list and the raw result body are read explicitly with part: part='result' returns a
                 character window of result, part='audit' a page of audit.mcp_calls; pass next_offset as the next offset (null
                 on the last window). A body that cannot be read is sandbox.job.part.unavailable, invalid part arguments are
                 sandbox.job.part.invalid.
                 Example: job_id='3f1c...'; job_id='3f1c...', wait_seconds=0; job_id='3f1c...', part='audit', offset=100.
                 Usage detail: read_sandbox_guide (part windows, result_window fields, inline threshold default).
                 Do NOT read error as failed: error means unmeasured; the reason is in code and note.
                 Do NOT use it to start a job (that is run_sandbox_job) or to read a build job (that is read_build_result).
                 """)]
    public async Task<SandboxJobView> ReadSandboxResultAsync(
        [Description("Job id (the id in the run_sandbox_job response)")] string job_id,
        [Description("Bounded wait (seconds); default and cap are the setting Conductor:Sandbox:ToolWaitSeconds (read_sandbox_guide names its value), 0 = read without waiting")] int? wait_seconds = null,
        [Description("Explicit read: 'result' (character window of result) or 'audit' (page of audit.mcp_calls); empty = default answer")] string? part = null,
        [Description("Window start with part: character (result) or item (audit) index; default 0; next_offset of the previous read")] int? offset = null,
        [Description("Window size with part: characters (result, default the inline threshold) or items (audit, default 100); at least 1")] int? limit = null,
        CancellationToken cancellationToken = default)
    {
        // ReadAsync takes the cancellation token before part, offset and limit, unlike this
        // method's own parameter order. The call is positional, so reordering either signature
        // needs care. For example, a call with job_id='3f1c...', part='audit' and offset=100
        // reaches ReadAsync with wait_seconds null, part 'audit', offset 100 and limit null.
        var view = await requests.ReadAsync(job_id, wait_seconds, cancellationToken, part, offset, limit);
        // Read views are shaped by TurnMcpResponses.SandboxResult before they go back to the
        // client.
        return TurnMcpResponses.SandboxResult(view);
    }

    /// <summary>
    /// This tool is synchronous and takes no cancellation token. Unlike the job tools, its view is
    /// not passed through TurnMcpResponses. A null or empty tool is meant to return the guide text,
    /// but that choice happens inside requests.Guide.
    /// </summary>
    [McpServerTool(Name = ReadSandboxGuideName, UseStructuredContent = true)]
    [Description("""
                 Reads the sandbox script guide from Conductor: guide = the same text as the local
                 .agent-runtime-jobs/_guide/README.md (ready env.json/script.ts template, run_sandbox_job/read_sandbox_result
                 call, result classification), version = the pin of the current runtime kit, servers = servers with a method
                 reference. When tool is given no text is sent, only that tool's method reference entry (fn, fields:
                 name/required/type/description) returns.
                 The local copy is written during preparation; read it first and call this tool only if the copy is missing, its
                 header version differs from version, or for a single tool entry. If reference_note is filled the method
                 reference is incomplete (reason there).
                 Example: (no parameters); tool='get_phase'.
                 Do NOT search by function name (getPhase): tool is the MCP tool name.
                 """)]
    public SandboxGuideView ReadSandboxGuide(
        [Description("MCP tool name whose method reference is wanted (e.g. get_phase); empty = the guide text")] string? tool = null)
        => requests.Guide(tool);
}
