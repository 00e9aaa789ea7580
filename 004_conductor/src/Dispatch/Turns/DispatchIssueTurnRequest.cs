using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// The typed wire contract for a request that dispatches a single work turn for an issue.
/// <see cref="Delta"/>, <see cref="Environment"/> and <see cref="ReturnAddress"/> are nullable and
/// default to <c>null</c>.
/// </summary>
public sealed record DispatchIssueTurnRequest(
    string Project,
    string App,
    string IssueRef,
    int WorkOrdinal,
    IReadOnlyList<string>? Delta = null,
    string? Environment = null,
    string? ReturnAddress = null,
    bool DisjointTopology = false)
{
    /// <summary>
    /// Captures request fields this version does not model, so they are never silently dropped
    /// and can be reported.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownFields { get; init; }
}
