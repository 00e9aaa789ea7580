using System.Globalization;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Pending;

namespace PriroTec.Conductor.Settings;

/// <summary>
/// The machine setting store's home and key index: every key the store accepts,
/// its allowed values, its retire notice, and its env/appsettings fallback, plus the validators
/// every write passes. The <c>claude.path.*</c> keys are retired — <see cref="Retired"/>.
/// </summary>
public static class MachineSettingKeys
{
    /// <summary>The store home, resolved once through the conductor message catalog
    /// (OA-R1 class b: an externally visible path leaf is catalog data).</summary>
    public static readonly string Home = ConductorMessages.Text("settings.machine#home");

    /// <summary>The preserved-deny retire notices: RETIRED binary-path keys → the
    /// request that replaces them. <see cref="Validate"/> rejects a write carrying one of them.</summary>
    public static readonly IReadOnlyDictionary<string, string> Retired = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["claude.path.windows"] = "PUT /runner-paths/claude/windows",
        ["claude.path.wsl"] = "PUT /runner-paths/claude/wsl",
        ["claude.path.local"] = "PUT /runner-paths/claude/wsl (local runner WSL'de kosar)",
    };
    public const string RetiredCode = "machine.setting.retired";
    public const string RunnerTargetDefault = "runner.target.default";
    public const string GatewayApiBase = "gateway.api.base";
    public const string WorktreeRoot = "worktree.root";
    public const string PendingNotifyMode = "pending.notify.mode";
    public const string PendingNotifyQuiet = "pending.notify.quiet";
    public const string AgentOpsPanelBase = "agentops.panel.base";
    public const string LocalCatalogEnabled = "local.catalog.enabled";
    public const string LmStudioBaseUrl = "lmstudio.base.url";
    public const string LocalMaxOutputTokens = "local.max.output.tokens";
    public const string LocalWindowGuardTokens = "local.window.guard.tokens";
    public const string LocalNormalizerEnabled = "local.normalizer.enabled";
    public const string SandboxEnabled = "sandbox.enabled";
    public const string CommitAttribution = "commit.attribution";
    // The worktree digest uses Git's real tree for the first readiness check.
    public const string BuildAcceptTree = "build.accept.tree";
    public static string? ConfigKeyOf(string key) => EnvFallbackOf(key)?.ConfigKey;
    public static string? EnvNameOf(string key)
    {
        var config = ConfigKeyOf(key);
        return config is null ? null : ConductorConfigProblem.EnvNameOf(config);
    }
    /// <summary>True for a key that has a configuration counterpart (env or appsettings).</summary>
    public static bool HasEnvFallback(string key) => EnvFallbackOf(key) is not null;

    internal static EnvFallback? EnvFallbackOf(string key) => EnvFallbacks.GetValueOrDefault(key);
    public const string RetiredClaudePathWindows = "claude.path.windows";
    public const string RetiredClaudePathWsl = "claude.path.wsl";
    public const string RetiredClaudePathLocal = "claude.path.local";

    /// <summary>Each key's configuration counterpart: its config key (the env name derives from it)
    /// and the options read that yields its baseline value, or null when there is none.</summary>
    private static readonly IReadOnlyDictionary<string, EnvFallback> EnvFallbacks =
        new Dictionary<string, EnvFallback>(StringComparer.OrdinalIgnoreCase)
        {
            [GatewayApiBase] = new("Conductor:Gateway:ApiBase", o => o.Gateway.ApiBase),
            [WorktreeRoot] = new("Conductor:Worktree:Root", o => o.Worktree.Root),
            [LocalCatalogEnabled] = new("Conductor:Turns:LocalCatalogEnabled", o => o.Turns.LocalCatalogEnabled ? "true" : null),
            [LmStudioBaseUrl] = new("Conductor:LocalDispatch:LmStudio:BaseUrl", o => o.LocalDispatch.LmStudio.BaseUrl),
            [LocalMaxOutputTokens] = new("Conductor:ClaudeLocal:MaxOutputTokens", o => o.ClaudeLocal.MaxOutputTokens.ToString(CultureInfo.InvariantCulture)),
            [LocalWindowGuardTokens] = new("Conductor:ClaudeLocal:LoadedWindowGuardTokens", o => o.ClaudeLocal.LoadedWindowGuardTokens.ToString(CultureInfo.InvariantCulture)),
            [LocalNormalizerEnabled] = new("Conductor:ClaudeLocal:NormalizerBaseUrl", o => string.IsNullOrWhiteSpace(o.ClaudeLocal.NormalizerBaseUrl) ? null : "true"),
            // Only the explicit bool true needs a persisted seed; false matches the
            // option/config baseline and remains an env residual.
            [BuildAcceptTree] = new("Conductor:BuildService:AcceptTree", o => o.BuildService.AcceptTree ? "true" : null),
        };

    private static readonly IReadOnlyList<string> Booleans = new[] { "true", "false" };

    /// <summary>Allowed values per key. An empty list marks a free value that is validated
    /// structurally (URL, path, quiet hours, token count) rather than by this enum.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> Allowed = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase)
    {
        [RunnerTargetDefault] = new[] { "wsl", "windows" },
        [GatewayApiBase] = [],
        [WorktreeRoot] = [],
        [PendingNotifyMode] = PendingNotifySettings.Modes.ToArray(),
        [PendingNotifyQuiet] = [],
        [AgentOpsPanelBase] = [],
        // Local dispatch lane (LocalCatalogOptions doctrine).
        [LocalCatalogEnabled] = Booleans,
        [LmStudioBaseUrl] = [],
        [LocalMaxOutputTokens] = [],
        [LocalWindowGuardTokens] = [],
        [LocalNormalizerEnabled] = Booleans,
        [SandboxEnabled] = Booleans,
        [CommitAttribution] = [],
        [BuildAcceptTree] = Booleans,
    };

    /// <summary>The gateway base without trailing slashes; an address the classifier blocks is
    /// rejected with its precise code.</summary>
    private static string ValidateApiBase(string value)
    {
        var stored = (value ?? string.Empty).Trim().TrimEnd('/');
        if (GatewayResponseClassifier.Address(stored) is { } addressBlock)
            throw ConductorException.Rejected(addressBlock.Code, $"'{GatewayApiBase}' kaydedilmedi: {addressBlock.Message}", null, null);
        return stored;
    }

    private static string ValidateRoot(string value)
    {
        var root = (value ?? string.Empty).Trim();
        if (root.Length == 0 || !Path.IsPathFullyQualified(root))
            throw ConductorException.Rejected("worktree.root.not.absolute", $"'{WorktreeRoot}' icin '{value}' mutlak bir dizin yolu degil.", null, null);
        // Roots v2: the root is stored in its normalized spelling.
        return RepoRootNormalizer.Normalize(root);
    }

    private static string ValidateQuiet(string value)
    {
        if (!QuietHours.TryParse(value, out var quiet))
            throw ConductorException.Rejected("pending.notify.quiet.invalid", $"'{PendingNotifyQuiet}' icin '{value}' gecersiz. Bicim: HH:mm-HH:mm (yerel saat, orn. 22:00-08:00); iki uc esit olamaz.", null, null);
        return quiet.ToString();
    }

    private static string ValidatePanelBase(string value)
    {
        var stored = (value ?? string.Empty).Trim().TrimEnd('/');
        if (Uri.TryCreate(stored, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && uri.Query.Length == 0 && uri.Fragment.Length == 0)
            return stored;
        throw ConductorException.Rejected("agentops.panel.base.invalid", $"'{AgentOpsPanelBase}' icin '{value}' gecersiz: sorgu ve parca tasimayan mutlak http(s) adresi olmali (orn. https://panel.example).", null, null);
    }

    private static string ValidateLmStudioBase(string value)
    {
        var stored = (value ?? string.Empty).Trim().TrimEnd('/');
        if (Uri.TryCreate(stored, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && uri.Query.Length == 0 && uri.Fragment.Length == 0)
            return stored;
        throw ConductorException.Rejected(LmStudioBaseUrlInvalidCode, $"'{LmStudioBaseUrl}' icin '{value}' gecersiz: sorgu ve parca tasimayan mutlak http(s) adresi olmali (orn. http://localhost:1234).", null, ErrorParams.Of(("key", LmStudioBaseUrl), ("value", value)));
    }
    public const string LmStudioBaseUrlInvalidCode = "lmstudio.base.url.invalid";
    public const string LocalTokensInvalidCode = "local.tokens.invalid";

    /// <summary>A non-negative token count, stored in invariant digits.</summary>
    private static string ValidateTokenCount(string key, string value)
    {
        var stored = (value ?? string.Empty).Trim();
        if (long.TryParse(stored, NumberStyles.None, CultureInfo.InvariantCulture, out var tokens))
            return tokens.ToString(CultureInfo.InvariantCulture);
        throw ConductorException.Rejected(LocalTokensInvalidCode, $"'{key}' icin '{value}' gecersiz: sifir ya da pozitif tamsayi olmali.", null, ErrorParams.Of(("key", key), ("value", value)));
    }

    private static bool Is(string key, string known) => string.Equals(key, known, StringComparison.OrdinalIgnoreCase);

    public static string Validate(string key, string value)
    {
        RejectRetired(key);
        if (!Allowed.TryGetValue(key, out var allowed))
            throw ConductorException.Rejected("machine.setting.unknown", $"'{key}' bilinen bir makine ayari degil. Gecerli anahtarlar: {string.Join(", ", Allowed.Keys)}.", null, null);
        if (Is(key, GatewayApiBase)) return ValidateApiBase(value);
        if (Is(key, WorktreeRoot)) return ValidateRoot(value);
        if (Is(key, PendingNotifyQuiet)) return ValidateQuiet(value);
        if (Is(key, AgentOpsPanelBase)) return ValidatePanelBase(value);
        if (Is(key, LmStudioBaseUrl)) return ValidateLmStudioBase(value);
        if (Is(key, LocalMaxOutputTokens) || Is(key, LocalWindowGuardTokens)) return ValidateTokenCount(key, value);
        if (Is(key, CommitAttribution)) return CommitAttributionSettings.Normalize(value);
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        if (!allowed.Contains(normalized, StringComparer.Ordinal))
            throw ConductorException.Rejected("machine.setting.invalid", $"'{key}' icin '{value}' gecersiz. Gecerli degerler: {string.Join(" | ", allowed)}.", null, null);
        return normalized;
    }

    /// <summary>The retired preserved-deny path KEYS are REJECTED on write, naming the
    /// request that replaces them.</summary>
    public static void RejectRetired(string key)
    {
        if (Retired.TryGetValue(key, out var replacement))
            throw ConductorException.Rejected(RetiredCode,
                $"'{key}' emekli (AIT-1422 F5): calistirici yolu makinede (calistirici, kabuk) basina tek satirdir. Yaz: {replacement} (operator).",
                null, null);
    }
}

/// <summary>The configuration counterpart of one setting: its config key, from
/// which <see cref="ConductorConfigProblem.EnvNameOf"/> derives the env name, and the options read
/// that yields its baseline value.
/// </summary>
internal sealed record EnvFallback(string ConfigKey, Func<ConductorOptions, string?> Read);
