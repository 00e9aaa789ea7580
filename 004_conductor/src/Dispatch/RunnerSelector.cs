/*
 * Indexes the registered runners by name without regard to case. From that index it builds
 * rejection errors that list the valid names, and a sorted capability list whose Enabled flag for
 * local-tier runners follows a caller-supplied switch.
 */
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// <c>runner:</c> degerini uygun adaptore esler. Bilinmeyen/eksik degerde
/// <c>runner.unknown</c> / <c>runner.required</c> — sessiz en-iyi-cabayla-devam yok.
/// </summary>
public sealed class RunnerSelector
{
    private readonly IReadOnlyDictionary<string, IAgentRunner> byName;

    public RunnerSelector(IEnumerable<IAgentRunner> runners)
    {
        // Names differing only in case collide here, so ToDictionary throws ArgumentException
        // instead of one runner replacing another.
        byName = runners.ToDictionary(r => r.Name, StringComparer.OrdinalIgnoreCase);
    }

    public static ConductorException Unknown(string runner, IEnumerable<string> valid)
    {
        // Sorting keeps the listed names stable across registration order; one list feeds both the
        // message and validRunners.
        var vals = valid.Order(StringComparer.OrdinalIgnoreCase).ToList();
        return new ConductorException("runner.unknown", ConductorErrorKind.Rejected,
            $"bilinmeyen runner: '{runner}' (gecerli: {string.Join(", ", vals)}).")
        {
            Extensions = new Dictionary<string, object?> { ["validRunners"] = vals },
        };
    }

    public static ConductorException Required(IEnumerable<string> valid)
    {
        // Same sorting and payload as Unknown, but without an offending value.
        var vals = valid.Order(StringComparer.OrdinalIgnoreCase).ToList();
        return new ConductorException("runner.required", ConductorErrorKind.Rejected,
            $"runner zorunlu (gecerli: {string.Join(", ", vals)}).")
        {
            Extensions = new Dictionary<string, object?> { ["validRunners"] = vals },
        };
    }

    /// <summary>
    /// Kayitli runner'larin yetenek envanteri. <c>local</c> katmanindaki runner'lar yalnizca
    /// <paramref name="localCatalogEnabled"/> acikken secilebilir sayilir.
    /// </summary>
    /// <remarks>
    /// Siralama once <see cref="RunnerDescriptor.Tier"/>'a, sonra ada gore yapilir.
    /// </remarks>
    public IReadOnlyList<RunnerDescriptor> Describe(bool localCatalogEnabled) =>
        byName.Values.Select(r =>
        {
            // Tier "Local" also counts as local. For it, Enabled follows localCatalogEnabled and
            // EnabledKey names that setting; other tiers are always enabled with no key.
            var local = string.Equals(r.Tier, "local", StringComparison.OrdinalIgnoreCase);
            return new RunnerDescriptor(r.Name, r.Label, r.Tier, r.ModelSource,
                r.RequiresWorktree, r.RequiresProfileSync,
                Enabled: !local || localCatalogEnabled,
                EnabledKey: local ? "local.catalog.enabled" : null);
        }).OrderBy(d => d.Tier, StringComparer.OrdinalIgnoreCase).ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
}
