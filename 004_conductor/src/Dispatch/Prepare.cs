using System.Text.Json.Serialization;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Pat;

namespace PriroTec.Conductor.Dispatch;

/// <summary>The inputs of a prepare request for one lane.</summary>
public sealed record PrepareRequest(
    string Project,
    string App,
    [property: JsonPropertyName("role")] string Lane,
    string? Module = null,
    string? WorkType = null,
    string? Scope = null,
    string? Stack = null,
    string ModelTier = "frontier",
    string? Editors = null,
    string? Branch = null,
    string? Surface = null,
    [property: JsonIgnore] PhaseArea? Area = null,
    [property: JsonIgnore] IReadOnlyList<string>? ExcludeSkills = null);

/// <summary>The structured outcome of a prepare.</summary>
public sealed record PrepareReport(
    string Project,
    string App,
    string Lane,
    string Role,
    string WorktreePath,
    string Branch,
    bool Minted,
    string KeyId,
    string Message,
    WorktreeIdentity? Identity = null,
    bool? CliAuthenticated = null,
    string? CliAuthDetail = null,
    string? CliAuthTarget = null,
    string? RoleSource = null,
    string? RoleEvidence = null,
    string? SparseDisabled = null,
    KeyRevocation? ReplacedKey = null);
