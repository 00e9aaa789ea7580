/*
 * Builds, from a project registry, the list of code-area owners for one project and answers
 * lookups over it. From finds the project by slug, ignoring case. If the project is missing,
 * Owners is null and Failure holds a message, so Measured is false, Owner returns null and
 * ModulesOf returns an empty list. Otherwise each active app becomes an owner keyed by its own
 * slug, followed by its active modules keyed through WorktreeAreaKey.Of.
 */
using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

// The code areas a project's registry owns: each active app, and each active
// module of it under its own area key. The registry is the only input.
public sealed record CodeAreaOwner(string Key, string App, string? Module, IReadOnlyList<string>? Scopes)
{
    /// <summary>
    /// A null Scopes list carries no scope, and the match ignores case.
    /// </summary>
    public bool Carries(string scope) =>
        Scopes?.Contains(scope, StringComparer.OrdinalIgnoreCase) ?? false;
}

public sealed record CodeAreaRegistryScopes(string Project, IReadOnlyList<CodeAreaOwner>? Owners, string? Failure)
{
    /// <summary>
    /// From sets this false only for a missing project; From never sets FailureCoded.
    /// </summary>
    public bool Measured => Owners is not null;
    public PriroTec.Conductor.Errors.CodedError? FailureCoded { get; init; }

    public CodeAreaOwner? Owner(string key) =>
        Owners?.FirstOrDefault(o => string.Equals(o.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only module owners are returned, never the app's own entry, because app entries have a null
    /// Module.
    /// </summary>
    public IReadOnlyList<CodeAreaOwner> ModulesOf(string app) =>
        Owners?.Where(o => o.Module is not null && string.Equals(o.App, app, StringComparison.OrdinalIgnoreCase)).ToList() ?? [];

    public static CodeAreaRegistryScopes From(IdentityProjectList registry, string project)
    {
        var identified = registry.Items.FirstOrDefault(p => string.Equals(p.Slug, project, StringComparison.OrdinalIgnoreCase));
        if (identified is null)
        {
            return new CodeAreaRegistryScopes(project, null,
                ConductorMessages.Text("build.area.registry.project.missing", ("project", project)));
        }
        var owners = new List<CodeAreaOwner>();
        foreach (var app in IdentityLifecycle.ActiveApps(identified))
        {
            owners.Add(new CodeAreaOwner(app.Slug, app.Slug, null, app.Scopes));
            // Each app's modules are added right after it, so every app owner comes before its own
            // modules in Owners.
            owners.AddRange(app.Modules.Where(m => IdentityLifecycle.IsActive(m.Status))
                .Select(m => new CodeAreaOwner(WorktreeAreaKey.Of(app.Slug, m.Slug), app.Slug, m.Slug, m.Scopes)));
        }
        return new CodeAreaRegistryScopes(project, owners, null);
    }
}
