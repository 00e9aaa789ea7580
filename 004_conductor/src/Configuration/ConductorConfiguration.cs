/*
 * Binds the Conductor section into options, fills the two base URLs from the Kestrel HTTP
 * endpoint, and throws one exception listing every problem found. ConductorOptionsValidator.Check
 * holds the single rule set: Load calls it directly at startup, and the IValidateOptions
 * implementation calls it for the options framework. Each problem carries a code, its
 * configuration key and an environment-variable name derived from that key.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Configuration;

public static class ConductorConfiguration
{
    public static ConductorOptions Load(IConfiguration configuration)
    {
        // A missing section yields default options rather than null, so the checks below still run
        // and report each required file setting as blank.
        var options = configuration.GetSection(ConductorOptions.SectionName).Get<ConductorOptions>()
            ?? new ConductorOptions();

        var hostUrl = Dispatch.LaneRoute.ClientBaseUrl(configuration["Kestrel:Endpoints:Http:Url"]) ?? "";
        // The MCP base falls back to the host URL only when blank, and this happens before
        // validation, so the checks see the filled-in values.
        if (string.IsNullOrWhiteSpace(options.McpBaseUrl))
            options.McpBaseUrl = hostUrl;
        // Bu işlemin kendi tabanı verilen Kestrel http ucundan çözülür.
        options.HostBaseUrl = hostUrl;

        var problems = ConductorOptionsValidator.Check(options);
        if (problems.Count > 0) throw new ConductorConfigurationException(problems);
        return options;
    }
}

/// <summary>
/// Seçenekler burada denetlenir; açılış hatası bulunan tüm kusurları verir.
/// Gateway URL'si yalnız doluysa denetlenir.
/// </summary>
public sealed class ConductorOptionsValidator : IValidateOptions<ConductorOptions>
{
    public ValidateOptionsResult Validate(string? name, ConductorOptions options)
    {
        var problems = Check(options);
        return problems.Count == 0
            ? ValidateOptionsResult.Success
            : ValidateOptionsResult.Fail(problems.Select(p => p.ToString()));
    }

    public static IReadOnlyList<ConductorConfigProblem> Check(ConductorOptions options)
    {
        var problems = new List<ConductorConfigProblem>();

        var gatewayBase = options.Gateway.ApiBase;
        if (!string.IsNullOrWhiteSpace(gatewayBase)
            && (!Uri.TryCreate(gatewayBase, UriKind.Absolute, out var gatewayUri)
                || gatewayUri.Scheme is not ("http" or "https")))
        {
            problems.Add(new ConductorConfigProblem(
                "config.gateway.api.base.invalid", "Conductor:Gateway:ApiBase",
                "Conductor:Gateway:ApiBase mutlak http(s) adresi degil ('" + gatewayBase + "')."));
        }

        Required(problems, options.Worktree.ScopesFile, "config.worktree.scopes.file.required", "Conductor:Worktree:ScopesFile");
        Required(problems, options.AppPathsFile, "config.app.paths.file.required", "Conductor:AppPathsFile");
        Required(problems, options.LanesFile, "config.lanes.file.required", "Conductor:LanesFile");
        Required(problems, options.PatParentsFile, "config.pat.parents.file.required", "Conductor:PatParentsFile");
        Required(problems, options.ModelConfigFile, "config.model.config.file.required", "Conductor:ModelConfigFile");
        ImportRoots(problems, options.Probes.ImportRoots);

        return problems;
    }

    /// <summary>
    /// A null array gives zero iterations and no problem; each entry yields at most one problem,
    /// because the existence check is reached only for a fully qualified path.
    /// </summary>
    private static void ImportRoots(List<ConductorConfigProblem> problems, string[]? roots)
    {
        for (var index = 0; index < (roots?.Length ?? 0); index++)
        {
            var key = $"{ProbeOptions.ImportRootsKey}:{index}";
            var env = ConductorConfigProblem.EnvNameOf(key);
            var value = roots![index];
            // IsPathFullyQualified rejects relative and drive-relative forms such as 'data' or
            // 'C:data', so the directory lookup never depends on the working directory.
            if (string.IsNullOrWhiteSpace(value)
                || !global::System.IO.Path.IsPathFullyQualified(value))
            {
                problems.Add(new ConductorConfigProblem(
                    "config.probes.import.roots.invalid", key,
                    $"{key} mutlak dizin yolu degil ('{value}', env {env})."));
            }
            else if (!Directory.Exists(value))
            {
                problems.Add(new ConductorConfigProblem(
                    "config.probes.import.roots.not.found", key,
                    $"{key} dizini yok ('{value}', env {env})."));
            }
        }
    }

    private static void Required(List<ConductorConfigProblem> problems, string? value, string code, string key)
    {
        if (!string.IsNullOrWhiteSpace(value)) return;
        problems.Add(new ConductorConfigProblem(
            code, key,
            key + " bos (env " + ConductorConfigProblem.EnvNameOf(key) + ")."));
    }
}

/// <summary>Tek reddedilen yapılandırma kusuru.</summary>
public sealed record ConductorConfigProblem(string Code, string Key, string Detail)
{
    public string EnvName => EnvNameOf(Key);

    /// <summary>
    /// Maps a configuration key to its environment-variable form: 'Conductor:Gateway:ApiBase'
    /// becomes 'Conductor__Gateway__ApiBase'.
    /// </summary>
    public static string EnvNameOf(string key) => key.Replace(":", "__", StringComparison.Ordinal);

    public override string ToString() => Code + ": " + Detail;
}

/// <summary>
/// Derives from OptionsValidationException so handlers for that type also catch it, with one 'code:
/// detail' message per problem, while Problems keeps the structured records.
/// </summary>
public sealed class ConductorConfigurationException(IReadOnlyList<ConductorConfigProblem> problems)
    : OptionsValidationException(nameof(ConductorOptions), typeof(ConductorOptions),
        problems.Select(p => p.ToString()))
{
    public IReadOnlyList<ConductorConfigProblem> Problems { get; } = problems;
}
