using System.Collections.Generic;

namespace PriroTec.Conductor.Status;

/// <summary>
/// Desired shape of a scope edit.
/// </summary>
/// <param name="Project">clone project</param>
/// <param name="Kind">measurement type (<c>depsCone</c>, …)</param>
/// <param name="Subject">measurement or app key</param>
/// <param name="Action">add/replace/clear for measurements, set/clear for app scope</param>
/// <param name="App">application target required for measurements</param>
/// <param name="Scope">scope required for app scope set</param>
/// <param name="Path">directory required for cones</param>
/// <param name="Chosen">separable chosen paths</param>
/// <param name="BaseCommit">clone HEAD at gate pass; locked edit is skipped if it changed</param>
/// <param name="Step">precise target when measurements are structured</param>
/// <param name="CommitMessage">official commit message; for project-wide scope it is also a mandatory input</param>
public sealed record ScopeEditRequest(
    string Project,
    string Kind,
    string Subject,
    string Action,
    string? App,
    string? Scope,
    string? Path,
    IReadOnlyDictionary<string, IReadOnlyList<string>>? Chosen,
    string? BaseCommit = null,
    string? Step = null,
    string? CommitMessage = null);
