/*
 * Checks a stored setup recipe against what this machine can see. Verify runs five independent
 * checks, and each one reads the recipe together with one or two of these inputs: the cited
 * measurement, the machine's hardware signature, or the current load snapshot. Any of those inputs
 * may be null; each check then falls back to a "no claim" or "unknown" state, or to an empty drift
 * list. Drift entries hold both sides as display text: numbers use invariant formatting, and a
 * missing value shows the localized unknown text. RecipeView pairs a recipe with its verification
 * and an optional reason, given as text, as a code and as parameters.
 */
using System.Globalization;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.LmStudio;
using PriroTec.ProbeSuite.Orchestration.Screens;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// The three reason members default to null, so a view without a reason can leave them out.
/// </summary>
public sealed record RecipeView(
    string ModelKey,
    string State,
    SetupRecipe? Recipe,
    RecipeVerificationView? Verification,
    string? Why = null,
    string? WhyCode = null,
    IReadOnlyDictionary<string, object>? WhyParams = null);

/// <summary>
/// Kayitli recete ile yerel gerceklik arasindaki KANIT kontrolu: atif yapilan olcum,
/// bu makinenin donanimi ve su an okunan yerel yukleme ayarlari receteyle karsilastirilir.
/// </summary>
public static class SetupRecipeVerification
{
    /// <summary>
    /// The helpers share no state, so the order in which the record's arguments are evaluated does
    /// not affect the result.
    /// </summary>
    public static RecipeVerificationView Verify(
        SetupRecipe recipe,
        MeasuredCeiling? cited,
        LoadConfigSnapshot? current,
        HardwareSignature? machine)
    {
        return new RecipeVerificationView(
            Evidence: Evidence(recipe, cited),
            Hardware: Hardware(recipe, machine),
            HardwareDrift: HardwareDrift(recipe, machine),
            Drift: Drift(recipe, current),
            Sampling: Sampling(recipe, current));
    }

    /// <summary>
    /// Recetenin kayitli orneklemesi, yerel yukleme secenekleriyle (prediction) karsilastirilir.
    /// Yerel deger okunamadiginda o degisken "bilinmiyor" olarak gosterilir.
    /// </summary>
    private static RecipeSamplingView? Sampling(SetupRecipe recipe, LoadConfigSnapshot? current)
    {
        var sampling = recipe.Sampling;
        // A recipe with no recorded sampling yields a null Sampling section rather than an empty
        // list.
        if (sampling == null)
        {
            return null;
        }

        var drift = new List<RecipeDriftEntry>();

        // Fields the recipe leaves unset are skipped. A difference below 1e-9 counts as equal:
        // expected 0.7 and local 0.7000000001 differ by 1e-10, so no entry is added. A missing
        // local value is always reported, e.g. ("temperature", "0.7", unknown).
        void Compare(string field, double? expected, double? actual)
        {
            if (expected is null)
            {
                return;
            }
            if (actual is not null && Math.Abs(expected.Value - actual.Value) < 1e-9)
            {
                return;
            }
            drift.Add(new RecipeDriftEntry(field, Num(expected), actual is null ? Unknown : Num(actual)));
        }

        // When the snapshot is missing or not Ok, every sampling field the recipe sets appears as
        // drift with an unknown actual value, whereas Drift returns an empty list in that case.
        var prediction = current is not null && current.State == LoadConfigState.Ok
            ? current.Prediction
            : null;

        Compare("temperature", sampling.Temperature, prediction?.Temperature);
        // The pattern passes a present top_k into the double parameter and keeps a missing one as
        // null, so it goes through the same tolerance comparison as the other fields.
        Compare("top_k", sampling.TopK is { } k ? k : null, prediction?.TopK is { } ok ? ok : null);
        Compare("top_p", sampling.TopP, prediction?.TopP);
        Compare("min_p", sampling.MinP, prediction?.MinP);
        Compare("repeat_penalty", sampling.RepeatPenalty, prediction?.RepeatPenalty);

        // An empty drift list means every sampling field the recipe sets matched the local
        // prediction.
        return new RecipeSamplingView(sampling.Source, sampling.Note, drift);
    }

    /// <summary>
    /// Sayilar InvariantCulture ile metne donusturulur.
    /// </summary>
    private static string Num(double? value)
    {
        // Invariant formatting keeps 0.7 as "0.7" whatever the current culture is. A null value
        // becomes the unknown text.
        return value?.ToString(CultureInfo.InvariantCulture) ?? Unknown;
    }

    /// <summary>Donanim parmak izi: recetenin kayitli VRAM/RAM degerleri bu makinenin
    /// degerleriyle karsilastirilir. Recete donanim iddia etmiyorsa ya da makinenin
    /// kapasitesi bilinmiyorsa eslesme iddia edilmez.</summary>
    private static RecipeHardwareView Hardware(SetupRecipe recipe, HardwareSignature? machine)
    {
        var live = recipe.Hardware;
        // This is true both when the recipe has no hardware section and when it has one with
        // neither value. That case is checked before machine capacity, so a recipe that makes no
        // claim never reports BILINMIYOR.
        if (live?.TotalVramMib is null && live?.SystemRamMib is null)
        {
            return RecipeHardwareView.Of(
                "IDDIA_YOK",
                live?.TotalVramMib, live?.SystemRamMib,
                machine?.TotalVramMib, machine?.SystemRamMib,
                CodedText.Of("probe.setup.recipe.hardware.no.claim", ConductorMessages.Text("probe.setup.recipe.hardware#no.claim")));
        }
        // This covers a null machine as well as a capacity that is false or null. After this point
        // machine is non-null, so the lines below read it directly.
        if (machine?.CapacityKnown != true)
        {
            return RecipeHardwareView.Of(
                "BILINMIYOR",
                live?.TotalVramMib, live?.SystemRamMib,
                machine?.TotalVramMib, machine?.SystemRamMib,
                CodedText.Of("probe.setup.recipe.hardware.unknown", ConductorMessages.Text("probe.setup.recipe.hardware#unknown")));
        }
        // Both values must match exactly, and a null claim counts too: recipe VRAM 24576 with RAM
        // null against a machine with 24576 and 65536 gives null == 65536, which is false, so the
        // result is AYRISIYOR.
        var matches = live?.TotalVramMib == machine.TotalVramMib
                      && live?.SystemRamMib == machine.SystemRamMib;
        return RecipeHardwareView.Of(
            matches ? "ESLESIYOR" : "AYRISIYOR",
            live?.TotalVramMib, live?.SystemRamMib,
            machine.TotalVramMib, machine.SystemRamMib,
            matches ? null
                : CodedText.Of("probe.setup.recipe.hardware.mismatch", ConductorMessages.Text("probe.setup.recipe.hardware#mismatch")));
    }

    /// <summary>
    /// Recetede kayitli GPU, surucu ve motor surumu ile bu makinedekiler arasindaki farklar.
    /// Iki taraftan biri bilinmiyorsa o alan icin fark bildirilmez.
    /// </summary>
    private static IReadOnlyList<RecipeDriftEntry> HardwareDrift(
        SetupRecipe recipe, HardwareSignature? machine)
    {
        var drift = new List<RecipeDriftEntry>();
        var live = recipe.Hardware;
        // With no recorded hardware or no machine signature, no field is compared and the list
        // stays empty.
        if (live == null || machine == null)
        {
            return drift;
        }

        // Unlike the load comparison, an unknown value on either side is skipped here rather than
        // reported. The ordinal match also counts a difference in case as drift.
        void Compare(string field, string? expected, string? actual)
        {
            if (expected is null || actual is null)
            {
                return;
            }
            if (!Same(expected, actual))
            {
                drift.Add(new RecipeDriftEntry(field, expected, actual));
            }
        }

        // Only the machine's first listed GPU is compared; an empty list yields null, and the
        // field is skipped.
        Compare("GPU", live.GpuName, machine.Gpus.FirstOrDefault()?.Name);
        Compare("Surucu", live.DriverVersion, machine.DriverVersion);
        Compare("Motor", live.EngineVersion, machine.Engine?.Version);

        return drift;
    }

    /// <summary>
    /// Kayitli yukleme ayari ile su an okunan yerel ayar arasindaki KARSILASTIRMA
    /// (KV cache nicemleme ve GPU offload).
    /// </summary>
    private static IReadOnlyList<RecipeDriftEntry> Drift(SetupRecipe recipe, LoadConfigSnapshot? current)
    {
        var drift = new List<RecipeDriftEntry>();
        var load = recipe.Load;
        // A snapshot that is not Ok produces no load drift at all, since its local values cannot
        // be compared.
        if (load == null || current == null || current.State != LoadConfigState.Ok)
        {
            return drift;
        }

        // An unset recipe value is skipped, while a missing local value is reported with the
        // unknown text.
        void CompareText(string field, string? expected, string? actual)
        {
            if (expected is null)
            {
                return;
            }
            if (Same(expected, actual))
            {
                return;
            }
            drift.Add(new RecipeDriftEntry(field, expected, Show(actual)));
        }

        void CompareNumber(string field, double? expected, double? actual)
        {
            if (expected is null)
            {
                return;
            }
            if (actual is not null && Math.Abs(expected.Value - actual.Value) < 1e-9)
            {
                return;
            }
            drift.Add(new RecipeDriftEntry(field, Num(expected), actual is null ? Unknown : Num(actual)));
        }

        CompareText("KV cache K", load.KCacheQuantization, current.KCacheQuantization);
        CompareText("KV cache V", load.VCacheQuantization, current.VCacheQuantization);
        CompareNumber("GPU offload", load.OffloadRatio, current.OffloadRatio);

        return drift;
    }

    /// <summary>
    /// The checks run in a fixed order and the first one that fails decides the state. For example,
    /// a capped search with different KV settings reports ALT_SINIR, not KV_AYRISIYOR.
    /// </summary>
    private static RecipeEvidenceView Evidence(SetupRecipe recipe, MeasuredCeiling? cited)
    {
        var runId = recipe.Evidence?.RunId;
        if (string.IsNullOrWhiteSpace(runId))
        {
            return RecipeEvidenceView.Of(
                "IDDIA_YOK", null, null, null,
                CodedText.Of("probe.setup.recipe.evidence.no.claim", ConductorMessages.Text("probe.setup.recipe.evidence#no.claim")));
        }
        if (cited is null)
        {
            // The display text shows the shortened run id, while the parameters keep the full one.
            return RecipeEvidenceView.Of(
                "DOGRULANAMADI", runId, null, null,
                CodedText.Of(
                    "probe.setup.recipe.evidence.not.here",
                    ConductorMessages.Text("probe.setup.recipe.evidence#not.here", ("runId", Short(runId))),
                    ("runId", runId)));
        }
        // Comparing with true treats a null flag as not capped.
        if (cited.SearchCapped == true)
        {
            return RecipeEvidenceView.Of(
                "ALT_SINIR", runId, cited.Ceiling, cited.CeilingTps,
                CodedText.Of(
                    "probe.setup.recipe.evidence.search.capped",
                    ConductorMessages.Text("probe.setup.recipe.evidence#search.capped", ("ceiling", cited.Ceiling)),
                    ("ceiling", cited.Ceiling)));
        }
        // Null equals only null here: a recipe without a load section compares null against the
        // run's values, so a run that recorded any KV type is reported as a mismatch.
        if (!Same(cited.KCacheQuantization, recipe.Load?.KCacheQuantization)
            || !Same(cited.VCacheQuantization, recipe.Load?.VCacheQuantization))
        {
            // Nulls are turned into the unknown text for display only; the parameters carry the
            // raw values, nulls included.
            return RecipeEvidenceView.Of(
                "KV_AYRISIYOR", runId, cited.Ceiling, cited.CeilingTps,
                CodedText.Of(
                    "probe.setup.recipe.evidence.kv.mismatch",
                    ConductorMessages.Text(
                        "probe.setup.recipe.evidence#kv.mismatch",
                        ("runK", Show(cited.KCacheQuantization)),
                        ("runV", Show(cited.VCacheQuantization)),
                        ("recipeK", Show(recipe.Load?.KCacheQuantization)),
                        ("recipeV", Show(recipe.Load?.VCacheQuantization))),
                    ("runK", cited.KCacheQuantization),
                    ("runV", cited.VCacheQuantization),
                    ("recipeK", recipe.Load?.KCacheQuantization),
                    ("recipeV", recipe.Load?.VCacheQuantization)));
        }
        if (!cited.HasUsableBound)
        {
            return RecipeEvidenceView.Of(
                "DOGRULANAMADI", runId, cited.Ceiling, cited.CeilingTps,
                CodedText.Of(
                    "probe.setup.recipe.evidence.unusable",
                    ConductorMessages.Text("probe.setup.recipe.evidence#unusable", ("state", cited.State)),
                    ("state", cited.State)));
        }
        return RecipeEvidenceView.Of("DOGRULANDI", runId, cited.Ceiling, cited.CeilingTps, null);
    }

    /// <summary>
    /// Ordinal comparison, under which two nulls are equal but a null and any string are not.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.Ordinal);

    private static string Show(string? value) => value ?? Unknown;

    /// <summary>
    /// The localized text is looked up again on every read.
    /// </summary>
    private static string Unknown => ConductorMessages.Text("probe.setup.recipe#part.unknown");

    private static string Short(string? id)
    {
        // An id longer than eight characters is cut to its first eight, e.g. "a1b2c3d4e5" becomes
        // "a1b2c3d4". A shorter id is returned as it is, and null becomes the no-run text.
        return id?.Length > 8 ? id[..8] : id ?? ConductorMessages.Text("probe.setup.recipe#part.run.none");
    }
}

/// <summary>
/// Recetenin yerele ne kadar uydugunun sunulusu: kanit, donanim, donanim farklari,
/// yukleme ayari farklari ve (varsa) ornekleme karsilastirmasi.
/// </summary>
public sealed record RecipeVerificationView(
    RecipeEvidenceView Evidence,
    RecipeHardwareView Hardware,
    IReadOnlyList<RecipeDriftEntry> HardwareDrift,
    IReadOnlyList<RecipeDriftEntry> Drift,
    RecipeSamplingView? Sampling = null);
