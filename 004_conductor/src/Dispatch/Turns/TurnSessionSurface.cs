using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Pins a worker turn's model-facing skill surface at dispatch time. Claude Code lists each
/// session's skills eagerly at session start — the authored skills plus whatever account-level
/// Claude.ai connector skills the environment provides. The connector skills are dead codepaths
/// for a locked-down headless worker, and when the account has not loaded them the listing times
/// out and renders as <c>- : Unknown skill</c> rows. Available skills persist <c>overrides: off</c>
/// between sessions, so every skill pays that output into every new worker context even though
/// none of it is usable.
///
/// <para>
/// The pin, written idempotently to <c>.claude/settings.local.json</c> in the worktree:
/// <list type="bullet">
///   <item><description><c>skillOverrides</c>: every currently listed skill with no local skill
///   file (the connector/built-in set, names enumerated from the headless listing itself rather
///   than hardcoded) <c>off</c>, plus any residual <c>off</c> left by a live-path append — that
///   path writes <c>on</c> on success and <c>off</c> on the <c>credit_balance_too_low</c> shape,
///   and access mutation is not this stage's public contract. Local (authored) skills are
///   deliberately NOT forced on: a re-run would un-exclude out-of-scope excluded work skills.</description></item>
///   <item><description><c>disableClaudeAiConnectors</c> and <c>disableBundledSkills</c> true so
///   the request path skips the connector enumeration too.</description></item>
///   <item><description><c>syncClaudeAiSkills</c> false so no SessionStart sync re-derives the
///   residue, and a <c>permissions.deny</c> rule (<c>Skill(anthropic-skills *)</c>) matching every
///   account-skill name so the undocumented connector path is closed at the permission layer too.</description></item>
/// </list>
/// Off is the only state the dispatch assembles. Co-resident
/// <c>name-only</c> or <c>user-invocable-only</c> operator choices are preserved rather than
/// assembled away; replacing or withdrawing those labels is outside this skill-access boundary
/// and belongs to operator-run chair/household-skills administration.</para>
/// </summary>
public static class TurnSessionSurface
{
    /// <summary>The overrides key inside a worktree settings file maps skill name to visibility state.</summary>
    public const string SkillOverridesKey = "skillOverrides";

    /// <summary>The documented key that skips the claude.ai connector roster enumeration.</summary>
    public const string DisableConnectorsKey = "disableClaudeAiConnectors";

    /// <summary>The documented key that skips other bundled-plugin skill discovery.</summary>
    public const string DisableBundledSkillsKey = "disableBundledSkills";

    /// <summary>The documented local-path gate for account-synced connector skills.</summary>
    public const string SyncClaudeAiSkillsKey = "syncClaudeAiSkills";

    /// <summary>The permissions object in a worktree settings file.</summary>
    public const string PermissionsKey = "permissions";

    /// <summary>The deny array inside <see cref="PermissionsKey" />.</summary>
    public const string DenyKey = "deny";

    /// <summary>The deny rule shape that matches every connector skill account-wide.</summary>
    public const string AccountSkillsDenyRule = "Skill(anthropic-skills *)";

    /// <summary>The off visibility state, the pin's only assigned value.</summary>
    public const string Off = "off";

    /// <summary>The local skill files live under the worktree at this path.</summary>
    public const string LocalSkillsRelativePath = ".claude/skills";

    private static readonly Regex ListingEntry = new(@"^- (?<name>\S+?)(?::\s|$)", RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>Parses the skill names out of a headless listing's <c>- name: …</c> rows.</summary>
    public static IReadOnlyList<string> ParseSkillListing(string? content)
    {
        return ListingEntry
            .Matches(content ?? "")
            .Select(match => match.Groups["name"].Value)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Names of the local skill files under the worktree, ordinally sorted.</summary>
    public static IReadOnlyList<string> LocalSkillNames(string worktreePath)
    {
        var dir = Path.Combine(worktreePath, LocalSkillsRelativePath.Replace('/', Path.DirectorySeparatorChar));
        return !Directory.Exists(dir)
            ? new List<string>()
            : Directory.GetDirectories(dir).Select(Path.GetFileName).OfType<string>().Order(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Writes the session surface. <paramref name="residualOff" /> is — and MUST be — the
    /// pre-pin listing the caller assembled its launch from: the cleared/unknown state is
    /// launch-time launch evidence, so the pin's own effect on a later listing must never be
    /// rediscovered as residue and overwrite what the launch saw. The pin is a one-time
    /// dispatch-boundary mutation, not a convergence loop.
    /// </summary>
    /// <returns>Operator advisory lines describing what was physically refreshed.</returns>
    public static IReadOnlyList<string> Apply(string worktreePath, IEnumerable<string> residualOff)
    {
        var local = LocalSkillNames(worktreePath).ToHashSet(StringComparer.Ordinal);
        return TurnSettingsFile.Update(worktreePath, (root, exists) => Apply(root, exists, local, residualOff));
    }

    private static (bool Changed, IReadOnlyList<string> Advisories) Apply(JsonObject root, bool exists, HashSet<string> local, IEnumerable<string> residualOff)
    {
        var overrides = root[SkillOverridesKey] as JsonObject ?? new JsonObject();
        var advisories = new List<string>();

        // Unhide local skills a previous dispatch turned off; every other state stays untouched.
        var unhidden = overrides
            .Where(kv => local.Contains(kv.Key) && kv.Value is JsonValue value && value.TryGetValue<string>(out var state) && string.Equals(state, Off, StringComparison.Ordinal))
            .Select(kv => kv.Key)
            .ToList();
        foreach (var name in unhidden)
        {
            overrides.Remove(name);
        }

        var bundled = residualOff.Where(n => !string.IsNullOrWhiteSpace(n) && !local.Contains(n) && !overrides.ContainsKey(n))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();
        foreach (var name in bundled)
        {
            overrides[name] = Off;
        }

        var disableConnectors = root[DisableConnectorsKey] is not { } connectorsFlag || connectorsFlag.GetValueKind() is not JsonValueKind.True;
        var disableBundled = root[DisableBundledSkillsKey] is not { } bundledFlag || bundledFlag.GetValueKind() is not JsonValueKind.True;
        var accountSync = root[SyncClaudeAiSkillsKey] is not { } syncFlag || syncFlag.GetValueKind() is not JsonValueKind.False;
        var deny = EnsureDeny(root, AccountSkillsDenyRule);

        if (bundled.Count == 0 && unhidden.Count == 0 && !disableConnectors && !disableBundled && !accountSync && !deny && exists)
        {
            return (false, Array.Empty<string>());
        }

        // The overrides are rewritten in ordinal key order.
        var ordered = new JsonObject();
        foreach (var kv in overrides.OrderBy(kv => kv.Key, StringComparer.Ordinal).ToList())
        {
            overrides.Remove(kv.Key);
            ordered[kv.Key] = kv.Value;
        }

        root[SkillOverridesKey] = ordered;
        root[DisableConnectorsKey] = true;
        root[DisableBundledSkillsKey] = true;
        root[SyncClaudeAiSkillsKey] = false;

        var path = ".claude/settings.local.json";
        if (disableConnectors)
        {
            advisories.Add(ConductorMessages.Text("turn.refreshed.session.surface#connectors", ("settings", path)));
        }

        if (disableBundled || accountSync || deny)
        {
            advisories.Add(ConductorMessages.Text(
                "turn.refreshed.session.surface#skills.bulk",
                ("settings", path),
                ("bundledKey", DisableBundledSkillsKey),
                ("syncKey", SyncClaudeAiSkillsKey),
                ("permissionsKey", PermissionsKey),
                ("denyKey", DenyKey),
                ("denyRule", AccountSkillsDenyRule)));
        }

        if (bundled.Count > 0)
        {
            advisories.Add(ConductorMessages.Text("turn.refreshed.session.surface#skills.named", ("count", bundled.Count), ("skills", string.Join(", ", bundled))));
        }

        if (unhidden.Count > 0)
        {
            advisories.Add(ConductorMessages.Text("turn.refreshed.session.surface#skills.unhidden", ("skills", string.Join(", ", unhidden))));
        }

        return (true, advisories);
    }

    /// <summary>Ensures the exact deny rule is present, preserving any other deny rules. Returns whether it added the rule.</summary>
    private static bool EnsureDeny(JsonObject root, string rule)
    {
        if (root[PermissionsKey] is not JsonObject permissions)
        {
            permissions = new JsonObject();
            root[PermissionsKey] = permissions;
        }

        if (permissions[DenyKey] is not JsonArray deny)
        {
            deny = new JsonArray();
            permissions[DenyKey] = deny;
        }

        if (deny.Any(n => n is JsonValue v && v.TryGetValue<string>(out var s) && string.Equals(s, rule, StringComparison.Ordinal)))
        {
            return false;
        }

        deny.Add(rule);
        return true;
    }
}
