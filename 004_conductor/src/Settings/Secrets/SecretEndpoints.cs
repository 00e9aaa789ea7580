/*
 * Handles the HTTP requests that show and change the secret store. Reads return masked status
 * only, meaning whether each key is set and where it comes from, never the value itself. Writes
 * first validate and trim their input, then pass a SecretDocument transform to store.Update.
 * Delete handlers check the loaded document first and throw NotFound when nothing is stored, so
 * clearing an absent entry is an error rather than a silent no-op.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Hosting;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Settings.Secrets;

/// <summary>
/// Secret yazma endpointlerinin is mantigi (ayni ConductorSetup yuzeyi). Okuma maskelenmis
/// kurulus durumunu dondurur; yazma YALNIZCA store'a gider.
/// </summary>
public static class SecretEndpoints
{
    public static IResult GetStatus(ISecretStore store, ConductorSecrets secrets, ConductorSetup setup, IStoreMigrationLedger ledger)
    {
        var read = store.Read();
        // When the store cannot be read, secret resolution is skipped entirely: every key is
        // reported as unset with a null source, and parents is null.
        var readable = read.State != SecretStoreState.Unreadable;
        // One projection is shared by the API keys and the gateway PAT so every entry has the same
        // shape.
        Func<SecretKey, object> entry = k =>
        {
            var source = readable ? secrets.Resolve(k).Source : SecretSource.None;
            return new { key = k.Key, label = k.Label, isSet = source != SecretSource.None, source = SourceName(source) };
        };
        // Select is deferred, so the entries are resolved only when the response is enumerated.
        var entries = SecretKeys.ApiKeys.Select(entry);
        return Results.Ok(new
        {
            store = new
            {
                state = StateName(read.State),
                reason = read.Reason,
                reasonCode = read.ReasonCode,
            },
            entries,
            gatewayPat = entry(SecretKeys.GatewayPat),
            parents = readable ? setup.View() : null,
            migration = new[] { "pat-parents-secrets", "env-secrets" }
                .Select(ledger.Find).OfType<StoreMigrationState>().Select(StoreMigrationView.Of),
        });
    }

    public static IResult PutSecret(string key, SecretValueBody body, ISecretStore store)
    {
        // The document is written under the canonical key from SecretKeys, not the raw route text.
        var secret = SecretKeys.Require(key);
        var value = Value(body);
        store.Update(d => d.WithValue(secret.Key, value));
        // The response confirms the write without echoing the secret.
        return Results.Ok(new { key = secret.Key, value = true });
    }

    public static IResult DeleteSecret(string key, ISecretStore store)
    {
        var secret = SecretKeys.Require(key);
        // Find treats a blank stored value as unset, so deleting one also yields NotFound.
        if (store.Load().Find(secret.Key) is null)
        {
            throw ConductorException.NotFound("secret.not.set", $"'{secret.Key}' store'da yazili degil.");
        }
        store.Update(d => d.WithValue(secret.Key, null));
        return Results.Ok(new { cleared = true, key = secret.Key });
    }

    public static IResult PutRoleParent(string role, SecretValueBody body, ISecretStore store)
    {
        var r = Required(role, "pat.parent.role.required", "rol");
        var pat = Value(body);
        store.Update(d => d.WithRoleParent(r, pat));
        return Results.Ok(new { role = r, value = true });
    }

    public static IResult DeleteRoleParent(string role, ISecretStore store)
    {
        var r = Required(role, "pat.parent.role.required", "rol");
        var parents = store.Load().PatParents;
        // A missing parents section and a missing role are treated the same way.
        if (parents is null || !parents.Roles.ContainsKey(r))
        {
            throw ConductorException.NotFound("secret.not.set", $"'{r}' rolu icin parent yazili degil.");
        }
        store.Update(d => d.WithRoleParent(r, null));
        return Results.Ok(new { cleared = true, role = r });
    }

    public static IResult DeleteParent(string project, string role, ISecretStore store)
    {
        var p = Required(project, "pat.parent.project.required", "proje");
        var r = Required(role, "pat.parent.role.required", "rol");
        var parents = store.Load().PatParents;
        // Short-circuiting guarantees roles is assigned before ContainsKey runs.
        if (parents is null || !parents.Projects.TryGetValue(p, out var roles) || !roles.ContainsKey(r))
        {
            throw ConductorException.NotFound("secret.not.set", $"'{p}' projesinin '{r}' rolu icin parent yazili degil.");
        }
        store.Update(d => d.WithParent(p, r, null));
        return Results.Ok(new { cleared = true, project = p, role = r });
    }

    public static IResult PutPrepareLease(PrepareLeaseBody body, ISecretStore store)
    {
        // Null, zero and negative values are rejected; for example 0 is refused while 3600 is
        // stored. DELETE is the only way to clear the lease.
        if (body.Seconds is not { } seconds || seconds <= 0)
        {
            throw ConductorException.Rejected("pat.parent.lease.invalid", "Lease suresi pozitif tam sayi (saniye) olmali; varsayilana donmek icin DELETE kullanin.");
        }
        store.Update(d => d.WithPrepareLease(seconds));
        return Results.Ok(new { prepareLeaseSeconds = seconds, source = "store" });
    }

    public static IResult DeletePrepareLease(ISecretStore store)
    {
        // The throw triggers both when there are no parent settings and when no lease has been
        // stored.
        var seconds = store.Load().PatParents?.PrepareLeaseLifetimeSeconds
            ?? throw ConductorException.NotFound("secret.not.set", "Lease suresi yazili degil; varsayilan gecerli.");
        store.Update(d => d.WithPrepareLease(null));
        // The reported default is a fixed literal in this response, not read back from settings.
        return Results.Ok(new { cleared = true, prepareLeaseSeconds = 43200, source = "default" });
    }

    /// <summary>
    /// Blank input is rejected rather than stored, because an empty PUT must not act as a delete.
    /// Valid values are stored trimmed.
    /// </summary>
    private static string Value(SecretValueBody body)
        => string.IsNullOrWhiteSpace(body.Value)
            ? throw ConductorException.Rejected("secret.value.required", "Deger bos; silmek icin DELETE kullanin.")
            : body.Value.Trim();

    /// <summary>
    /// Trimming here makes " dev " and "dev" address the same role or project.
    /// </summary>
    private static string Required(string value, string code, string what)
        => string.IsNullOrWhiteSpace(value)
            ? throw ConductorException.Rejected(code, $"{what} zorunlu.")
            : value.Trim();

    /// <summary>
    /// Any state other than Missing or Readable, including Unreadable, is reported as "unreadable".
    /// </summary>
    private static string StateName(SecretStoreState state) => state switch
    {
        SecretStoreState.Missing => "empty",
        SecretStoreState.Readable => "readable",
        _ => "unreadable",
    };

    /// <summary>
    /// SecretSource.None maps to null, which pairs with isSet being false.
    /// </summary>
    private static string? SourceName(SecretSource source) => source switch
    {
        SecretSource.Store => "store",
        SecretSource.Config => "config",
        _ => null,
    };
}
