/*
 * Wraps a read-only list of agent profile summaries as one result value.
 */
namespace PriroTec.Conductor.Dispatch.Clients;

public sealed record AgentProfileListResult(
    IReadOnlyList<AgentProfileSummary> Items);
