using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Protocol;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Dispatch.Local;

/// <summary>
/// Runs a phase on a local model (LM Studio / llama.cpp / Ollama) through the
/// Claude Code CLI.
///
/// Claude Code stays the agent and runs on the local model: the CLI is routed to
/// the loaded server with ANTHROPIC_BASE_URL.
/// </summary>
public sealed class ClaudeLocalRunner : IAgentRunner
{
    public const string RunnerName = "claude-local";

    public string Name => RunnerName;

    public string Label => "Claude Code (local)";

    public string Tier => "local";

    public string ModelSource => "local";

    public bool RequiresWorktree => true;

    public bool RequiresProfileSync => false;

    /// <summary>
    /// Claude Code's own environment contract for a turn routed at a local server: how much
    /// context and output it may assume, measured against the window loaded on that server.
    /// </summary>
    public static IReadOnlyDictionary<string, string> BuildTurnEnv(LocalModelValues local, long? loadedContextTokens, LocalTurnBudget? budget = null)
    {
        budget ??= LocalTurnBudget.Machine(local, "flag-off");
        long effective = loadedContextTokens is { } loaded
            ? budget.DeclaredFor(loaded)
            : 0L;
        Dictionary<string, string> env = new(StringComparer.Ordinal);
        if (local.TurnBaseUrl is { Length: > 0 } baseUrl)
        {
            env["ANTHROPIC_BASE_URL"] = baseUrl;
        }

        if (local.AuthToken is { Length: > 0 } token)
        {
            env["ANTHROPIC_AUTH_TOKEN"] = token;
        }

        if (effective > 0)
        {
            env["CLAUDE_CODE_MAX_CONTEXT_TOKENS"] = effective.ToString();
        }

        // The completion the client may assume.
        if (budget.MaxOutputTokens > 0)
        {
            env["CLAUDE_CODE_MAX_OUTPUT_TOKENS"] = budget.MaxOutputTokens.ToString();
        }

        return env;
    }

    /// <summary>
    /// The declared window for a load of <paramref name="loadedContextTokens"/>: the
    /// loaded size less the safety margin the local unit reserves (see
    /// <see cref="LocalModelValues.WindowGuardTokens"/>).
    /// </summary>
    public static long DeclaredFromLoaded(LocalModelValues opt, long loadedContextTokens) =>
        loadedContextTokens - opt.WindowGuardTokens;

    /// <summary>
    /// Why a load cannot be declared at all: the guard and the declared completion leave
    /// no room for the prompt.
    /// </summary>
    public static string? WindowUnusable(LocalModelValues opt, long loadedContextTokens) =>
        WindowUnusable(LocalTurnBudget.Machine(opt, "flag-off"), loadedContextTokens);

    public static string? WindowUnusable(LocalTurnBudget budget, long loadedContextTokens)
    {
        long declared = budget.DeclaredFor(loadedContextTokens);
        if (budget.IsMeasured && declared >= loadedContextTokens)
        {
            return ConductorMessages.Text("dispatch.local.window.unusable#measured", [
                ("loaded", loadedContextTokens),
                ("declared", declared),
                ("capability", budget.Capability),
                ("evidence", budget.EvidenceRef)]);
        }

        return declared <= Math.Max(0, budget.MaxOutputTokens)
            ? ConductorMessages.Text("dispatch.local.window.unusable", [
                ("loaded", loadedContextTokens),
                ("guard", budget.IsMeasured ? loadedContextTokens - declared : budget.WindowGuardTokens),
                ("declared", declared),
                ("reserve", budget.MaxOutputTokens)])
            : null;
    }
}
