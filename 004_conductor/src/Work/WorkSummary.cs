using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Pending;

namespace PriroTec.Conductor.Work;

// Per-node rollup on a work tree node (work, phase, result worker, child).
// Agents: counts of this node's own agents by WorkAgent.Status, in precedence order
// (WorkAgentStatus.Precedence), zero-count statuses omitted.
// Pending: counts of this node's own queued Opus "asks" by owner tag (WorkPendingOwner),
// in display order (WorkPendingOwner.Order), zero-count owners omitted.
// TopAgentStatus is the highest-precedence own-agent status, null when this node has
// none. A node with no agents of its own carries empty Agents/Pending lists.
public sealed record WorkSummary(
    IReadOnlyList<WorkCount> Agents, IReadOnlyList<WorkCount> Pending,
    string? TopAgentStatus)
{
    public static readonly WorkSummary Empty = new(Array.Empty<WorkCount>(), Array.Empty<WorkCount>(), null);

    // Count of Agents under this node with Status == status; 0 when that status is
    // absent. Returns the count (not a WorkCount) - this is the Agents-specific accessor;
    // PendingOf below is its Pending counterpart over the same WorkCount shape.
    public int AgentsOf(string status) =>
        Agents.FirstOrDefault(c => c.Key == status)?.Count ?? 0;

    // Count of Pending under this node owned by owner; 0 when that owner is absent.
    // Returns the count (not a WorkCount) - see AgentsOf above.
    public int PendingOf(string owner) =>
        Pending.FirstOrDefault(c => c.Key == owner)?.Count ?? 0;

    // The single rollup constructor. TopAgentStatus is the first well-known status
    // present in Agents (the well-known order is already the precedence order) - null
    // when Agents is empty, or when every agent's status is off that list.
    public static WorkSummary Of(IEnumerable<WorkAgent> agents,
        IEnumerable<PendingItem> pending)
    {
        var byStatus = agents.GroupBy(a => a.Status).ToDictionary(g => g.Key, g => g.Count());
        var byOwner = pending.GroupBy(WorkPendingOwner.Of).ToDictionary(g => g.Key, g => g.Count());
        var agentCounts = WorkAgentStatus.Precedence.Where(byStatus.ContainsKey)
            .Select(s => new WorkCount(s, byStatus[s])).ToList();
        var pendingCounts = WorkPendingOwner.Order.Where(byOwner.ContainsKey)
            .Select(o => new WorkCount(o, byOwner[o])).ToList();
        return new WorkSummary(agentCounts, pendingCounts,
            agentCounts.FirstOrDefault()?.Key);
    }
}
