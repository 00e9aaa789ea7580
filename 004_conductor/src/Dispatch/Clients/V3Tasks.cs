namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>GET tasks page: rows + total (count truth). Field names follow the wire shape
/// ("items"); anything not in the wire never appears here — absent stays absent, never invented.</summary>
public sealed record TaskListPage(IReadOnlyList<TaskSummary> Items, int Total);
