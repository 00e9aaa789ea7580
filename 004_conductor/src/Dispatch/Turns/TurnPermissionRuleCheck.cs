using System.Text.RegularExpressions;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnPermissionRuleCheck
{
    /// <summary>The longest rule accepted, in characters, after trimming.</summary>
    public const int MaxRuleChars = 400;

    public const string IntentAll = "all";
    public const string IntentDo = "do";

    /// <summary>The accepted set of <c>permission.intent</c> values, in order.</summary>
    public static readonly IReadOnlyList<string> Intents = ["all", "do"];

    /// <summary><c>Tool</c> or <c>Tool(specifier-or-pattern)</c>, specifier unrestricted — only malformed
    /// shape (spaces, unbalanced parentheses) fails the match; what a specifier means is
    /// never interpreted here. <c>Tool</c> itself is letters/digits/<c>_</c>/<c>-</c>.</summary>
    private static readonly Regex Shape = new(
        @"^(?<tool>[A-Za-z][A-Za-z0-9_\-]*)(?:\((?<spec>.*)\))?$",
        RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>The write class by tool.</summary>
    private static readonly string[] WriteTools = ["Edit", "Write", "MultiEdit", "NotebookEdit"];

    /// <summary>The write class by shell command — <c>git add</c>'s working-tree side effect is
    /// still a write into the checkout, even though it neither commits nor pushes.</summary>
    private static readonly string[] WriteCommands = ["git add", "git commit", "git rm", "git mv", "rm", "mv", "chmod", "chown"];

    /// <summary>The write commands that touch files outside version control's tracking.</summary>
    private static readonly string[] UntrackedWriteCommands = ["rm", "mv", "chmod", "chown"];

    /// <summary>Commands that reach an external service or mutate the host environment rather
    /// than the repository.</summary>
    private static readonly string[] EnvironmentCommands = ["curl", "wget", "npm i", "npm install", "dotnet add", "git push"];

    /// <summary>Tools whose correct rule is subcommand scoped
    /// (<c>Bash(git status *)</c>, not <c>Bash(git *)</c>).</summary>
    private static readonly string[] SubcommandTools = ["git", "dotnet", "npm", "pnpm", "yarn", "gh", "docker", "cargo", "go"];

    /// <summary>Commands whose first word only launches <i>another</i> command, so a rule on that
    /// word covers whatever command follows: <c>sudo whoami</c>, <c>xargs -n1 echo</c>,
    /// <c>env git status</c>.</summary>
    private static readonly string[] ShellWrappers = ["sudo", "xargs", "env", "nohup", "time", "timeout", "command", "exec", "nice", "bash", "sh", "zsh", "dash", "cmd", "pwsh", "powershell"];

    /// <summary>The pure-read shell commands whose rules <c>intent: all</c> accepts.</summary>
    public static readonly IReadOnlyList<string> AllIntentShellCommands =
    [
        "cat", "head", "tail", "wc", "ls", "grep", "stat", "du",
        "git status", "git rev-parse", "git blame", "git ls-files",
    ];

    /// <summary>Shell operators that disqualify a shell rule from being a plain read rule.</summary>
    private static readonly string[] ShellOperators = [">", "<", "|", ";", "&", "`", "$(", "\n"];

    /// <summary>Markers of a compound command, for which no single-command rule is suggested.</summary>
    private static readonly string[] CompoundMarkers = ["&&", "||", ";", "|", "`", "$(", "\n"];

    /// <summary>A rule split into its tool and optional specifier.</summary>
    public sealed record RuleParts(string Tool, string? Specifier);

    /// <summary>Splits a rule into tool and optional specifier; null if <paramref name="rule"/>
    /// doesn't match the <c>Tool</c> / <c>Tool(specifier)</c> form.</summary>
    public static RuleParts? Parse(string? rule)
    {
        var match = Shape.Match((rule ?? "").Trim());
        return !match.Success ? null
            : new RuleParts(match.Groups["tool"].Value, match.Groups["spec"] is { Success: true } spec ? spec.Value.Trim() : null);
    }

    /// <summary>The invalid shapes <see cref="ShapeError"/> names, in the order it reports them:
    /// an empty rule; one past <see cref="MaxRuleChars"/>; a control character; a form that is
    /// not <c>Tool</c> / <c>Tool(specifier)</c>; an empty <c>Tool()</c> specifier.</summary>
    public static class ShapeReasons
    {
        public const string Empty = "empty";
        public const string Length = "length";
        public const string Control = "control";
        public const string Form = "form";
        public const string Specifier = "specifier";

        public static readonly IReadOnlyList<string> All = [Empty, Length, Control, Form, Specifier];
    }

    public static ShapeProblem? ShapeError(string rule)
    {
        var trimmed = (rule ?? "").Trim();
        if (trimmed.Length == 0)
            return new ShapeProblem("empty", null, ConductorMessages.Text("turn.permission.rule.shape#empty"));
        if (trimmed.Length > MaxRuleChars)
            return new ShapeProblem("length", trimmed.Length,
                ConductorMessages.Text("turn.permission.rule.shape#length",
                    ("length", trimmed.Length), ("max", MaxRuleChars)));
        if (trimmed.Any(char.IsControl))
            return new ShapeProblem("control", null,
                ConductorMessages.Text("turn.permission.rule.shape#control"));
        if (Parse(trimmed) is not { } parts)
            return new ShapeProblem("form", null, ConductorMessages.Text("turn.permission.rule.shape#form"));
        return parts.Specifier is { Length: 0 }
            ? new ShapeProblem("specifier", null, ConductorMessages.Text("turn.permission.rule.shape#specifier"))
            : null;
    }

    /// <summary>The deny entry that conflicts with <paramref name="rule"/> — an exact match
    /// (case-insensitive), the same tool with a blanket (no specifier) deny, or a deny whose
    /// pattern covers this rule's. Null when nothing in <paramref name="deny"/> conflicts.</summary>
    public static string? DenyConflict(string rule, IEnumerable<string> deny)
    {
        var parts = Parse(rule);
        if (parts is null)
            return null;
        foreach (var entry in deny)
        {
            if (string.Equals(entry.Trim(), rule.Trim(), StringComparison.OrdinalIgnoreCase))
                return entry;

            var denyParts = Parse(entry);
            if (denyParts is null || !string.Equals(denyParts.Tool, parts.Tool, StringComparison.OrdinalIgnoreCase))
                continue;
            if (denyParts.Specifier is null)
                return entry;
            if (parts.Specifier is not null && GlobCovers(denyParts.Specifier, parts.Specifier, IsShell(parts.Tool)))
                return entry;
        }

        return null;
    }

    /// <summary>Whether <paramref name="rule"/> is a write-class rule — a write <i>tool</i>, or a
    /// shell rule covering one of the <see cref="WriteCommands"/>.</summary>
    public static bool IsWriteClass(string rule)
    {
        var parts = Parse(rule);
        return parts is not null
            && (WriteTools.Contains(parts.Tool, StringComparer.OrdinalIgnoreCase) || Covers(parts, WriteCommands));
    }

    /// <summary>Whether <paramref name="rule"/> names the shell tool.</summary>
    public static bool IsShellRule(string rule)
    {
        var parts = Parse(rule);
        return parts is not null && IsShell(parts.Tool);
    }

    /// <summary>Whether <paramref name="rule"/> is a shell rule without a <c>:*</c> terminator or
    /// shell operators whose command is in the <see cref="AllIntentShellCommands"/> vocabulary —
    /// the only shell rules <c>intent: all</c> accepts.</summary>
    public static bool IsAllIntentShellRule(string rule)
    {
        if (Parse(rule) is not { Specifier: { } spec } parts || !IsShell(parts.Tool))
            return false;
        if (spec.EndsWith(":*", StringComparison.Ordinal))
            return false;
        if (ShellOperators.Any(o => spec.Contains(o, StringComparison.Ordinal)))
            return false;
        var star = spec.IndexOf('*');
        return AllIntentShellCommands.Any(c => star < 0
            ? spec.Equals(c, StringComparison.OrdinalIgnoreCase) || spec.StartsWith(c + " ", StringComparison.OrdinalIgnoreCase)
            : spec[..star].StartsWith(c + " ", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The texts of <see cref="ClassWarningTexts"/>.</summary>
    public static IReadOnlyList<string> ClassWarnings(string rule) =>
        ClassWarningTexts(rule).Select(w => w.Text).ToList();

    /// <summary>Advisory security classes for a shell <paramref name="rule"/>: host environment
    /// access or mutation (<see cref="EnvironmentCommands"/>) and untracked file writes
    /// (<see cref="UntrackedWriteCommands"/>), each naming the rule. Advisory, not a refusal.</summary>
    public static IReadOnlyList<CodedText> ClassWarningTexts(string rule)
    {
        var parts = Parse(rule);
        if (parts is null || !IsShell(parts.Tool))
            return [];
        var warnings = new List<CodedText>();
        if (Covers(parts, EnvironmentCommands))
            warnings.Add(CodedText.Of("turn.permission.warning.class.environment",
                ConductorMessages.Text("turn.warning.permission.class.environment", ("rule", rule)),
                ("rule", rule)));
        if (Covers(parts, UntrackedWriteCommands))
            warnings.Add(CodedText.Of("turn.permission.warning.class.untracked.write",
                ConductorMessages.Text("turn.warning.permission.class.untracked.write", ("rule", rule)),
                ("rule", rule)));
        return warnings;
    }

    /// <summary>Whether the shell rule <paramref name="parts"/> covers any of
    /// <paramref name="commands"/> — a bare shell tool covers everything, as does a rule on a
    /// <see cref="ShellWrappers"/> command; a trailing <c>:*</c> is read as <c>*</c>.</summary>
    private static bool Covers(RuleParts parts, IReadOnlyList<string> commands)
    {
        if (!IsShell(parts.Tool))
            return false;
        if (parts.Specifier is not { } bare)
            return true;
        var spec = bare.EndsWith(":*", StringComparison.Ordinal) ? bare[..^2] + "*" : bare;
        var words = Words(spec);
        if (words.Length > 0 && ShellWrappers.Contains(words[0], StringComparer.OrdinalIgnoreCase))
            return true;
        if (IsOptionFirst(spec))
            return commands.Any(c => c.StartsWith(words[0] + " ", StringComparison.OrdinalIgnoreCase));
        var star = spec.IndexOf('*');
        if (star < 0)
            return StartsWithAny(spec, commands);
        var head = spec[..star];
        return commands.Any(c =>
            (c + " ").StartsWith(head, StringComparison.OrdinalIgnoreCase)
            || head.StartsWith(c + " ", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary><see cref="ShapeError"/>'s invalid shape.</summary>
    public sealed record ShapeProblem(string Reason, int? Length, string Text);

    /// <summary>The measured-denial suggestion; <see cref="Note"/> is the rendered text of
    /// <see cref="NoteText"/>.</summary>
    public sealed record Suggestion(string? Rule, string Class, CodedText NoteText)
    {
        public string Note => NoteText.Text;

        // Olculmus bir ret olayindan: aracin ve konusunun baslangic kurali.
        public Suggestion(TurnEvent denial) : this(Suggest(denial.Tool ?? "", denial.Subject, [], [])) { }
    }

    public enum RuleVerdict { Absent, Allowed, Denied }

    /// <summary>Bir kuralin katmanlardaki durumu: ilk bulundugu settings dosyasi ve karari.</summary>
    public sealed record Diagnosis(string Layer, RuleVerdict Verdict);

    /// <summary>Retin geldigi katman: serit agaclarinin ust dizinindeki proje settings dosyasi.</summary>
    public static string DenialLayer(string? parentDirectory) =>
        parentDirectory is null ? "olculemedi" : Path.Combine(parentDirectory, ".claude", "settings.json");

    /// <summary>Kural katmanlarda sirayla aranir: deny once, sonra allow; hicbirinde yoksa yok.</summary>
    public static Diagnosis Diagnose(IEnumerable<string> layerPaths, string rule)
    {
        foreach (var path in layerPaths.Where(File.Exists))
        {
            try
            {
                using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
                if (!document.RootElement.TryGetProperty("permissions", out var permissions)) continue;
                bool Has(string list) => permissions.TryGetProperty(list, out var rules)
                    && rules.ValueKind == System.Text.Json.JsonValueKind.Array
                    && rules.EnumerateArray().Any(r => r.ValueKind == System.Text.Json.JsonValueKind.String && r.GetString() == rule);
                if (Has("deny")) return new(path, RuleVerdict.Denied);
                if (Has("allow")) return new(path, RuleVerdict.Allowed);
            }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException)
            {
                // okunamayan katman karar vermez
            }
        }
        return new("none", RuleVerdict.Absent);
    }

    private static Suggestion Suggested(string? rule, string cls, string code, string note, params (string, object)[] p) =>
        new(rule, cls, CodedText.Of(code, note, p));

    /// <summary>A starting rule for a measured denial that named <paramref name="tool"/> (and, for
    /// <c>Bash</c>, the command <paramref name="subject"/>), or none with a note explaining why.</summary>
    public static Suggestion Suggest(string tool, string? subject, IReadOnlyCollection<string> allowed, IEnumerable<string> deny)
    {
        if (string.IsNullOrWhiteSpace(tool))
            return Suggested(null, "unmeasured", "turn.denials.note.tool.unmatched",
                ConductorMessages.Text("turn.denials.note.tool.unmatched"));

        string rule;
        if (IsShell(tool))
        {
            var command = (subject ?? "").Trim();
            if (command.Length == 0)
                return Suggested(null, "unmeasured", "turn.denials.note.command.missing",
                    ConductorMessages.Text("turn.denials.note.command.missing"));
            if (IsCompound(command))
                return Suggested(null, "compound", "turn.denials.note.compound",
                    ConductorMessages.Text("turn.denials.note.compound"));
            if (StartsWithAny(command, EnvironmentCommands))
                return Suggested(null, "environment", "turn.denials.note.environment",
                    ConductorMessages.Text("turn.denials.note.environment"));
            if (IsOptionFirst(command))
                return Suggested(null, "option-first", "turn.denials.note.option.first",
                    ConductorMessages.Text("turn.denials.note.option.first"));
            rule = ShellRule(command);
        }
        else
        {
            rule = tool.Trim();
        }

        // a project-local job folder is granted by one path rule, not a rule per job
        const string jobFolder = ".agent-runtime-jobs";
        if (JobFolderRuleOf(rule, subject) is { } pathRule && allowed.Contains(pathRule, StringComparer.Ordinal))
            return Suggested(pathRule, "listed", "turn.denials.note.listed.job.folder",
                ConductorMessages.Text("turn.denials.note.listed.job.folder", ("jobs", jobFolder), ("rule", pathRule)),
                ("jobs", jobFolder), ("rule", pathRule));
        if (IsWriteClass(rule))
            return Suggested(null, "write", "turn.denials.note.write",
                ConductorMessages.Text("turn.denials.note.write", ("jobs", jobFolder)),
                ("jobs", jobFolder));
        if (DenyConflict(rule, deny) is { } conflict)
            return Suggested(rule, "denied", "turn.denials.note.denied",
                ConductorMessages.Text("turn.denials.note.denied", ("denied", conflict)),
                ("denied", conflict));
        return allowed.Contains(rule, StringComparer.Ordinal)
            ? Suggested(rule, "listed", "turn.denials.note.listed", ConductorMessages.Text("turn.denials.note.listed"))
            : Suggested(rule, "rule", "turn.denials.note.rule", ConductorMessages.Text("turn.denials.note.rule"));
    }

    private static string? JobFolderRuleOf(string tool, string? subject)
    {
        var folder = tool.Equals("Write", StringComparison.OrdinalIgnoreCase) ? "Write(.agent-runtime-jobs/**)"
            : tool.Equals("Edit", StringComparison.OrdinalIgnoreCase) ? "Edit(.agent-runtime-jobs/**)"
            : null;
        if (folder is null || string.IsNullOrWhiteSpace(subject))
            return null;
        var segments = subject.Trim().Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        return segments.SkipLast(1).Any(s => s.Equals(".agent-runtime-jobs", StringComparison.OrdinalIgnoreCase))
            ? folder
            : null;
    }

    /// <summary>The shell rule for <paramref name="command"/> — <c>Bash(prefix *)</c> with the
    /// command's subcommand scope for the tool families in <see cref="SubcommandTools"/>.</summary>
    private static string ShellRule(string command)
    {
        var words = Words(command);
        var prefix = words.Length >= 2 && SubcommandTools.Contains(words[0], StringComparer.OrdinalIgnoreCase)
            ? $"{words[0]} {words[1]}"
            : words[0];
        return $"Bash({prefix} *)";
    }

    private static bool IsOptionFirst(string command) =>
        Words(command) is [_, _, ..] words
        && SubcommandTools.Contains(words[0], StringComparer.OrdinalIgnoreCase)
        && words[1].StartsWith('-');

    private static string[] Words(string command) =>
        command.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static bool IsCompound(string command) =>
        CompoundMarkers.Any(m => command.Contains(m, StringComparison.Ordinal))
        || command.StartsWith("cd ", StringComparison.Ordinal)
        || command.Split(' ', 2)[0].Contains('=');

    private static bool IsShell(string tool) => string.Equals(tool, "Bash", StringComparison.OrdinalIgnoreCase);

    private static bool StartsWithAny(string command, IEnumerable<string> prefixes)
    {
        var text = command.Trim();
        return prefixes.Any(p => text.StartsWith(p, StringComparison.OrdinalIgnoreCase)
            && (text.Length == p.Length || text[p.Length] == ' '));
    }

    /// <summary>Whether glob pattern <paramref name="pattern"/> matches <paramref name="text"/>
    /// as a whole — used only for the deny conflict check.</summary>
    private static bool GlobCovers(string pattern, string text, bool shell)
    {
        var glob = shell
            ? string.Join(".*", (pattern.EndsWith(":*", StringComparison.Ordinal) ? pattern[..^2] + "*" : pattern).Split('*').Select(Regex.Escape))
            : Regex.Escape(pattern).Replace(@"\*\*/", "(?:.*/)?", StringComparison.Ordinal)
                .Replace(@"\*\*", ".*", StringComparison.Ordinal)
                .Replace(@"\*", "[^/]*", StringComparison.Ordinal);
        return Regex.IsMatch(text, "^" + glob + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    }
}
