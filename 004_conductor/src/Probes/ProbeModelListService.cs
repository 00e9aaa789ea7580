using System.Net.Http;
using PriroTec.Conductor.Dispatch.Local;
using PriroTec.Conductor.Messages;
using PriroTec.LmStudio;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Die Modellliste des Probe-Panels, abgeleitet aus dem Modellkatalog (live oder letztbekannter
/// Stand) mit Kandidat-Status, Label, Measured- und Availability-Kennzeichnung.
/// </summary>
public sealed class ProbeModelListService
{
    private readonly IHttpClientFactory httpClientFactory;
    private readonly IProbeRegisterStore registerStore;
    private readonly ILocalModelCandidateStore candidateStore;
    private readonly ILmStudioCatalogSnapshotStore catalogSnapshot;

    public ProbeModelListService(
        IHttpClientFactory httpClientFactory,
        IProbeRegisterStore registerStore,
        ILocalModelCandidateStore candidateStore,
        ILmStudioCatalogSnapshotStore catalogSnapshot)
    {
        this.httpClientFactory = httpClientFactory;
        this.registerStore = registerStore;
        this.candidateStore = candidateStore;
        this.catalogSnapshot = catalogSnapshot;
    }

    public async Task<ProbeModelListView> ListAsync(CancellationToken cancellationToken)
    {
        var candidates = candidateStore.ListAll()
            .GroupBy(c => c.ModelKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var measured = registerStore.ListAll()
            .Select(c => c.ModelKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Verfuegbarkeit aus dem Live-Katalog, sonst der letztbekannte Stand.
        var catalog = await LmStudioAvailabilityOverlay
            .FetchCatalogAsync(httpClientFactory, cancellationToken);
        DateTimeOffset? snapshotReadAt = null;
        string listBasis;
        IEnumerable<string> catalogKeys;
        if (catalog.IsMeasured)
        {
            // Der gemessene Katalog wird als letztbekannter Stand festgehalten.
            catalogSnapshot.Record(catalog.Models.Keys);
            catalogKeys = catalog.Models.Keys;
            listBasis = "live";
        }
        else if (catalogSnapshot.Read() is { } snapshot)
        {
            // Katalog nicht lesbar: der letztbekannte Stand haelt die Liste gefuellt.
            catalogKeys = snapshot.ModelKeys;
            listBasis = "snapshot";
            snapshotReadAt = snapshot.ReadAt;
        }
        else
        {
            catalogKeys = Array.Empty<string>();
            listBasis = "none";
        }

        var rows = new List<ProbeModelRow>();
        foreach (var key in catalogKeys.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
        {
            candidates.TryGetValue(key, out var candidate);
            var availability = catalog.IsMeasured && catalog.Models.TryGetValue(key, out var info)
                ? (info.Loaded ? "available" : "present")
                : null;
            rows.Add(new ProbeModelRow(
                key,
                candidate?.Label,
                candidate?.Candidate ?? false,
                availability,
                measured.Contains(key)));
        }

        return new ProbeModelListView(rows, catalog.IsMeasured, catalog.Unreachable, listBasis, snapshotReadAt);
    }
}

public static class ProbeModelListEndpoints
{
    /// <summary>Probe-Panel liest die Modellliste; sie wird bei jedem Aufruf neu abgeleitet.</summary>
    public static async Task<IResult> GetModels(
        ProbeModelListService models,
        CancellationToken cancellationToken)
    {
        var view = await models.ListAsync(cancellationToken);
        return Results.Ok(view);
    }

    /// <summary>Setzt die Kandidat-Kennzeichnung eines Modells.</summary>
    public static IResult PutCandidate(ProbeModelCandidateBody body, ILocalModelCandidateStore store)
    {
        if (string.IsNullOrWhiteSpace(body.Model))
        {
            throw ProbeErrors.ModelRequired().ToException();
        }
        if (body.Candidate is not { } candidate)
        {
            throw ProbeRejection.Invalid(
                "probe.model.candidate.required", ConductorMessages.Text("probe.model.candidate.required"))
                .ToException();
        }
        var entry = store.Set(body.Model.Trim(), candidate, body.Label);
        return Results.Ok(new ProbeModelCandidateView(
            entry.ModelKey, entry.Candidate, entry.Label, entry.UpdatedAt));
    }
}

/// <summary>Ein Eintrag der Panel-Modellliste.</summary>
public sealed record ProbeModelRow(
    string Key,
    string? Label,
    bool Candidate,
    /// <summary>"available" wenn der Live-Katalog das Modell geladen zeigt, "present" wenn im Katalog, aber nicht geladen;
    /// null wenn der Katalog nicht gemessen werden konnte.</summary>
    string? Availability,
    /// <summary>True wenn fuer das Modell mindestens ein Eintrag im Register steht.</summary>
    bool Measured);

/// <summary>
/// Die Probe-Panel-Modellliste.
/// </summary>
public sealed record ProbeModelListView(
    IReadOnlyList<ProbeModelRow> Models,
    bool AvailabilityMeasured,
    string? AvailabilityReason,
    /// <summary>Wie die Liste zustandekam: "live" = der Modellkatalog konnte gelesen werden;
    /// "snapshot" = der Katalog war nicht lesbar, deshalb der letztbekannte Stand;
    /// "none" = weder Live-Ablesung noch letztbekannter Stand vorhanden.</summary>
    string ListBasis,
    /// <summary>Wann der letztbekannte Modellkatalog gelesen wurde;
    /// null bei ListBasis "live"/"none".</summary>
    DateTimeOffset? SnapshotReadAt);

public sealed record ProbeModelCandidateBody(
    string? Model,
    bool? Candidate,
    string? Label = null);

public sealed record ProbeModelCandidateView(
    string ModelKey,
    bool Candidate,
    string? Label,
    DateTimeOffset UpdatedAt);
