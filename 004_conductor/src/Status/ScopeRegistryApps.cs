/*
 * Reads the identity service's project list under the status probe timeout and reduces it to the
 * set of active app slugs for one project, plus that project's code area scopes. Both the project
 * slug lookup and the app slug set ignore case. A timeout, or an exception matched by the catch
 * filters, comes back as a ScopeRegistryApps with null Apps and a Failure text instead of being
 * thrown. UnmeasuredReason turns a null registry, or a project missing from it, into the text
 * shown to the user.
 */
namespace PriroTec.Conductor.Status;

using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;

/// <summary>
/// Identity registry'sindeki etkin app'lerin slug kumesi; okunamadiginda
/// Failure dolu, Apps bos.
/// </summary>
public sealed record ScopeRegistryApps(
    IReadOnlySet<string>? Apps,
    string? Failure)
{
    /// <summary>
    /// This is the success value: Failure is null, and Areas stays unset until From adds it.
    /// </summary>
    public static ScopeRegistryApps Of(IReadOnlySet<string> apps) =>
        new(apps, Failure: null);

    /// <summary>Projenin registry'deki kod alani kapsamlari; yalniz proje bulundugunda dolar.</summary>
    public CodeAreaRegistryScopes? Areas { get; init; }

    public static ScopeRegistryApps From(IdentityProjectList? registry, string project)
    {
        var apps = ScopeRegistryReader.RegistryApps(registry, project);
        // Null here covers both a null registry and a project that is not in it. Only when a set
        // comes back is the registry known to be non-null, which the ! below relies on.
        if (apps is null)
        {
            return new ScopeRegistryApps(null, "registry'de '" + project + "' projesi yok");
        }

        return Of(apps) with { Areas = CodeAreaRegistryScopes.From(registry!, project) };
    }
}

/// <summary>
/// Etkin app'leri identity istemcisiyle, prob zaman asimi icinde okur.
/// </summary>
public sealed class ScopeRegistryReader(IIdentityClient identity, StatusProbes probes)
{
    /// <summary>
    /// Registry'de projeyi (case-insensitive) bulur ve etkin app slug'larini doner; proje yoksa null.
    /// </summary>
    public static IReadOnlySet<string>? RegistryApps(IdentityProjectList? registry, string project)
    {
        // With a null registry the ?. yields null, so the method returns null just as it does for
        // an unknown project.
        var proj = registry?.Items.FirstOrDefault(p =>
            string.Equals(p.Slug, project, StringComparison.OrdinalIgnoreCase));
        return proj is null
            ? null
            : IdentityLifecycle.ActiveApps(proj)
                .Select(a => a.Slug)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Registry uyeligi olculemediginde gosterilen sebep metni.
    /// </summary>
    public static string UnmeasuredReason(IdentityProjectList? registry, string? registryFailure, string project) =>
        registry is null
            ? "identity registry okunamadi (" + registryFailure + "); registry uyeligi OLCULEMEDI"
            : "'" + project + "' identity listesinde yok (bu kimlige acik degil ya da registry'de yok); registry uyeligi OLCULEMEDI";

    public async Task<ScopeRegistryApps> ReadAsync(string project, CancellationToken ct)
    {
        // The linked source lets the probe timeout cancel this read on its own, while the caller's
        // token can still cancel it too.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(probes.Timeout);

        try
        {
            var registry = await identity.ListProjectsAsync(cts.Token);
            return ScopeRegistryApps.From(registry, project);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // This is reached only when the timeout, not the caller, caused the cancellation. A
            // cancellation from the caller fails the filter and propagates.
            return new ScopeRegistryApps(null, $"identity okumasi {probes.Timeout.TotalSeconds:0} sn'de donmedi");
        }
        catch (Exception ex) when (ex is HttpRequestException
            or ConductorException
            || ExpectedFailures.IsExpected(ex))
        {
            // The message is redacted before it is stored. Any exception this filter does not
            // match propagates.
            return new ScopeRegistryApps(null, "identity okunamadi: " + SecretRedaction.Apply(ex.Message));
        }
    }
}
