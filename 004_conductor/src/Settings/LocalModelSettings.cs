/*
 * Resolves the local-model settings into one immutable `LocalModelValues` record. When a machine
 * settings store is present, each key goes through `ConductorSettings.Resolve`; otherwise it is
 * read straight from configuration, and blank values count as absent. Instance members bind the
 * injected store and options. The static `*Of` helpers fall back to configuration alone when no
 * settings instance exists. Normalizer URLs, auth token and retired base URL are taken from
 * options only, never from the machine store.
 */
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Persistence;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Settings
{
    /// <summary>
    /// Yerel-model yolunun makine düzeyi ayarları: makine ayar deposundan
    /// (yoksa yapılandırmadan) çözümlenen değerler.
    /// </summary>
    public sealed record LocalModelValues
    {
        public bool CatalogEnabled { get; init; }
        public string LmStudioBaseUrl { get; init; } = null!;
        public long MaxOutputTokens { get; init; }
        /// <summary>
        /// This default matches the fallback `Tokens` uses when the guard key has no value.
        /// </summary>
        public long WindowGuardTokens { get; init; } =
            new ClaudeLocalRunnerOptions().LoadedWindowGuardTokens;
        public bool NormalizerEnabled { get; init; }
        public string? NormalizerBaseUrl { get; init; }
        public string? NormalizerHostUrl { get; init; }
        public string? AuthToken { get; init; } =
            new ClaudeLocalRunnerOptions().AuthToken;
        /// <summary>
        /// Filled from the `ClaudeLocal.BaseUrl` option without its trailing slash, so comparing it
        /// with `LmStudioBaseUrl` is not thrown off by a final '/'.
        /// </summary>
        public string? RetiredBaseUrl { get; init; }

        /// Etkinse tur normalizer üzerinden geçer, değilse doğrudan LM Studio'ya.
        public string TurnBaseUrl => NormalizerEnabled ? NormalizerBaseUrl! : LmStudioBaseUrl;

        /// Emekli base URL, etkin LM Studio adresinden farklı mı.
        public bool RetiredBaseUrlDiverges => RetiredBaseUrl is { } r
            && !string.Equals(r, LmStudioBaseUrl, StringComparison.OrdinalIgnoreCase);
    }

    public sealed class LocalModelSettings
    {
        IMachineSettingsStore _machine; IOptions<ConductorOptions> _options;
        public LocalModelSettings(IMachineSettingsStore machine, IOptions<ConductorOptions> options)
        { _machine = machine; _options = options; }

        /// <summary>
        /// These overloads pass the injected store, so machine-level values take part in
        /// resolution.
        /// </summary>
        public LocalModelValues Read() => Read(_machine, _options.Value);
        public bool CatalogEnabled() => CatalogEnabled(_machine, _options.Value);
        public string? LmStudioBaseUrl() => LmStudioBaseUrl(_machine, _options.Value);

        /// <summary>
        /// With null settings only configuration is consulted, and a null options is replaced by a
        /// default `ConductorOptions`.
        /// </summary>
        public static LocalModelValues ReadOf(LocalModelSettings? settings, ConductorOptions options)
            => settings?.Read() ?? Read(null, options ?? new());
        public static bool CatalogEnabledOf(LocalModelSettings? settings, ConductorOptions options)
            => settings?.CatalogEnabled() ?? CatalogEnabled(null, options ?? new());

        /// <summary>
        /// Both normalizer URLs get "/local-anthropic" appended after trailing slashes are
        /// stripped; for example, "base/" becomes "base/local-anthropic". A blank source gives
        /// null.
        /// </summary>
        public static LocalModelValues Read(IMachineSettingsStore? machine, ConductorOptions options) => new()
        {
            CatalogEnabled = CatalogEnabled(machine, options),
            LmStudioBaseUrl = LmStudioBaseUrl(machine, options)!,
            MaxOutputTokens = Tokens(machine, options, "local.max.output.tokens"),
            WindowGuardTokens = Tokens(machine, options, "local.window.guard.tokens"),
            NormalizerEnabled = IsTrue(Value(machine, options, "local.normalizer.enabled")),
            NormalizerBaseUrl = Blank(options.McpBaseUrl)?.TrimEnd('/') is { } b
                ? b + "/local-anthropic" : null,
            NormalizerHostUrl = Blank(options.HostBaseUrl)?.TrimEnd('/') is { } h
                ? h + "/local-anthropic" : null,
            AuthToken = Blank(options.ClaudeLocal.AuthToken),
            RetiredBaseUrl = Blank(options.ClaudeLocal.BaseUrl)?.TrimEnd('/'),
        };

        static bool CatalogEnabled(IMachineSettingsStore? machine, ConductorOptions options)
            => IsTrue(Value(machine, options, "local.catalog.enabled"));
        static string? LmStudioBaseUrl(IMachineSettingsStore? machine, ConductorOptions options)
            => Value(machine, options, "lmstudio.base.url")?.TrimEnd('/');
        /// <summary>
        /// Without a store the configured value is trimmed and blank becomes null; with a store,
        /// `Resolve`'s value is returned as given.
        /// </summary>
        static string? Value(IMachineSettingsStore? machine, ConductorOptions options, string key)
            => machine is null ? Blank(ConductorSettings.ConfigValue(options, key))
                : ConductorSettings.Resolve(machine, options, key).Value;

        /// <summary>
        /// Only "true", in any letter case, counts as enabled; "1" or "yes" read as false.
        /// </summary>
        static bool IsTrue(string? value) => string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

        static long Tokens(IMachineSettingsStore? machine, ConductorOptions options, string key)
        {
            string? text = Value(machine, options, key);
            // A missing window guard value falls back to the runner default, and every other token
            // key falls back to 0.
            if (text is null) return key == "local.window.guard.tokens"
                ? new ClaudeLocalRunnerOptions().LoadedWindowGuardTokens : 0;
            // `NumberStyles.None` admits digits only, so "-5", " 5" or "1,000" throw
            // `local.tokens.invalid`, as does a number beyond long's range. The key and offending
            // text are carried as error parameters.
            return long.TryParse(text, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out long n)
                ? n
                : throw ConductorException.Rejected("local.tokens.invalid",
                    $"'{key}' etkin degeri '{text}' sifir ya da pozitif tamsayi degil; {MachineSettingKeys.Home} > '{key}' ile yeniden yazin.",
                    null, ErrorParams.Of(("key", key), ("value", text)));
        }

        /// <summary>
        /// Turns null, empty or whitespace-only text into null, and trims anything else.
        /// </summary>
        static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
