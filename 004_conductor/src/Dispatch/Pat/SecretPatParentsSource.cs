/*
 * Reads the PAT parents settings from the secret store document and turns them into a
 * PatParentsConfig. Load returns an empty config when the section is missing, but throws with the
 * ledger's detail if the pat-parents-secrets migration entry has status failed. ToConfig drops
 * blank values, trims the rest and makes keys case-insensitive.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings;
using PriroTec.Conductor.Settings.Secrets;

namespace PriroTec.Conductor.Dispatch.Pat;

/// <summary>PatParents из secret store (schema pat-parents-secrets).</summary>
public sealed class SecretPatParentsSource : IPatParentsSource
{
    private readonly ISecretStore store;
    private readonly IStoreMigrationLedger ledger;

    public SecretPatParentsSource(ISecretStore store, IStoreMigrationLedger ledger)
    {
        this.store = store;
        this.ledger = ledger;
    }

    /// <summary>
    /// Calls store.Load on each access, so nothing is cached between checks.
    /// </summary>
    public bool Exists => store.Load().PatParents is not null;

    public PatParentsConfig Load()
    {
        var document = store.Load();
        if (document.PatParents is null)
        {
            var state = ledger.Find("pat-parents-secrets");
            if (state is not null && state.Status == "failed")
                throw ConductorException.Instrument(
                    "secret.migration.failed",
                    ConductorMessages.Text("dispatch.pat.parents.migration.failed", ("detail", (object)state.Detail)),
                    null,
                    ErrorParams.Of(("detail", state.Detail)));

            return PatParentsConfig.Empty;
        }

        return ToConfig(document.PatParents);
    }

    public static PatParentsConfig ToConfig(SecretPatParents parents)
    {
        var projects = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (project, parentMap) in parents.Projects)
        {
            var cleaned = parentMap.Where(r => !string.IsNullOrWhiteSpace(r.Value))
                .ToDictionary(r => r.Key, r => r.Value.Trim(), StringComparer.OrdinalIgnoreCase);
            // A project whose parents are all blank is left out entirely.
            if (cleaned.Count > 0) projects[project] = cleaned;
        }

        // A null, zero or negative lease lifetime falls back to 43,200 seconds: -5 gives 43200,
        // while 600 stays 600.
        return new PatParentsConfig(projects, parents.PrepareLeaseLifetimeSeconds is > 0 ? parents.PrepareLeaseLifetimeSeconds.Value : 43_200)
        {
            Roles = parents.Roles.Where(r => !string.IsNullOrWhiteSpace(r.Value))
                .ToDictionary(r => r.Key, r => r.Value.Trim(), StringComparer.OrdinalIgnoreCase),
        };
    }
}
