namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// How a shared build area is described to the apps that use it: an optional label and an optional description.
/// </summary>
public sealed record WorktreeAreaSharing(
	string? Label,
	string? About)
{
	public static WorktreeAreaSharing Plain { get; } = new WorktreeAreaSharing(null, null);
}

public sealed record WorktreeAreaUse(
	string Area,
	IReadOnlyList<string> DefaultFor,
	string Origin);

/// <summary>
/// A build unit keyed "{app}" or "{app}/{module}", with its scope entry. Sharing is present when other apps use
/// the unit. App and Module are the key's parts.
/// </summary>
public sealed record WorktreeArea(
	string Key,
	WorktreeScopeEntry Entry,
	WorktreeAreaSharing? Sharing)
{
	public string App => WorktreeAreaKey.AppOf(Key);

	public string? Module => WorktreeAreaKey.ModuleOf(Key);

	public bool IsCommon => Sharing is not null;

	public PhaseAreaCandidate AsCandidate() => new PhaseAreaCandidate(Key, Sharing?.Label, Sharing?.About);

	public WorktreeScopeMatch AsMatch() => new WorktreeScopeMatch(Key, "", Entry);
}

/// <summary>
/// The worktree area map: every build unit by key and the cross-area uses each app declares.
/// </summary>
public sealed record WorktreeAreaMap(
	IReadOnlyDictionary<string, WorktreeArea> Areas,
	IReadOnlyDictionary<string, IReadOnlyList<WorktreeAreaUse>> Uses)
{
	public static WorktreeAreaMap Empty { get; } = new WorktreeAreaMap(
		new Dictionary<string, WorktreeArea>(StringComparer.OrdinalIgnoreCase),
		new Dictionary<string, IReadOnlyList<WorktreeAreaUse>>(StringComparer.OrdinalIgnoreCase));

	/// <summary>
	/// Legacy whole-app scope keys, matched case-insensitively against a trimmed app name.
	/// </summary>
	public IReadOnlyList<string> LegacyKeys { get; init; } = Array.Empty<string>();

	public string? LegacyKeyOf(string app) =>
		LegacyKeys.FirstOrDefault(k => string.Equals(k, app.Trim(), StringComparison.OrdinalIgnoreCase));

	public bool Names(string app) => Apps.Contains(app) || LegacyKeyOf(app) is not null;

	/// <summary>An app's cross-area uses; empty when it declares none.</summary>
	public IReadOnlyList<WorktreeAreaUse> UsesOf(string app) =>
		Uses.TryGetValue(app, out var u) ? u : Array.Empty<WorktreeAreaUse>();

	/// <summary>
	/// The area an app's use defaults to for a scope, or null when none does. Several uses can default for one
	/// scope; the first wins.
	/// </summary>
	public string? DefaultOf(string app, string scope) =>
		UsesOf(app).FirstOrDefault(u => u.DefaultFor.Contains(scope, StringComparer.OrdinalIgnoreCase))?.Area;

	/// <summary>The apps whose uses include the area, ordered by name.</summary>
	public IReadOnlyList<string> UsersOf(string area) =>
		Uses.Where(u => u.Value.Any(x => string.Equals(x.Area, area, StringComparison.OrdinalIgnoreCase)))
			.Select(u => u.Key)
			.Order(StringComparer.OrdinalIgnoreCase)
			.ToList();

	public IReadOnlySet<string> Apps
	{
		get
		{
			var apps = new HashSet<string>(Areas.Values.Select(a => a.App), StringComparer.OrdinalIgnoreCase);
			apps.UnionWith(Uses.Keys);
			return apps;
		}
	}
}
