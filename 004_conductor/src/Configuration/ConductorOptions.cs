/*
 * Groups the service's settings into a tree of mutable classes rooted at ConductorOptions, with a
 * default on most properties so a partial or missing configuration section still yields a usable
 * object graph. No setter validates its value, so ranges for timeouts, counts and intervals are
 * whatever the configuration supplies.
 */
namespace PriroTec.Conductor.Configuration;

public sealed class ConductorOptions
{
    /// <summary>
    /// Configuration keys are this name followed by colon-separated property names, for example
    /// "Conductor:Gateway:ApiBase".
    /// </summary>
    public const string SectionName = "Conductor";

    /// <summary>
    /// Has no initializer, so null means the setting was not supplied.
    /// </summary>
    public string? DataDir { get; set; }

    /// <summary>
    /// Nested option objects start as new instances, so chained reads such as Gateway.ApiBase do
    /// not hit null when that subsection is absent.
    /// </summary>
    public GatewayOptions Gateway { get; set; } = new();

    public CallerAuthOptions Auth { get; set; } = new();

    public string AppPathsFile { get; set; } = "app-paths.json";

    public string EvidenceProject { get; set; } = "prirotec";

    public string LanesFile { get; set; } = "lanes.json";

    public string McpBaseUrl { get; set; } = "";

    /// <summary>Bu işlemin kendi adresi (port dahil); Kestrel http ucundan çözülür.</summary>
    public string HostBaseUrl { get; set; } = "";

    public WorktreeOptions Worktree { get; set; } = new();

    public ProfileSyncOptions ProfileSync { get; set; } = new();

    public RunnerOptions Runner { get; set; } = new();
    public CursorRunnerOptions Cursor { get; set; } = new();
    public ClaudeLocalRunnerOptions ClaudeLocal { get; set; } = new();
    public DiscoveryOptions Discovery { get; set; } = new();

    public string ModelConfigFile { get; set; } = "model-config.json";

    public string PatParentsFile { get; set; } = "pat-parents.json";

    public LocalDispatchOptions LocalDispatch { get; set; } = new();

    public SandboxOptions Sandbox { get; set; } = new();

    public BuildGateSettings BuildGate { get; set; } = new();

    public BuildServiceSettings BuildService { get; set; } = new();

    public TurnOptions Turns { get; set; } = new();
    public PendingOptions Pending { get; set; } = new();
    public ProbeOptions Probes { get; set; } = new();

    public SessionCostOptions SessionCosts { get; set; } = new();
}

public sealed class SessionCostOptions
{
    /// <summary>
    /// The default interval is 300 seconds, or five minutes.
    /// </summary>
    public int ScanSeconds { get; set; } = 300;
    public bool ScanWsl { get; set; } = true;
}

public sealed class ProbeOptions
{
    /// <summary>
    /// Spells out the full key by hand from SectionName, the Probes property and ImportRoots, so
    /// renaming any of them without updating this string breaks lookups that use it.
    /// </summary>
    public const string ImportRootsKey = "Conductor:Probes:ImportRoots";

    public int CliHealthInitTimeoutSeconds { get; set; } = 60;
    /// <summary>
    /// Defaults to an empty array so callers can enumerate it without a null check.
    /// </summary>
    public string[] ImportRoots { get; set; } = [];
}

public sealed class PendingOptions
{
    public int PollSeconds { get; set; } = 120;
}

public sealed class DiscoveryOptions
{
    public string? AnthropicApiKey { get; set; }

    /// <summary>Anthropic Models API kok adresi (GET v1/models); bos ise https://api.anthropic.com/.</summary>
    public string? AnthropicBaseUrl { get; set; }
}

public sealed class WorktreeOptions
{
    public string Root { get; set; } = "";
    public string ScopesFile { get; set; } = "worktree-scopes.json";
}

public sealed class ProfileSyncOptions
{
    public string Command { get; set; } = "profile-sync";
    public string PackageId { get; set; } = "PriroTec.ProfileSyncTool";
    public string PackageSource { get; set; } = "https://packages.example/v3/index.json";
    public int UpdateTimeoutSeconds { get; set; } = 300;
}

public sealed class GatewayOptions
{
    public string? Pat { get; set; }

    public string ApiBase { get; set; } = "";
}

public sealed class CallerAuthOptions
{
    public bool Enforce { get; set; } = true;

    public int PatCacheSeconds { get; set; } = 30;
}

public sealed class BuildGateSettings
{
    public bool Enabled { get; set; } = true;
}

public sealed class BuildServiceSettings
{
    /// <summary>
    /// Has no initializer, so this stays false unless configured.
    /// </summary>
    public bool AcceptTree { get; set; }

    public int MaxConcurrent { get; set; } = 2;
    /// <summary>
    /// Measured in minutes, unlike the second-based timeouts elsewhere in this tree; the default is
    /// half an hour.
    /// </summary>
    public int TimeoutMinutes { get; set; } = 30;
    public string VerifyRoot { get; set; } = "";
    public string NpmCommand { get; set; } = "";
    public int FileLineThreshold { get; set; } = 500;
}
