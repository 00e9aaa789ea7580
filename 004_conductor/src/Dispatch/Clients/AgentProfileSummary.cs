/*
 * Describes one agent profile; record equality compares all nine values, but compares the two
 * lists by reference.
 */
namespace PriroTec.Conductor.Dispatch.Clients;

public sealed record AgentProfileSummary(
    long Id,
    string Role,
    string WorkType,
    string Scope,
    string Stack,
    IReadOnlyList<string> InstructionGroups,
    IReadOnlyList<string> Skills,
    string Status,
    string ModelTier);
