using System.Text.Json;

namespace PriroTec.Conductor.Sandbox;

/// <summary>
/// One page of an audit-format job's records. Cut from the record array the per-type
/// route builder produced — the wire shape (<c>offset</c>/<c>limit</c>/<c>returned</c>/
/// <c>total</c>/<c>nextOffset</c> plus the bare <c>items</c>) is byte-for-byte the old
/// <c>AuditPage</c>, so the MCP/CLI tools that render it are untouched. Items are opaque JSON:
/// the view serializes the list the same way, never interpreting a record (that stays parse's
/// business).
/// </summary>
/// <param name="Offset">Index of the first record shown — the request, clamped into range.</param>
/// <param name="Limit">Records requested (capped at the per-call maximum for text readers).</param>
/// <param name="Returned">Records in this page.</param>
/// <param name="Total">Records the audit holds in all.</param>
/// <param name="NextOffset">The <c>offset</c> to continue from, or <see langword="null"/> when this
/// page ends the audit (<c>returned + offset == total</c>).</param>
/// <param name="Items">The page's records, oldest first.</param>
public sealed record SandboxAuditPage(int Offset, int Limit, int Returned, int Total,
    int? NextOffset, IReadOnlyList<JsonElement> Items);
