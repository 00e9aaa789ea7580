using System;
using System.IO;
using PriroTec.LmStudio;

namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>Resolved config paired with how it was chosen (catalog pin vs automatic resolver).</summary>
public sealed record ScreenConfigResolution(
    LoadConfigSnapshot Snapshot,
    ScreenConfigOrigin Origin,
    string? PinReason)
{
    public string OriginText => Origin switch
    {
        ScreenConfigOrigin.CatalogPin => "katalog pini",
        ScreenConfigOrigin.CatalogUnreadable => "katalog okunamadi",
        _ => "otomatik cozum",
    };
}

/// <summary>
/// Resolution: pin catalog entry when the catalog holds one for the model (relative to the cache
/// root), otherwise <see cref="LoadConfigProbe.Locate"/>.
/// </summary>
public static class ScreenConfigResolver
{
    /// <summary>
    /// Catalog wins when both apply; missing pin → auto resolver.
    /// </summary>
    /// <remarks>
    /// Katalog VAR ama okunamadiysa: SESSIZCE otomatige dusmek, kosum kaydına "hangi dosya okundu"
    /// ayrimini silerdi -- katalog kayitsiz bir kosumdan ayirt edilemezdi (K-11). Okunamayan pin,
    /// varmis gibi uygulanmaz; ama "katalog okunamadi" diye adlandirilir.
    /// </remarks>
    public static ScreenConfigResolution Resolve(
        string modelKey,
        ScreenConfigPinCatalog? catalog = null,
        string? root = null,
        string? modelsRoot = null)
    {
        if (catalog?.UnreadableSource is { } lost)
        {
            return new ScreenConfigResolution(
                LoadConfigSnapshot.Unresolved(LoadConfigState.PinUnreadable, lost),
                ScreenConfigOrigin.CatalogUnreadable,
                PinReason: null);
        }

        var effectiveCatalog = catalog ?? ScreenConfigPinCatalog.Empty;
        var pin = effectiveCatalog.For(modelKey);
        if (pin is null)
        {
            return new ScreenConfigResolution(
                LoadConfigProbe.Locate(modelKey, root, modelsRoot),
                ScreenConfigOrigin.AutoResolved,
                PinReason: null);
        }

        var cacheRoot = root ?? LoadConfigProbe.DefaultRoot;
        if (string.IsNullOrWhiteSpace(cacheRoot))
        {
            return new ScreenConfigResolution(
                LoadConfigSnapshot.Unresolved(LoadConfigState.PinnedConfigMissing, pin.RelativePath),
                ScreenConfigOrigin.CatalogPin,
                pin.Reason);
        }

        var expected = Path.Combine(
            cacheRoot,
            pin.RelativePath.Replace('/', Path.DirectorySeparatorChar));

        if (!File.Exists(expected))
        {
            return new ScreenConfigResolution(
                LoadConfigSnapshot.Unresolved(LoadConfigState.PinnedConfigMissing, expected),
                ScreenConfigOrigin.CatalogPin,
                pin.Reason);
        }

        LoadConfigSnapshot snapshot;
        try
        {
            snapshot = LoadConfigProbe.Parse(File.ReadAllText(expected), expected);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            snapshot = LoadConfigSnapshot.Unresolved(
                LoadConfigState.PinUnreadable,
                expected);
        }

        return new ScreenConfigResolution(snapshot, ScreenConfigOrigin.CatalogPin, pin.Reason);
    }
}
