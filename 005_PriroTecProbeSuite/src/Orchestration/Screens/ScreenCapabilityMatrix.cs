/*
 * Builds a fixed lookup table that records, for each pairing of a screen path with a measurement
 * capability, whether that capability is present, partial, absent or not needed, plus a free-text
 * reason. The static constructor fills the table once through Set, using the small factory helpers
 * that pair a CellState with a reason. After that the table is only read: Cell looks up one pair,
 * All exposes the whole table, and KindOf maps a path to the kind name used in records.
 */
using System.Collections.Generic;

namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// Ekran kolu / kabiliyet matrisi: her (ekran yolu, olcum kabiliyeti) cifti icin hucre durumu ve
/// gerekcesi. Hucre durumu <see cref="CellState"/>'te yasar.
/// </summary>
public static class ScreenCapabilityMatrix
{
    /// <summary>
    /// Keyed by the (path, capability) tuple, so each pair holds at most one cell. It is written
    /// only from the static constructor, so readers see it already complete. It ends up with 27
    /// entries: nine capabilities for each of three paths.
    /// </summary>
    private static readonly Dictionary<(ScreenPath Path, MeasurementCapability Capability), MatrixCell> Cells = new();

    /// <summary>
    /// A single shared instance is reused for every present cell, with an empty reason, because a
    /// present capability needs no explanation.
    /// </summary>
    private static readonly MatrixCell Present = new(CellState.Present, string.Empty);

    /// <summary>
    /// The first block sets each capability for Surulebilirlik and KapasiteTavani together. The
    /// Efor block that follows only writes (Efor, …) keys, so it never overwrites the earlier
    /// entries.
    /// </summary>
    static ScreenCapabilityMatrix()
    {
        // Example: Cell(ScreenPath.Surulebilirlik, MeasurementCapability.DiskConfigPreflight)
        // returns an Absent cell carrying this reason, while the same capability on KapasiteTavani
        // returns the shared Present cell.
        Set(MeasurementCapability.DiskConfigPreflight,
            (ScreenPath.Surulebilirlik, Absent("R-1 kosumu kayitli per-model config OKUMAZ; okuyucu (ScreenConfigResolver, F2) var ama sondaya baglanmadi. Bosluk somut: yukleme dusen kosumlarda (KOSULAMADI) sebebin bir config ayarindan (orn. KV quant) gelip gelmedigi kayittan okunamaz")),
            (ScreenPath.KapasiteTavani, Present));

        Set(MeasurementCapability.DiskConfigHash,
            (ScreenPath.Surulebilirlik, Absent("C1'e bagimli bosluk: config okunmadigi icin icerik hash'i de yok. Etkisi dar -- R-1 hukmu ikili ve pencere sabit; yine de iki kosumun 'ayni kurulum' iddiasi dogrulanamaz")),
            (ScreenPath.KapasiteTavani, Present));

        Set(MeasurementCapability.EffectiveConfig,
            (ScreenPath.Surulebilirlik, Absent("yukleme YAPILIYOR ve LmStudioLoadResult.EffectiveConfig degeri elde -- ama kosum kaydina TASINMIYOR. Bosluk: LM Studio istenen 32768 yerine baska bir pencere uygularsa kosum o pencerede alinmis olur ve kayit bunu soylemez")),
            (ScreenPath.KapasiteTavani, Present));

        Set(MeasurementCapability.EffectiveConfigValidation,
            (ScreenPath.Surulebilirlik, Absent("C3'e bagimli bosluk: efektif config okunmadigi icin ISTENEN ile kiyaslanamiyor. Kardes kollar bunu EffectiveConfigValidation.ContextLengthDeviation ile yapiyor")),
            (ScreenPath.KapasiteTavani, Present));

        // This is the only capability here marked Absent on both paths in the same call. Efor sets
        // it to Present further down.
        Set(MeasurementCapability.Reasoning,
            (ScreenPath.Surulebilirlik, Absent("sonda reasoning parametresi GONDERMEZ (kurulum dondurulmus) ve modelin varsayilan kipini de OKUMAZ. KB measurement.omitted-parameter-is-not-a-configuration: gonderilmemis parametre, alicinin varsayilani kayitli degilse konfigurasyon sayilmaz -- olculdu ki bazi modellerde varsayilan ACIK")),
            (ScreenPath.KapasiteTavani, Absent("F4 portu reasoning parametresi GONDERMEZ ve modelin varsayilan kipini de OKUMAZ -- port kaynagi da okumuyordu. Bosluk somut: reasoning uretilen token sayisini degistirir ve tavan kararini VERIM uzerinden verir, yani okunmamis bir varsayilan olcumu kaydirabilir (KB measurement.omitted-parameter-is-not-a-configuration)")));

        // Partial means some sub-items (B1/B2/B3) are covered and others are not. The reason text
        // says which ones hold for each path.
        Set(MeasurementCapability.FailureModeVisibility,
            (ScreenPath.Surulebilirlik, Partial("B3 (enstruman engeli sinifi) VAR -- setupBlock adlandirilir ve HUKUM'den ayrilir; B2 (upstream hata govdesi) VAR -- terminalReason + resultMessage kayitta. B1 (retry sayaci) YOK: ClaudeLocalCliSuite.ParseApiRetries cagrilmiyor, dolayisiyla 'model yavas' ile 'CLI 10 kez 500 alip backoff yapti' ayrimi kayittan okunamaz (T#870 F4 vakasi)")),
            (ScreenPath.KapasiteTavani, Partial("B3 (enstruman engeli sinifi) VAR ve guclu -- OLCULEMEDI pencere hukmu HUKUM'den ayrilir, sebebi Why alaninda adlandirilir ve her pencere trail'de durur. B1 (retry sayaci) bu kolda YAPISAL OLARAK GECERSIZ: CLI/retry politikasi yok, eksiklik degil. B2 (upstream hata govdesi) EKSIK -- verim istegi dustugunde HTTP durumu ve govdesi kayda GECMIYOR, yalniz 'sayac hicbir yuzeyden okunamadi' yaziliyor")));

        // NotNeeded is separate from Absent. It records that the capability does not apply to this
        // path, not that it is missing.
        Set(MeasurementCapability.ScoreText,
            (ScreenPath.Surulebilirlik, NotNeeded("ekran register hucresi URETMEZ (karar K2): skor metninin tasinacagi bir hucre yok. Cikti kurulum olgusudur, kabiliyet yargisi degil")),
            (ScreenPath.KapasiteTavani, NotNeeded("ayni gerekce -- R0b'nin ciktisi zarf profiline (source=measured) duser, hucreye degil")));

        Set(MeasurementCapability.SetReconciliation,
            (ScreenPath.Surulebilirlik, NotNeeded("K6-E sarti YAYIMLANMIS HUCRE icindir; ekran hucre uretmedigi icin uzlastirilacak kume de yok. R-1 tek kosumdur ve sinif iddiasi TASIMAZ")),
            (ScreenPath.KapasiteTavani, NotNeeded("ayni gerekce. DIKKAT -- bu 'R0b tekrar sarti tasimiyor' DEMEK DEGIL: tavan adayi TAZE yuklemeyle bir kez daha olculur ve iki olcum VERIFY_TOLERANCE'tan fazla ayrisirsa bir basamak inilir (F4'te UYGULANDI: ConfirmAsync). O kapi ayri bir mekanizmadir -- kume uzlastirmasi degil, olcum tekrari")));

        // The only capability marked Present on all three paths, since Efor also sets it to
        // Present below.
        Set(MeasurementCapability.LoadGateAndGpuSingleton,
            (ScreenPath.Surulebilirlik, Present),
            (ScreenPath.KapasiteTavani, Present));

        // ----- Efor kolu.
        Set(MeasurementCapability.DiskConfigPreflight,
            (ScreenPath.Efor, Present));

        Set(MeasurementCapability.DiskConfigHash,
            (ScreenPath.Efor, Present));

        // EffectiveConfig: yukleme bu yolda da YAPILIYOR (LmStudioLoadResult.EffectiveConfig okunuyor)
        // ama kayda tasinmiyor -- surulebilirlik ile ayni bosluk, ayni sebep.
        Set(MeasurementCapability.EffectiveConfig,
            (ScreenPath.Efor, Absent("yukleme YAPILIYOR ama LmStudioLoadResult.EffectiveConfig kosum kaydina TASINMIYOR. Bosluk: LM Studio istenen pencere yerine baskasini uygularsa kayit bunu soylemez; hacim olcutu pencereden etkilenmez ama tavan isabeti etkilenebilir")));

        Set(MeasurementCapability.EffectiveConfigValidation,
            (ScreenPath.Efor, Absent("C3'e bagimli bosluk: efektif config okunmadigi icin istenenle kiyaslanamiyor")));

        // Reasoning bu yolda Present: surulebilirlik/tavan yollarinin AKSINE burada olcum var.
        Set(MeasurementCapability.Reasoning,
            (ScreenPath.Efor, Present));

        Set(MeasurementCapability.FailureModeVisibility,
            (ScreenPath.Efor, Partial("B3 VAR -- sansurlu kol (yanitsiz istek, tavan isabeti, gozlenmeyen log) adlandirilir ve ETKISIZ hukmunu engeller. B2 KISMI -- HTTP durumu ve kirpilmis govde yalniz kanit dosyasinda (effort-trail.json), kosum govdesinde sayi olarak. B1 YAPISAL OLARAK GECERSIZ: istek dogrudan, retry politikasi yok")));

        Set(MeasurementCapability.ScoreText,
            (ScreenPath.Efor, NotNeeded("ekran register hucresi URETMEZ: cikti profilin okudugu kurulum olgusudur")));

        Set(MeasurementCapability.SetReconciliation,
            (ScreenPath.Efor, NotNeeded("tek kosum; tekrarlar kol ici dagilimdir ve hucreye tasinmaz. Ayni kurulumdaki kosumlarin celismesi okuyucunun gecmis listesinde gorunur")));

        Set(MeasurementCapability.LoadGateAndGpuSingleton,
            (ScreenPath.Efor, Present));
    }

    /// <summary>Hucre; tanimsiz cift icin varsayilan deger doner.</summary>
    public static MatrixCell Cell(ScreenPath path, MeasurementCapability capability) =>
        Cells.GetValueOrDefault((path, capability));

    /// <summary>
    /// Returns the live dictionary typed as read-only rather than a copy. Enumeration therefore
    /// reflects exactly what the static constructor wrote.
    /// </summary>
    public static IReadOnlyDictionary<(ScreenPath Path, MeasurementCapability Capability), MatrixCell> All => Cells;

    /// <summary>
    /// Ekran turu: yolun kayitlarda kullanilan tur adi. Tur adi tasimayan yol icin
    /// <see cref="System.ArgumentOutOfRangeException"/>.
    /// </summary>
    public static string KindOf(ScreenPath path) => path switch
    {
        ScreenPath.Surulebilirlik => "driveability",
        ScreenPath.KapasiteTavani => "ceiling",
        ScreenPath.Efor => "effort",
        _ => throw new System.ArgumentOutOfRangeException(nameof(path), path, "ekran yolu tur adi tasimiyor"),
    };

    /// <summary>
    /// The factory helpers keep the state and the reason together, so every non-present cell in the
    /// static constructor carries its explanation.
    /// </summary>
    private static MatrixCell Absent(string reason) => new(CellState.Absent, reason);

    private static MatrixCell NotNeeded(string reason) => new(CellState.NotNeeded, reason);

    private static MatrixCell Partial(string reason) => new(CellState.Partial, reason);

    private static MatrixCell Required(string reason) => new(CellState.Required, reason);

    /// <summary>
    /// The params array lets one call set the same capability for one or several paths, as the
    /// first block and the Efor block do.
    /// </summary>
    private static void Set(MeasurementCapability capability, params (ScreenPath Path, MatrixCell Cell)[] entries)
    {
        foreach (var (path, cell) in entries)
        {
            // Indexer assignment rather than Add, so setting an already-set pair replaces the
            // earlier cell instead of throwing.
            Cells[(path, capability)] = cell;
        }
    }
}
