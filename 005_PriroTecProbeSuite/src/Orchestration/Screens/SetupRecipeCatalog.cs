/*
 * Loads a JSON recipe catalog, from the given path or from setup-recipes.json in the application's
 * base directory, and indexes the recipes by model key for lookup. A missing file gives the shared
 * empty catalog. Unparseable JSON, or any recipe missing a required field, throws
 * SetupRecipeCatalogException, which carries a machine-readable code, the file path and, where
 * known, the model. Every recipe is validated before the dictionary is built, so a loaded catalog
 * holds only entries that passed Validate.
 */
using System.Text.Json;

namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// Bozuk ya da eksik tarif dosyası. Dosya yoksa katalog boştur; bozuksa koşu başlamaz.
/// </summary>
public sealed class SetupRecipeCatalogException : InvalidOperationException {
    public SetupRecipeCatalogException (string code, string file, string? model, string? error,
        string message, Exception? inner = null) : base(message, inner) {
        Code = code;
        File = file;
        Model = model;
        Error = error;
    }

    /// <summary>
    /// Makine tarafından okunabilen hata kodu (<see cref="All"/> içindekilerden biri).
    /// </summary>
    public string Code { get; }
    public string File { get; }
    public string? Model { get; }
    public string? Error { get; }

    public const string Unparsed = "probe.setup.recipe.catalog.unparsed";
    public const string ModelMissing = "probe.setup.recipe.catalog.model.missing";
    public const string ReasonMissing = "probe.setup.recipe.catalog.reason.missing";
    public const string SettingsEmpty = "probe.setup.recipe.catalog.settings.empty";
    public const string LoadEvidenceMissing = "probe.setup.recipe.catalog.load.evidence.missing";
    public const string LoadHardwareMissing = "probe.setup.recipe.catalog.load.hardware.missing";
    public const string SamplingSourceMissing = "probe.setup.recipe.catalog.sampling.source.missing";

    /// <summary>
    /// Lists the seven code constants above in declaration order, so callers can enumerate every
    /// code that Load and Validate can raise.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [
        Unparsed, ModelMissing, ReasonMissing, SettingsEmpty,
        LoadEvidenceMissing, LoadHardwareMissing, SamplingSourceMissing,
    ];
}

/// <summary>
/// Derlenmiş tarif kataloğu. Tüm girdiler yapısal; serbest metin ayrıştırma YOK.
/// </summary>
public sealed class SetupRecipeCatalog {
    public const string FileName = "setup-recipes.json";

    /// <summary>
    /// The Web defaults match property names case-insensitively and use camelCase, so JSON keys
    /// such as modelKey and evidence.runId bind to the C# properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static SetupRecipeCatalog Empty { get; } = new([]);

    private readonly Dictionary<string, SetupRecipe> recipes;

    private SetupRecipeCatalog (IEnumerable<SetupRecipe> entries) {
        // Keys compare ordinally, so "ModelA" and "modela" are distinct keys. Two recipes with the
        // same ModelKey make ToDictionary throw ArgumentException rather than the catalog
        // exception.
        recipes = entries.ToDictionary(r => r.ModelKey, StringComparer.Ordinal);
    }

    public IReadOnlyCollection<SetupRecipe> Recipes => recipes.Values;

    /// <summary>
    /// Dosya yoksa <see cref="Empty"/>. Dosya var ama ayrıştırılamıyor ya da bir tarif
    /// eksikse <see cref="SetupRecipeCatalogException"/> atılır.
    /// </summary>
    public static SetupRecipeCatalog Load (string? path = null) {
        // A null path falls back to the file beside the running assembly.
        var filePath = path ?? Path.Combine(AppContext.BaseDirectory, FileName);
        // A missing file is not an error and returns the shared Empty instance.
        if (!File.Exists(filePath)) return Empty;

        SetupRecipeFile? file;
        // Only JsonException is translated into the Unparsed code. I/O errors from ReadAllText
        // propagate unchanged.
        try {
            file = JsonSerializer.Deserialize<SetupRecipeFile>(File.ReadAllText(filePath), Json);
        } catch (JsonException ex) {
            throw new SetupRecipeCatalogException(SetupRecipeCatalogException.Unparsed, filePath, null, ex.Message,
                $"{filePath}: recete katalogu ayristirilamadi -- {ex.Message}", ex);
        }

        // A file containing the JSON literal null, or one with no recipes array, yields an empty
        // catalog. This is a new empty instance, not Empty.
        var all = file?.Recipes ?? [];
        // Stops at the first invalid recipe, so later recipes are not checked and no partial
        // catalog is returned.
        foreach (var recipe in all) Validate(filePath, recipe);

        return new SetupRecipeCatalog(all);
    }

    /// <summary>
    /// Her tarifin zorunlu alanlarını denetler: model anahtarı, gerekçe, en az bir ayar;
    /// yükleme ayarı varsa kanıt ve donanım kapasitesi; örnekleme ayarı varsa kaynağı.
    /// </summary>
    private static void Validate (string file, SetupRecipe recipe) {
        // ModelKey is checked first because the later messages and the dictionary key both depend
        // on it.
        if (string.IsNullOrWhiteSpace(recipe.ModelKey)) {
            throw new SetupRecipeCatalogException(
                SetupRecipeCatalogException.ModelMissing, file, null, null,
                $"{file}: her recete modelKey tasimali.");
        }

        var model = recipe.ModelKey;
        if (string.IsNullOrWhiteSpace(recipe.Reason)) {
            throw new SetupRecipeCatalogException(
                SetupRecipeCatalogException.ReasonMissing, file, model, null,
                $"{file}: '{model}' recetesi gerekcesiz -- reason zorunlu.");
        }

        // A null block and a block whose HasAnySetting is false both count as absent.
        var hasLoad = recipe.Load is { HasAnySetting: true };
        var hasSampling = recipe.Sampling is { HasAnySetting: true };
        if (!hasLoad && !hasSampling) {
            throw new SetupRecipeCatalogException(
                SetupRecipeCatalogException.SettingsEmpty, file, model, null,
                $"{file}: '{model}' recetesi hicbir ayar tasimiyor -- load ve sampling bloklari bos.");
        }

        // Evidence and hardware are required only when a load block is present. A sampling-only
        // recipe needs neither.
        if (hasLoad) {
            // Yükleme ayarı bir koşu kimliğiyle kanıtlanmalıdır.
            if (recipe.Evidence is null || string.IsNullOrWhiteSpace(recipe.Evidence.RunId)) {
                throw new SetupRecipeCatalogException(
                    SetupRecipeCatalogException.LoadEvidenceMissing, file, model, null,
                    $"{file}: '{model}' recetesinin load blogu kanit referansi tasimiyor -- evidence.runId zorunlu.");
            }

            // Donanım kapasitesi K1 eşleme anahtarıdır; iki alan da pozitif olmalıdır.
            if (recipe.Hardware is not { TotalVramMib: > 0, SystemRamMib: > 0 }) {
                throw new SetupRecipeCatalogException(
                    SetupRecipeCatalogException.LoadHardwareMissing, file, model, null,
                    $"{file}: '{model}' recetesinin load blogu donanim kapasitesi tasimiyor -- hardware.totalVramMib ve hardware.systemRamMib zorunlu (K1 eslesme anahtari).");
            }
        }

        // When hasSampling is true, the pattern has already matched a non-null Sampling, which is
        // what the ! operator relies on.
        if (hasSampling && string.IsNullOrWhiteSpace(recipe.Sampling!.Source)) {
            throw new SetupRecipeCatalogException(
                SetupRecipeCatalogException.SamplingSourceMissing, file, model, null,
                $"{file}: '{model}' recetesinin sampling blogu kaynak tasimiyor -- sampling.source zorunlu (satici belgesi / model karti referansi).");
        }
    }

    /// <summary>
    /// A blank key returns null without a lookup. Otherwise the key must match exactly (ordinal),
    /// and an unknown key also returns null.
    /// </summary>
    public SetupRecipe? For (string modelKey)
        => string.IsNullOrWhiteSpace(modelKey) ? null
            : recipes.GetValueOrDefault(modelKey);
}
