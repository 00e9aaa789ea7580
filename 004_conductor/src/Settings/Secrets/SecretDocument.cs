/*
 * Holds an immutable snapshot of stored secret values and PAT parent settings. Each With method
 * copies only the dictionary it changes, adds or removes a single entry, and returns a new record
 * through `with`, leaving the current instance untouched. Passing null always removes the entry
 * instead of storing an empty value.
 */
namespace PriroTec.Conductor.Settings.Secrets;

/// <summary>
/// Secret store'un bellek ici fotografi. Degerler anahtarlariyla (<see cref="SecretKeys"/>)
/// indekslenir; bilinmeyen girdiler de round-trip'te korunur.
/// </summary>
public sealed record SecretDocument(
    IReadOnlyDictionary<string, string> Values,
    SecretPatParents? PatParents)
{
    /// <summary>
    /// Starts with a case-insensitive value map and no parent settings.
    /// </summary>
    public static readonly SecretDocument Empty = new(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), null);

    /// <summary>
    /// Whitespace-only stored values count as unset, so callers get null for both missing and blank
    /// entries.
    /// </summary>
    public string? Find(string key)
        => Values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;

    public SecretDocument WithValue(string key, string? value)
    {
        // The copy is case-insensitive, so writing "Key" replaces an existing "key" rather than
        // adding a second entry.
        var values = new Dictionary<string, string>(Values, StringComparer.OrdinalIgnoreCase);
        if (value is null)
        {
            values.Remove(key);
        }
        else
        {
            values[key] = value;
        }
        return this with { Values = values };
    }

    public SecretDocument WithParent(string project, string role, string? parentPat)
    {
        var parents = PatParents ?? SecretPatParents.Empty;
        // Only the outer project map is copied here; the role maps inside it are still shared with
        // the old snapshot, which is why the edited project's roles are copied again below.
        var projects = SecretPatParents.Dictionary();
        foreach (var (p, roles) in parents.Projects)
        {
            projects[p] = roles;
        }
        var projectRoles = projects.TryGetValue(project, out var existing)
            ? new Dictionary<string, string>(existing, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (parentPat is null)
        {
            projectRoles.Remove(role);
        }
        else
        {
            projectRoles[role] = parentPat;
        }
        // A project is dropped once it has no roles left. For example, if project A holds only
        // role dev, clearing dev removes A entirely.
        if (projectRoles.Count == 0)
        {
            projects.Remove(project);
        }
        else
        {
            projects[project] = projectRoles;
        }
        // Only Projects is replaced, so role-level parents and the lease value carry over
        // unchanged.
        return this with { PatParents = parents with { Projects = projects } };
    }

    /// <summary>
    /// Rol bazli parent PAT'i yazar; null verilirse siler.
    /// </summary>
    public SecretDocument WithRoleParent(string role, string? parentPat)
    {
        var parents = PatParents ?? SecretPatParents.Empty;
        var roles = new Dictionary<string, string>(parents.Roles, StringComparer.OrdinalIgnoreCase);
        if (parentPat is null)
        {
            roles.Remove(role);
        }
        else
        {
            roles[role] = parentPat;
        }
        return this with { PatParents = parents with { Roles = roles } };
    }

    public SecretDocument WithPrepareLease(int? seconds)
    {
        var parents = PatParents ?? SecretPatParents.Empty;
        // Null clears the stored lease so no value is kept in the document.
        return this with { PatParents = parents with { PrepareLeaseLifetimeSeconds = seconds } };
    }
}
