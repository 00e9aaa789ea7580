/*
 * Exposes the project readiness measurement as an MCP tool named by the ReadReadinessName
 * constant, with the ReadinessService injected through the primary constructor. A call forwards
 * the project slug and cancellation token to MeasureAsync, passes the resulting report through
 * TurnMcpResponses.ReadinessReading, and returns it as structured content.
 */
using System.ComponentModel;
using PriroTec.Conductor.Readiness;
using ModelContextProtocol.Server;

namespace PriroTec.Conductor.Mcp;

/// <summary>The project's turn-readiness check, an MCP mirror of <c>GET /readiness</c> (no route-derived fields).</summary>
[McpServerToolType]
public class ReadinessTools(ReadinessService readiness)
{
    /// <summary>Tool name (the conductor's snake_case surface).</summary>
    public const string ReadReadinessName = "read_readiness";

    /// <summary>Measures the turn-readiness items and returns the report (read-only).</summary>
    /// <param name="project">Project slug; empty or whitespace measures the machine items only.</param>
    [McpServerTool(Name = ReadReadinessName, UseStructuredContent = true)]
    [Description(
"Measures the project's TURN READINESS items at request time (read-only; the same measurement as GET\n/readiness): machine, project, seat and profile items, each with key, scope (makine | proje | yuva | profil),\nsubject, result (ok | broken | warning | unmeasured), code, measured and resolution (where to fix it).\nUse it to see why dispatches fail or what a project lacks before work starts. Reading this tool to pick a seat\nbefore dispatching is NOT NEEDED: dispatch_turn selects or opens the seat by role, area and occupancy and runs\nthe subset of the same items BEFORE the lock, returning ALL failing items in one rejection\n(turn.dispatch.not.ready). Turn-specific gates (seat busy, scope overlap, task lock, coordinator liveness,\npredecessor, base) are NOT here: they are measured at dispatch.\nExamples: project='prirotec'; project='' (machine items only).\nUsage detail: KB domain doc projects/prirotec/conductor/turn-error-codes.md, section readiness-catalog (every\nitem key and its meaning).\nDo NOT retry dispatch_turn with the same setup while a broken item exists: the rejection returns the same items;\nfirst fix the place in the resolution field.")]
    public async Task<ReadinessReport> ReadReadinessAsync(
        [Description("Project slug (e.g. prirotec); empty or whitespace measures only the machine items.")] string project,
        CancellationToken cancellationToken = default)
    {
        // The slug goes through unchanged, with no trimming or validation here, so handling of
        // empty or whitespace input is up to MeasureAsync. The token is forwarded so a cancelled
        // client request can stop the measurement.
        ReadinessReport report = await readiness.MeasureAsync(project, cancellationToken);
        // The report is not returned as measured: it first passes through ReadinessReading, and
        // the tool's reply is whatever report that call produces.
        return TurnMcpResponses.ReadinessReading(report);
    }
}
