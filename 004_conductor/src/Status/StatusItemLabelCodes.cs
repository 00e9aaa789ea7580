/*
 * Defines the fixed coded-text keys for settings-menu status labels as string constants and
 * collects them in one read-only list. Each status subject has two keys: a title key under
 * system.status.title and a measures key under system.status.measures, both ending in the same
 * subject suffix. The All list holds every title key first and then every measures key, each group
 * in declaration order. All is written out by hand, so a new constant is not seen by anything that
 * walks the list until it is also added there.
 */
using System.Collections.Generic;

namespace PriroTec.Conductor.Status;

/// <summary>
/// Coded-text identifiers of every fixed label string settings-menu status stores (§2.7) — each is
/// translated in every shipped locale at launcher build (§2.8.3). Variable runtime prose (health
/// detail tails, third-party errors and healing texts) travels under the neutral
/// <c>system.status.detail</c> code instead.
/// </summary>
public static class StatusItemLabelCodes
{
    /// <summary>
    /// There are seventeen title keys, one per subject. Git, dotnet and claude carry a .windows and
    /// a .wsl variant, npm has only a .windows one. Because these are const, their values are
    /// compiled into calling code, so renaming a value means rebuilding callers and re-keying every
    /// locale entry.
    /// </summary>
    public const string TitleGateway = "system.status.title.gateway";
    public const string TitleGitWindows = "system.status.title.git.windows";
    public const string TitleDotnetWindows = "system.status.title.dotnet.windows";
    public const string TitleNpmWindows = "system.status.title.npm.windows";
    public const string TitleClaudeWindows = "system.status.title.claude.windows";
    public const string TitleWsl = "system.status.title.wsl";
    public const string TitleClaudeWsl = "system.status.title.claude.wsl";
    public const string TitleDotnetWsl = "system.status.title.dotnet.wsl";
    public const string TitleGitWsl = "system.status.title.git.wsl";
    public const string TitleLmStudio = "system.status.title.lm.studio";
    public const string TitleProfileSync = "system.status.title.profile.sync";
    public const string TitleConductorVersion = "system.status.title.conductor.version";
    /// <summary>
    /// This key extends the TitleProfileSync string, so lookups must match whole keys. A prefix
    /// search for the profile sync title would return both.
    /// </summary>
    public const string TitleProfileSyncSupported = "system.status.title.profile.sync.supported";
    public const string TitleDocker = "system.status.title.docker";
    public const string TitleHarbor = "system.status.title.harbor";
    public const string TitleAgentRuntimeLeak = "system.status.title.agent.runtime.leak";
    public const string TitleAgentRuntimeKit = "system.status.title.agent.runtime.kit";
    /// <summary>
    /// The measures keys repeat the title subjects in the same order, so in All each entry at index
    /// i pairs with the one at i + 17. For example, All[0] is TitleGateway and All[17] is
    /// MeasuresGateway.
    /// </summary>
    public const string MeasuresGateway = "system.status.measures.gateway";
    public const string MeasuresGitWindows = "system.status.measures.git.windows";
    public const string MeasuresDotnetWindows = "system.status.measures.dotnet.windows";
    public const string MeasuresNpmWindows = "system.status.measures.npm.windows";
    public const string MeasuresClaudeWindows = "system.status.measures.claude.windows";
    public const string MeasuresWsl = "system.status.measures.wsl";
    public const string MeasuresClaudeWsl = "system.status.measures.claude.wsl";
    public const string MeasuresDotnetWsl = "system.status.measures.dotnet.wsl";
    public const string MeasuresGitWsl = "system.status.measures.git.wsl";
    public const string MeasuresLmStudio = "system.status.measures.lm.studio";
    public const string MeasuresProfileSync = "system.status.measures.profile.sync";
    public const string MeasuresConductorVersion = "system.status.measures.conductor.version";
    public const string MeasuresProfileSyncSupported = "system.status.measures.profile.sync.supported";
    public const string MeasuresDocker = "system.status.measures.docker";
    public const string MeasuresHarbor = "system.status.measures.harbor";
    public const string MeasuresAgentRuntimeLeak = "system.status.measures.agent.runtime.leak";
    /// <summary>
    /// This is the last measures key and the final entry of All, which holds 34 codes in total.
    /// </summary>
    public const string MeasuresAgentRuntimeKit = "system.status.measures.agent.runtime.kit";

    /// <summary>
    /// Every fixed label code: build-time locale sync (§2.6.3, §2.7.5) and the
    /// label↔code presence contract (§2.7.4) both iterate this list.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        TitleGateway, TitleGitWindows, TitleDotnetWindows, TitleNpmWindows, TitleClaudeWindows,
        TitleWsl, TitleClaudeWsl, TitleDotnetWsl, TitleGitWsl, TitleLmStudio,
        TitleProfileSync, TitleConductorVersion, TitleProfileSyncSupported, TitleDocker, TitleHarbor,
        TitleAgentRuntimeLeak, TitleAgentRuntimeKit,
        MeasuresGateway, MeasuresGitWindows, MeasuresDotnetWindows, MeasuresNpmWindows, MeasuresClaudeWindows,
        MeasuresWsl, MeasuresClaudeWsl, MeasuresDotnetWsl, MeasuresGitWsl, MeasuresLmStudio,
        MeasuresProfileSync, MeasuresConductorVersion, MeasuresProfileSyncSupported, MeasuresDocker, MeasuresHarbor,
        MeasuresAgentRuntimeLeak, MeasuresAgentRuntimeKit,
    ];
}
