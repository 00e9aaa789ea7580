using PriroTec.Conductor.Config;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// The closed, stable set of agent-runner identities. Persisted in the phase-execution
/// turn log and learned from config, so these strings are a durable wire contract:
/// changing one is a breaking change, exactly like an operator log code. This is the
/// runner value only. Launch shape is deliberately NOT represented here — every run is
/// a detached process the Conductor supervises, so "headless" is not a mode.
/// </summary>
public static class AgentRunners
{
    /// <summary>Claude Code: one-shot headless print mode and, for review, a bidirectional
    /// stream-json session driven by the <c>claude-review</c> MCP channel.</summary>
    public const string Claude = "claude";

    /// <summary>The historical name for <see cref="Claude"/>. The runner was once named
    /// <c>bridge</c>; that name collapsed into <see cref="Claude"/>. Retained only as a
    /// source-level alias with the same value; it is not a second identity.
    /// </summary>
    [Obsolete("Historical alias for the Claude runner identity. Use " + nameof(Claude) + ".")]
    public const string Bridge = Claude;

    /// <summary>Closed order.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        Claude
    ];

    /// <summary>
    /// Validate a raw value against the closed set. Null/blank and anything else return
    /// null: the caller must reject a bad value instead of coercing it (no default), and
    /// persisted rows with an unlisted runner value are treated as corrupt rather than
    /// read leniently. The value is trimmed and lower-cased before the ordinal comparison.
    /// </summary>
    public static string? Parse(string? value)
    {
        string candidate = (value ?? string.Empty).Trim().ToLowerInvariant();
        return All.Contains(candidate, StringComparer.Ordinal) ? candidate : null;
    }
}

/// <summary>
/// The closed set of shells a <c>windows</c>-transport headless run may dispatch
/// through — a runner step's <c>shell:</c> (claude). Every
/// other transport ignores this field, so it is optional while a windows-transport
/// step must declare one.
/// </summary>
public static class RunnerShells
{
    public const string Wsl = "wsl";
    public const string Windows = "windows";

    public static readonly IReadOnlyList<string> All = [Wsl, Windows];

    /// <summary>Trimmed, lower-cased wire spelling only. Null is returned for every other value.</summary>
    public static string? Parse(string? value)
    {
        string candidate = (value ?? string.Empty).Trim().ToLowerInvariant();
        return All.Contains(candidate, StringComparer.Ordinal) ? candidate : null;
    }
}
