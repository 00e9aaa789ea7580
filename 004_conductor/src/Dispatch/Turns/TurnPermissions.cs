/*
 * Resolve builds the allowed and disallowed Claude permission rule lists for one turn and labels
 * each rule with the source that added it: code for conductor defaults, env for configured values
 * not among those defaults, and settings for matching settings rows. Every rule goes through Add,
 * which trims it, drops blanks and keeps only the first ordinal duplicate, so the order of the Add
 * calls decides which label a repeated rule keeps. Warnings then checks the resolved allowed list
 * and the permission mode. It uses RuleWarningTexts for per-rule checks, which pair each message
 * with a code from TurnPermissionWarningCodes.
 */
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Dispatch.Turns;

// Turn permissions are flat Claude permission rules with a recorded source.
// The base tool flags are conductor code; env and settings rows append rules.
public static class TurnPermissions
{
    public const string CodeSource = "code";
    public const string EnvSource = "env";
    public const string SettingsSource = "settings";

    /// <summary>
    /// Warnings adds the keyboard mode message only when the permission mode equals one of these
    /// entries exactly, with ordinal, case-sensitive matching.
    /// </summary>
    public static readonly IReadOnlyList<string> KeyboardBoundModes = ["acceptEdits", "auto", "manual", "plan"];

    public static TurnPermissionSet Resolve(
        string intent,
        TurnOptions options,
        string? project = null,
        IEnumerable<TurnPermissionRule>? rules = null,
        string? lane = null,
        string? role = null,
        string? buildWaitRule = null,
        IReadOnlyList<string>? selfWriteDeny = null,
        string? lockWaitRule = null)
    {
        var turnIntent = TurnIntent.Parse(intent);
        var allowed = new List<TurnPermissionEntry>();
        // Base allowed tools come first, so a later do or settings rule that repeats one keeps its
        // code or env label. Blank entries are dropped, so a list of only whitespace also ends in
        // the rejection below.
        AddConfigured(allowed, options.AllowedTools, TurnOptions.CodeAllowedTools);
        if (allowed.Count == 0)
            throw ConductorException.Rejected("turn.allowed.tools.empty", ConductorMessages.Text("turn.allowed.tools.empty"));

        // Only do turns get the do tool list and the lock wait rule; every intent gets the build
        // wait rule. A null or blank wait rule is skipped silently by Add.
        if (turnIntent == "do")
        {
            AddConfigured(allowed, options.DoAllowedTools, TurnOptions.CodeDoAllowedTools);
            Add(allowed, buildWaitRule, CodeSource);
            Add(allowed, lockWaitRule, CodeSource);
        }
        else
        {
            Add(allowed, buildWaitRule, CodeSource);
        }

        // Settings rows are appended after all code and env rules, so a settings rule that
        // duplicates an earlier rule is ignored and shows no settings label.
        foreach (var rule in rules ?? [])
        {
            if (!Applies(rule, turnIntent, project, lane, role))
                continue;
            Add(allowed, rule.Rule, SettingsSource);
        }

        var denied = new List<TurnPermissionEntry>();
        // Self-write deny rules are always labelled code, even though they are passed in rather
        // than taken from the code disallowed list.
        AddConfigured(denied, options.DisallowedTools, TurnOptions.CodeDisallowedTools);
        foreach (var rule in selfWriteDeny ?? Array.Empty<string>())
            Add(denied, rule, CodeSource);

        // The plain rule lists are projected from the labelled entries, so index i in AllowedTools
        // matches index i in AllowedSources.
        return new TurnPermissionSet(
            turnIntent,
            allowed.Select(e => e.Rule).ToList(),
            denied.Select(e => e.Rule).ToList(),
            allowed,
            denied);
    }

    /// <summary>
    /// Labels a configured list against a code list the same way Resolve does, but it does not
    /// reject an empty result.
    /// </summary>
    public static IReadOnlyList<TurnPermissionEntry> Label(IEnumerable<string> configured, IReadOnlyList<string> code)
    {
        var entries = new List<TurnPermissionEntry>();
        AddConfigured(entries, configured, code);
        return entries;
    }

    private static void AddConfigured(List<TurnPermissionEntry> entries, IEnumerable<string> configured, IReadOnlyList<string> code)
    {
        foreach (var raw in configured)
        {
            var rule = (raw ?? "").Trim();
            // The code-list check uses the trimmed rule. For example, if the code list holds
            // "Read", a configured " Read " is labelled code, while "Bash(go test *)" absent from
            // it is labelled env.
            Add(entries, rule, code.Contains(rule, StringComparer.Ordinal) ? CodeSource : EnvSource);
        }
    }

    private static bool Applies(TurnPermissionRule rule, string intent, string? project, string? lane, string? role)
    {
        // A rule whose intent is neither "all" nor "do" never applies, and a "do" rule applies
        // only to do turns.
        if (rule.Intent is not ("all" or "do")) return false;
        if (rule.Intent == "do" && intent != "do") return false;
        // Project and role are matched case-insensitively against the trimmed argument, but the
        // rule's own value is not trimmed. If the rule sets a field and the argument is null, the
        // rule does not apply.
        if (rule.Project is not null && !string.Equals(rule.Project, project?.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
        if (rule.Role is not null && !string.Equals(rule.Role, role?.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
        // A lane filter counts only together with a project, so a rule that sets a lane but no
        // project never applies.
        if (rule.Lane is not null && (rule.Project is null || !string.Equals(rule.Lane, lane?.Trim(), StringComparison.OrdinalIgnoreCase))) return false;
        return true;
    }

    private static void Add(List<TurnPermissionEntry> entries, string? raw, string source)
    {
        var rule = (raw ?? "").Trim();
        // Duplicate detection is ordinal, so "Bash" and "bash" would both be kept.
        if (rule.Length != 0 && !entries.Any(e => string.Equals(e.Rule, rule, StringComparison.Ordinal)))
            entries.Add(new TurnPermissionEntry(rule, source));
    }

    // The recurring classes of mistake generalize-to-fit-itself will talk
    // a builder into: a whole shell opened so one allowed command is choosable,
    // a bare `Cmd *` a deep Bash(tool subcommand *) already lost to, and a
    // SendMessage nobody asked for. Each is a permission a builder would
    // otherwise discover only as a wedge.

    // The two spellings of the whole shell — bare and the (*) selector.
    private static bool IsWholeShell(string rule) => rule == "Bash" || rule == "Bash(*)";
    /// <summary>
    /// Warnings come out grouped: whole-shell rules first, then bare command wildcards, then
    /// SendMessage, and last the permission mode.
    /// </summary>
    public static IReadOnlyList<string> Warnings(string permissionMode, TurnPermissionSet permissions)
    {
        var warnings = new List<string>();
        warnings.AddRange(permissions.AllowedTools.Where(IsWholeShell).SelectMany(RuleWarnings));
        warnings.AddRange(permissions.AllowedTools.Where(IsBareCommandWildcard).SelectMany(RuleWarnings));
        warnings.AddRange(permissions.AllowedTools.Where(r => r == "SendMessage").SelectMany(RuleWarnings));
        if (KeyboardBoundModes.Contains(permissionMode, StringComparer.Ordinal))
            warnings.Add(ConductorMessages.Text("turn.warning.permission.mode.keyboard", ("mode", permissionMode)));
        // bypassPermissions gets its own message, separate from the keyboard-bound modes.
        if (string.Equals(permissionMode, "bypassPermissions", StringComparison.Ordinal))
            warnings.Add(ConductorMessages.Text("turn.warning.permission.mode.bypass"));
        return warnings;
    }

    /// <summary>
    /// Returns the same checks as RuleWarningTexts with the codes removed, keeping only the message
    /// text.
    /// </summary>
    public static IReadOnlyList<string> RuleWarnings(string rule) =>
        RuleWarningTexts(rule).Select(w => w.Text).ToList();

    /// <summary>
    /// Each check runs on its own, so in principle one rule could produce more than one coded
    /// warning. Only the whole-shell and wildcard messages take the rule as a parameter.
    /// </summary>
    public static IReadOnlyList<CodedText> RuleWarningTexts(string rule)
    {
        var warnings = new List<CodedText>();
        if (IsWholeShell(rule))
            warnings.Add(CodedText.Of(TurnPermissionWarningCodes.WholeShell, ConductorMessages.Text("turn.warning.permission.rule.whole.shell", ("rule", rule)), ("rule", rule)));
        if (IsBareCommandWildcard(rule))
            warnings.Add(CodedText.Of(TurnPermissionWarningCodes.WildcardFirst, ConductorMessages.Text("turn.warning.permission.rule.wildcard.first", ("rule", rule)), ("rule", rule)));
        if (rule == "SendMessage")
            warnings.Add(CodedText.Of(TurnPermissionWarningCodes.SendMessage, ConductorMessages.Text("turn.warning.permission.rule.send.message")));
        return warnings;
    }

    // A bare command wildcard is a single command word followed by `*`, unless
    // the command is one every intent may run. Subcommand forms (Bash(ao flow *))
    // and longer shapes (Bash(git -C * status *), Bash(go test *)) are fine.
    private static bool IsBareCommandWildcard(string rule)
    {
        // Takes the text between the first "(" and the last ")". For example, "Bash(npm *)" gives
        // the body "npm *" and the parts ["npm", "*"], so it is flagged unless npm is in
        // AllIntentShellCommands. "Bash(ao flow *)" has three parts and "Bash(npm*)" has one, so
        // neither is flagged. A rule without parentheses returns false.
        var open = rule.IndexOf('(');
        var close = rule.LastIndexOf(')');
        if (open < 0 || close <= open) return false;
        var body = rule[(open + 1)..close].Trim();
        var parts = body.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 2 && parts[1] == "*" &&
            !TurnPermissionRuleCheck.AllIntentShellCommands.Contains(parts[0], StringComparer.OrdinalIgnoreCase);
    }
}

// Diagnosis codes for the permission warnings RuleWarningTexts returns.
public static class TurnPermissionWarningCodes
{
    public const string WholeShell = "turn.permission.warning.whole.shell";
    public const string WildcardFirst = "turn.permission.warning.wildcard.first";
    public const string SendMessage = "turn.permission.warning.send.message";
    public const string ClassEnvironment = "turn.permission.warning.class.environment";
    public const string ClassUntrackedWrite = "turn.permission.warning.class.untracked.write";
    public const string Baseline = "turn.permission.warning.baseline";

    // The details-object slot the warning codes land in.
    public const string WarningsSlot = "warnings";

    /// <summary>
    /// A new warning constant appears in this enumeration only if it is added here as well.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        WholeShell,
        WildcardFirst,
        SendMessage,
        ClassEnvironment,
        ClassUntrackedWrite,
        Baseline,
    ];
}

// Diagnosis codes for the denial suggestions DenialClassifier.Notes returns.
public static class TurnPermissionSuggestionCodes
{
    public const string ToolUnmatched = "turn.denials.note.tool.unmatched";
    public const string CommandMissing = "turn.denials.note.command.missing";
    public const string Compound = "turn.denials.note.compound";
    public const string Environment = "turn.denials.note.environment";
    public const string OptionFirst = "turn.denials.note.option.first";
    public const string ListedJobFolder = "turn.denials.note.listed.job.folder";
    public const string Write = "turn.denials.note.write";
    public const string Denied = "turn.denials.note.denied";
    public const string Listed = "turn.denials.note.listed";
    public const string Rule = "turn.denials.note.rule";
    public const string ReportUnreadable = "turn.denials.report.unreadable";
    public const string ReportNoLaneTurns = "turn.denials.report.no.lane.turns";

    // The details-object slot the suggestion codes land in.
    public const string NotesSlot = "notes";

    /// <summary>
    /// A new suggestion constant appears in this enumeration only if it is added here as well.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        ToolUnmatched,
        CommandMissing,
        Compound,
        Environment,
        OptionFirst,
        ListedJobFolder,
        Write,
        Denied,
        Listed,
        Rule,
        ReportUnreadable,
        ReportNoLaneTurns,
    ];
}

// A Claude permission rule and the conductor class that put it on the flags.
public sealed record TurnPermissionEntry(string Rule, string Source);

/// <summary>
/// Resolve builds the plain rule lists and the labelled lists in step, but the init setters let a
/// with-expression replace one without the other.
/// </summary>
public sealed record TurnPermissionSet
{
    public TurnPermissionSet(
        string Intent,
        IReadOnlyList<string> AllowedTools,
        IReadOnlyList<string> DisallowedTools,
        IReadOnlyList<TurnPermissionEntry> AllowedSources,
        IReadOnlyList<TurnPermissionEntry> DisallowedSources)
    {
        this.Intent = Intent;
        this.AllowedTools = AllowedTools;
        this.DisallowedTools = DisallowedTools;
        this.AllowedSources = AllowedSources;
        this.DisallowedSources = DisallowedSources;
    }
    public string Intent { get; init; }
    public IReadOnlyList<string> AllowedTools { get; init; }
    public IReadOnlyList<string> DisallowedTools { get; init; }
    public IReadOnlyList<TurnPermissionEntry> AllowedSources { get; init; }
    public IReadOnlyList<TurnPermissionEntry> DisallowedSources { get; init; }

    /// <summary>
    /// Deconstructs in the constructor's order, so positional patterns and tuple assignment read
    /// intent, allowed, disallowed, then both source lists.
    /// </summary>
    public void Deconstruct(
        out string Intent,
        out IReadOnlyList<string> AllowedTools,
        out IReadOnlyList<string> DisallowedTools,
        out IReadOnlyList<TurnPermissionEntry> AllowedSources,
        out IReadOnlyList<TurnPermissionEntry> DisallowedSources)
    {
        Intent = this.Intent;
        AllowedTools = this.AllowedTools;
        DisallowedTools = this.DisallowedTools;
        AllowedSources = this.AllowedSources;
        DisallowedSources = this.DisallowedSources;
    }
}
