using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch;

/// <summary>Proje acma manifesti: clone sayisi ve okunamayan clone'lar (clone `priroTec/app.json`).</summary>
public sealed record ProjectManifests(
    int CloneCount,
    IReadOnlyList<string> Unreadable)
{
    /// <summary>Clone basina okunan alan haritasi. Bos = alan haritasi yok.</summary>
    public IReadOnlyList<CloneAreaMap> AreaMaps { get; init; } = Array.Empty<CloneAreaMap>();

    /// <summary>Alan haritasi bozuk/okunamaz olan clone etiketleri.</summary>
    public IReadOnlyList<string> AreasUnreadable { get; init; } = Array.Empty<string>();

    /// <summary>Okunmayan clone'lar ayri kodlanmis tutulur (mesaj KALIR).
    /// Kodlar <see cref="CloneReadCodes"/>.</summary>
    public IReadOnlyList<CodedPart> UnreadableParts { get; init; } = Array.Empty<CodedPart>();

    /// <summary>Alan haritasi okunamayan clone'lar ayri kodlanir
    /// (<c>app.checkout.areas.invalid</c>).</summary>
    public IReadOnlyList<CodedPart> AreasUnreadableParts { get; init; } = Array.Empty<CodedPart>();
}

/// <summary>Clone manifesti/alan-haritasi okuma sonuclarinin KOD SABITLERI.</summary>
public static class CloneReadCodes
{
    /// <summary>Clone'lar ertelendi (gecici).</summary>
    public const string ClonesDeferred = "app.checkout.clones.deferred";

    /// <summary>Clone manifesti okunamadi/bozuk.</summary>
    public const string ManifestInvalid = "app.checkout.manifest.invalid";

    /// <summary>Clone alan haritasi okunamadi/bozuk.</summary>
    public const string AreasInvalid = "app.checkout.areas.invalid";

    /// <summary>Okunamaz slot etiketi.</summary>
    public const string UnmeasuredSlot = "unmeasured";

    /// <summary>Bilinen clone okuma kodlari.</summary>
    public static readonly IReadOnlyList<string> All =
        [ClonesDeferred, ManifestInvalid, AreasInvalid];
}

/// <summary>Clone basina okunmus degisiklik kapisi alan haritasi.</summary>
public sealed record CloneAreaMap(WorktreeAreaMap Areas)
{
    /// <summary>Dosyadan okunan alan haritasi.</summary>
    public static CloneAreaMap Of(WorktreeScopesFile file) => new(file.LoadAreas());

    /// <summary>Uygulama adini tasiyor mu?</summary>
    public bool Names(string app) => Areas.Names(app);
}

/// <summary>Uygulama yolu cozumunun SINIFLANDIRILMIS sonucu: Resolved iken Error null;
/// Failed'de Path null ve Error dolu.</summary>
public sealed record AppCheckoutResolution(string State, string? Path, ConductorError? Error)
{
    /// <summary>Path dolu, Error null.</summary>
    public static AppCheckoutResolution Resolved(string path) => new("resolved", path, null);

    /// <summary>Error dolu, Path null.</summary>
    public static AppCheckoutResolution Failed(
        string state, string code, string message,
        IReadOnlyDictionary<string, object>? extensions = null) =>
        new(state, null, ConductorError.Rejected(code, message) with { Extensions = extensions });

    /// <summary>Cozulemeyen yol icin yapisal hata parametreleri.</summary>
    public static IReadOnlyDictionary<string, object> UnresolvedParams(
        string state, string? project = null, string? app = null, string? file = null,
        IReadOnlyList<string>? clones = null, string? key = null, string? path = null) =>
        ErrorParams.Of(("state", state), ("project", project), ("app", app), ("file", file),
            ("clones", clones), ("key", key), ("path", path));

    /// <summary>Belirsiz cozum icin eslesen clone kumesiyle hata parametreleri (<c>count</c> = clones.Count).</summary>
    public static IReadOnlyDictionary<string, object> AmbiguousParams(
        string project, string app, IReadOnlyList<string> clones) =>
        ErrorParams.Of(("project", project), ("app", app), ("count", clones.Count), ("clones", clones));
}

/// <summary>Calisma uygulama yolu cozumu: proje + app + modul -> manifest anahtari -> clone yolu
/// (<see cref="AppCheckoutResolver"/>; fail-closed).</summary>
public sealed class AppPathResolver
{
    private readonly Func<string, string, string?, CancellationToken,
        Task<AppCheckoutResolution>> classify;
    private readonly Func<string, CancellationToken, Task<ProjectManifests>> manifests;

    /// <summary>Uretim baglayici: siniflandirma ve manifest okuma <see cref="AppCheckoutResolver"/>'a devredilir.</summary>
    public AppPathResolver(AppCheckoutResolver checkouts)
    {
        classify = checkouts.ClassifyAsync;
        manifests = checkouts.ReadProjectManifestsAsync;
    }

    /// <summary>Sabit harita baglayicisi: <paramref name="appPaths"/> anahtar -> yol.</summary>
    public AppPathResolver(
        IReadOnlyDictionary<string, string> appPaths, Func<string, bool>? directoryExists = null,
        ProjectManifests? projectManifests = null)
    {
        var exists = directoryExists ?? Directory.Exists;
        var fixedManifests = projectManifests ?? new ProjectManifests(0, Array.Empty<string>());
        manifests = (_, _) => Task.FromResult(fixedManifests);
        classify = (project, app, module, _) =>
        {
            var key = BuildKey(project, app, module);
            if (!appPaths.TryGetValue(key, out var path) || string.IsNullOrWhiteSpace(path))
                return Task.FromResult(AppCheckoutResolution.Failed(
                    "missing", "app.checkout.unresolved",
                    ConductorMessages.Text("worktree.app.checkout.fixed#missing", ("key", key)),
                    AppCheckoutResolution.UnresolvedParams("missing", key: key)));
            if (!exists(Path.GetFullPath(path)))
                return Task.FromResult(AppCheckoutResolution.Failed(
                    "missing", "app.checkout.unresolved",
                    ConductorMessages.Text("worktree.app.checkout.fixed#dir.missing", ("key", key), ("path", path)),
                    AppCheckoutResolution.UnresolvedParams("missing", key: key, path: path)));
            return Task.FromResult(AppCheckoutResolution.Resolved(path));
        };
    }

    /// <summary>proje/app/modul'den manifest anahtari (app yoksa proje anahtari).</summary>
    public static string BuildKey(string project, string app, string? module) =>
        string.IsNullOrWhiteSpace(app) ? project
        : string.IsNullOrWhiteSpace(module) ? project + "-" + app : project + "-" + app + "-" + module;

    /// <summary>Cozulen calisma uygulama yolu; cozulemezse hata firlatilir (fail-closed).</summary>
    public async Task<string> ResolveAsync(
        string project, string app, string module, CancellationToken ct = default)
    {
        var resolution = await classify(project, app, module, ct);
        return resolution.Path ?? throw resolution.Error!.ToException();
    }

    /// <summary>Yol cozumunun SINIFLANDIRILMIS sonucu.</summary>
    public Task<AppCheckoutResolution> ClassifyAsync(
        string project, string app, string module, CancellationToken ct = default) =>
        classify(project, app, module, ct);

    /// <summary>Proje acma manifesti.</summary>
    public Task<ProjectManifests> ReadProjectManifestsAsync(
        string project, CancellationToken ct = default) =>
        manifests(project, ct);
}
