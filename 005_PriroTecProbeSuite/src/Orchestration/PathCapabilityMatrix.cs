namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>
/// `∈ {Present, Absent, partial, Unverified, Required, Decision, NotNeeded}` --
/// this decision's own word set (Türkçe header word aside), not lane-shaped-artifact's.
/// </summary>
public enum CellState
{
    Present,
    Absent,
    Partial,
    Unverified,
    Required,
    Decision,
    NotNeeded
}

/// <summary>
/// One (path × capability) cell: a state plus its provenance. `Reason` is mandatory and
/// never empty for any non-Present cell -- `Absent`, `partial`, `Unverified`, `Required`,
/// `Decision` and `NotNeeded` all carry a provenance note, the only accepted substitute
/// for the `line:path` attribution `[PriroTec.ProbeSuite/Orchestration/PathCapabilityMatrixTests.cs:Every_non_present_cell_carries_a_provenance_note_D2]`
/// locks this.
/// </summary>
public sealed record MatrixCell(CellState State, string Reason = "");

/// <summary>
/// The path × capability table: one place where "does path X measure capability Y, and
/// how strongly, and where did that claim come from" is answered, so the question never
/// has to be re-asked per enstruman. See `decisions/PATH-CAPABILITY-MATRIX` § Karar, D3
/// for the schema and how `Absent` is distinguished from not-yet-asked.
/// </summary>
public static class PathCapabilityMatrix
{
    private static readonly Dictionary<(MeasurementPath Path, MeasurementCapability Capability), MatrixCell> Cells = [];

    private static readonly MatrixCell Present = new(CellState.Present);

    /// <summary>Paths whose subject the orchestration Agent pipeline cannot apply.</summary>
    public static readonly IReadOnlySet<MeasurementPath> WithoutPipelineExecutor =
        new HashSet<MeasurementPath>
        {
            MeasurementPath.NitelikTopoloji,
            MeasurementPath.TavanKod,
            MeasurementPath.GirdiDisiplin,
            MeasurementPath.KabiliyetDispatch,
            MeasurementPath.TavanReviewRest,
            MeasurementPath.TavanReviewYerel
        };

    static PathCapabilityMatrix()
    {
        // disk-config-preflight: Present for every row but TavanKod, whose Required cell
        // records why presence cannot be confirmed without recorded provenance.
        Set(MeasurementCapability.DiskConfigPreflight,
            (MeasurementPath.KabiliyetDispatch, Present),
            (MeasurementPath.KabiliyetKod, Present),
            (MeasurementPath.TavanReviewRest, Present),
            (MeasurementPath.TavanReviewYerel, Present),
            (MeasurementPath.KabiliyetReviewCli, Present),
            (MeasurementPath.YolRest, Present),
            (MeasurementPath.YolYerel, Present),
            // Mevcut tavan hucreleri tam da ayar provenance'i kayitli olmadigi icin BELIRSIZ'e dustu (kod-kapisi K3); provenance'siz dogan yeni enstruman ayni sonucu bastan uretir
            (MeasurementPath.TavanKod, Required("mevcut tavan hucreleri tam da ayar provenance'i kayitli olmadigi icin BELIRSIZ'e dustu (kod-kapisi K3); provenance'siz dogan yeni enstruman ayni sonucu bastan uretir")),
            (MeasurementPath.NitelikTopoloji, Present),
            (MeasurementPath.GirdiDisiplin, Present));

        // disk-config-hash: Present for every run path; TavanKod is Required and
        // NitelikTopoloji is out of scope.
        Set(MeasurementCapability.DiskConfigHash,
            (MeasurementPath.KabiliyetDispatch, Present),
            (MeasurementPath.KabiliyetKod, Present),
            (MeasurementPath.TavanReviewRest, Present),
            (MeasurementPath.TavanReviewYerel, Present),
            (MeasurementPath.KabiliyetReviewCli, Present),
            (MeasurementPath.YolRest, Present),
            (MeasurementPath.YolYerel, Present),
            // Ayar drift'i gorunmezse iki kosumun 'ayni konfigurasyon' iddiasi dogrulanamaz
            (MeasurementPath.TavanKod, Required("ayar drift'i gorunmezse iki kosumun 'ayni konfigurasyon' iddiasi dogrulanamaz")),
            // KAPSAM DISI (decision/design/nitelik-topoloji-kapsam-disi): kol boru hattinda yurutulmez, hic hucre uretmez -- hash'i tasiyacagi bir hucre yok. Kapsama alinirsa hash ayni tasima tipinden gelir ve bu hucre yeniden acilir
            (MeasurementPath.NitelikTopoloji, NotNeeded("KAPSAM DISI (decision/design/nitelik-topoloji-kapsam-disi): kol boru hattinda yurutulmez, hic hucre uretmez -- hash'i tasiyacagi bir hucre yok. Kapsama alinirsa hash ayni tasima tipinden gelir ve bu hucre yeniden acilir")),
            (MeasurementPath.GirdiDisiplin, Present));

        // effective-config: Present on every path but TavanKod, which remains Required.
        Set(MeasurementCapability.EffectiveConfig,
            (MeasurementPath.KabiliyetDispatch, Present),
            (MeasurementPath.KabiliyetKod, Present),
            (MeasurementPath.TavanReviewRest, Present),
            (MeasurementPath.TavanReviewYerel, Present),
            (MeasurementPath.KabiliyetReviewCli, Present),
            (MeasurementPath.YolRest, Present),
            (MeasurementPath.YolYerel, Present),
            // diskte gorunmeyen boyutlar (flash_attention, parallel, ctx override) yalniz buradan okunur
            (MeasurementPath.TavanKod, Required("diskte gorunmeyen boyutlar (flash_attention, parallel, ctx override) yalniz buradan okunur")),
            (MeasurementPath.NitelikTopoloji, Present),
            (MeasurementPath.GirdiDisiplin, Present));

        // effective-config-validation: Present on every run path; TavanKod stays Required
        // and NitelikTopoloji is out of scope.
        Set(MeasurementCapability.EffectiveConfigValidation,
            (MeasurementPath.KabiliyetDispatch, Present),
            (MeasurementPath.KabiliyetKod, Present),
            (MeasurementPath.TavanReviewRest, Present),
            (MeasurementPath.TavanReviewYerel, Present),
            (MeasurementPath.KabiliyetReviewCli, Present),
            (MeasurementPath.YolRest, Present),
            (MeasurementPath.YolYerel, Present),
            // kosum 'senaryonun konfigurasyonunda' degilse kiyas gecerliligi supheli kalir
            (MeasurementPath.TavanKod, Required("kosum 'senaryonun konfigurasyonunda' degilse kiyas gecerliligi supheli kalir")),
            // KAPSAM DISI (decision/design/nitelik-topoloji-kapsam-disi): probe-harness'in dogrulama davranisi okunmadi ve okunmayacak. 'Unverified' bakilmadigini soyluyordu; bakilmayacak olmasi artik bir KARAR
            (MeasurementPath.NitelikTopoloji, NotNeeded("KAPSAM DISI (decision/design/nitelik-topoloji-kapsam-disi): probe-harness'in dogrulama davranisi okunmadi ve okunmayacak. 'Unverified' bakilmadigini soyluyordu; bakilmayacak olmasi artik bir KARAR")),
            (MeasurementPath.GirdiDisiplin, Present));

        // reasoning: Present on the dispatch, review and yol paths; the two CLI-delivered
        // paths name a structural boundary; TavanKod stays
        // Required (kod-kapisi K4).
        Set(MeasurementCapability.Reasoning,
            (MeasurementPath.KabiliyetDispatch, Present),
            (MeasurementPath.KabiliyetKod, Absent("YAPISAL: kod kolu URETIM yolunu olcer ve reasoning i claude CLI gonderir (output_config.effort); istek-basi reasoning override'i yok (yalniz canned review koluna acikti, o kol ve alan AIT-875 F1'de kalkti). Not: yapisal sinir Absent tanimiyla ayrisiyor, yeniden siniflandirma adayi -- AIT-573 F1 § drift-check")),
            (MeasurementPath.TavanReviewRest, Present),
            (MeasurementPath.TavanReviewYerel, Present),
            // YAPISAL: CLI teslimi reasoning'i claude CLI gonderir (kod koluyla AYNI sinir -- output_config.effort kosulsuz); compat reasoning_effort override'i canned girislerin isiydi ve o girisler kalkti -- kontrollu on/off kosumu yapan giris kalmadi. kabiliyet/kod satiriyla ayni yeniden-siniflandirma adayi
            (MeasurementPath.KabiliyetReviewCli, Absent("YAPISAL: CLI teslimi reasoning'i claude CLI gonderir (kod koluyla AYNI sinir -- output_config.effort kosulsuz); compat reasoning_effort override'i canned girislerin isiydi ve o girisler AIT-875 F1'de kalkti -- kontrollu on/off kosumu yapan giris kalmadi. kabiliyet/kod satiriyla ayni yeniden-siniflandirma adayi (AIT-573 F1 § drift-check)")),
            (MeasurementPath.YolRest, Present),
            (MeasurementPath.YolYerel, Present),
            // kod-kapisi K4: model-basi ayarlar (custom fields, cikti token limiti, edit format) kosum kaydina yazilir; bilinmiyorsa 'bilinmiyor' olarak, BOS degil
            (MeasurementPath.TavanKod, Required("kod-kapisi K4: model-basi ayarlar (custom fields, cikti token limiti, edit format) kosum kaydina yazilir; bilinmiyorsa 'bilinmiyor' olarak, BOS degil")),
            (MeasurementPath.NitelikTopoloji, Present),
            (MeasurementPath.GirdiDisiplin, Present));

        // failure-mode-visibility: B1 retry counter, B2 upstream body and B3 block class per
        // path. The subprocess harness rows (KabiliyetDispatch, GirdiDisiplin) and both
        // review rows stay Partial, each naming what is still missing; TavanKod is an open
        // decision and NitelikTopoloji is out of scope.
        Set(MeasurementCapability.FailureModeVisibility,
            (MeasurementPath.KabiliyetDispatch, Partial("B1 retry sayaci YAPISAL N/A (probe-harness duz HttpClient, retry politikasi YOK -- sayilacak retry yok); B2 upstream govdesi VAR (AIT-584 F2: harness stderr'i enstruman engeli detayina tasinir, kirpilirsa soylenir; AxisRed olculmus verdict oldugu icin govde ALMAZ); B3 engel sinifi VAR ama kaba (ToolBlocked/PreflightRed/AxisRed; RunInstrumentBlock'un adlandirilmis sebep kumesi bu kolda yok). Partial'in tek sebebi artik B3 -- Present'e gecis B3 zenginlestirmesine bagli, ayri karar")),
            (MeasurementPath.KabiliyetKod, Present),
            (MeasurementPath.TavanReviewRest, Partial("B1 retry sayaci YAPISAL N/A (ayni sunucu, retry politikasi yok); B2 upstream govdesi KISMEN -- ReviewAxisRunner sebebi ADIYLA tasiyor ('kosum kaydi okunamadi', 'senaryoyla uyusmuyor') ama upstream'in KENDI govdesi degil; B3 engel sinifi VAR")),
            (MeasurementPath.TavanReviewYerel, Partial("B1/B2/B3 icin @rest ile ayni siniflandirma -- ama 'ayni' demek yerine sayiliyor: devrallanan etiket, iki girisin ayrisdigi gun sessizce yanlis olur (D14/D24 sinifi)")),
            (MeasurementPath.KabiliyetReviewCli, Present),
            (MeasurementPath.YolRest, Present),
            (MeasurementPath.YolYerel, Present),
            (MeasurementPath.TavanKod, Decision("onarim dongusu karari (kod-kapisi K6/1) acik; dongu varsa dongunun KENDISI bir hata-modu uretir ve gorunurluk kritiklesir")),
            // KAPSAM DISI (decision/design/nitelik-topoloji-kapsam-disi): hata-modu gorunurlugu kosum ciktisini okunabilir kilmak icindir; kosmayan kolun okunacak ciktisi yok
            (MeasurementPath.NitelikTopoloji, NotNeeded("KAPSAM DISI (decision/design/nitelik-topoloji-kapsam-disi): hata-modu gorunurlugu kosum ciktisini okunabilir kilmak icindir; kosmayan kolun okunacak ciktisi yok")),
            (MeasurementPath.GirdiDisiplin, Partial("kabiliyet/dispatch ile AYNI harness (probe-harness subprocess) ve ayni siniflandirma: B1 YAPISAL N/A, B2 VAR (AIT-584 F2 -- p6 stderr'i de tasinir), B3 VAR ama kaba. Partial'in tek sebebi B3")));

        // score-text: Present on every run path; TavanKod stays Required and
        // NitelikTopoloji is out of scope.
        Set(MeasurementCapability.ScoreText,
            (MeasurementPath.KabiliyetDispatch, Present),
            (MeasurementPath.KabiliyetKod, Present),
            (MeasurementPath.TavanReviewRest, Present),
            (MeasurementPath.TavanReviewYerel, Present),
            (MeasurementPath.KabiliyetReviewCli, Present),
            (MeasurementPath.YolRest, Present),
            (MeasurementPath.YolYerel, Present),
            // hucre uretecekse oran hucreye tasinmali; sinif tek basina bandin neresinde olundugunu gostermez
            (MeasurementPath.TavanKod, Required("hucre uretecekse oran hucreye tasinmali; sinif tek basina bandin neresinde olundugunu gostermez")),
            // KAPSAM DISI (decision/design/nitelik-topoloji-kapsam-disi): skor metni HUCREYE tasinir; kol hic hucre uretmiyor. P1 bu kolu artik kapsamaz
            (MeasurementPath.NitelikTopoloji, NotNeeded("KAPSAM DISI (decision/design/nitelik-topoloji-kapsam-disi): skor metni HUCREYE tasinir; kol hic hucre uretmiyor. P1 bu kolu artik kapsamaz")),
            (MeasurementPath.GirdiDisiplin, Present));

        // set-reconciliation: Present on every run path; TavanKod stays Required and
        // NitelikTopoloji is out of scope.
        Set(MeasurementCapability.SetReconciliation,
            (MeasurementPath.KabiliyetDispatch, Present),
            (MeasurementPath.KabiliyetKod, Present),
            (MeasurementPath.TavanReviewRest, Present),
            (MeasurementPath.TavanReviewYerel, Present),
            (MeasurementPath.KabiliyetReviewCli, Present),
            (MeasurementPath.YolRest, Present),
            (MeasurementPath.YolYerel, Present),
            // KB measurement.class-claim-needs-independent-repetition MUST; hucre ureten her yol bu sarti tasimali
            (MeasurementPath.TavanKod, Required("KB measurement.class-claim-needs-independent-repetition MUST; hucre ureten her yol bu sarti tasimali")),
            // KAPSAM DISI (decision/design/nitelik-topoloji-kapsam-disi): iki-kume sarti ROL KATMANINA tasinan sinif icindir (K6-E); bu kol rol katmanina hucre tasimaz. P7 bu kolu artik kapsamaz
            (MeasurementPath.NitelikTopoloji, NotNeeded("KAPSAM DISI (decision/design/nitelik-topoloji-kapsam-disi): iki-kume sarti ROL KATMANINA tasinan sinif icindir (K6-E); bu kol rol katmanina hucre tasimaz. P7 bu kolu artik kapsamaz")),
            (MeasurementPath.GirdiDisiplin, Present));

        // load-gate-and-gpu-singleton: Present on the six rows that gate loading themselves;
        // the two local-entry rows leave the gate to the REST path, TavanKod is an open
        // decision and NitelikTopoloji is out of scope.
        Set(MeasurementCapability.LoadGateAndGpuSingleton,
            (MeasurementPath.KabiliyetDispatch, Present),
            (MeasurementPath.KabiliyetKod, Present),
            (MeasurementPath.TavanReviewRest, Present),
            // yardim metni 'model ZATEN YUKLU olmali' der; yukleme kapisi bilincli olarak REST yolunda
            (MeasurementPath.TavanReviewYerel, NotNeeded("yardim metni 'model ZATEN YUKLU olmali' der; yukleme kapisi bilincli olarak REST yolunda")),
            (MeasurementPath.KabiliyetReviewCli, Present),
            (MeasurementPath.YolRest, Present),
            // ayni bolusum: yukleme kapisi cert/REST akisinda
            (MeasurementPath.YolYerel, NotNeeded("ayni bolusum: yukleme kapisi cert/REST akisinda")),
            // enstrumanin uretim konfigurasyonunda mi ayri mi kosacagi karara bagli (kod-kapisi K2)
            (MeasurementPath.TavanKod, Decision("enstrumanin uretim konfigurasyonunda mi ayri mi kosacagi karara bagli (kod-kapisi K2)")),
            // KAPSAM DISI (decision/design/nitelik-topoloji-kapsam-disi): yukleme kapisi ve GPU tekilligi kosum sartidir; kosmayan kol icin sart dogmaz
            (MeasurementPath.NitelikTopoloji, NotNeeded("KAPSAM DISI (decision/design/nitelik-topoloji-kapsam-disi): yukleme kapisi ve GPU tekilligi kosum sartidir; kosmayan kol icin sart dogmaz")),
            (MeasurementPath.GirdiDisiplin, Present));
    }

    /// Absent: the capability's value does not live where this path can read it; the Reason
    /// says why (YAPISAL for a structural boundary). Distinct from `Unverified` (not checked)
    /// and `Decision` (a real fork).
    private static MatrixCell Absent(string reason) => new(CellState.Absent, reason);
    private static MatrixCell Required(string reason) => new(CellState.Required, reason);
    private static MatrixCell Decision(string reason) => new(CellState.Decision, reason);
    private static MatrixCell Partial(string reason) => new(CellState.Partial, reason);
    private static MatrixCell NotNeeded(string reason) => new(CellState.NotNeeded, reason);
    // Present AT SUBSTITUTE: the cell asked for a capability's own kind (CANLI provenance)
    // and the path answers it with the gate physics guarantees instead (I1, static) --
    // stronger than substitute evidence (the static check cannot go unchecked, so the
    // substitute cannot proxy). Kept for whenever a cell is NAMED after a substitute.
    private static MatrixCell PresentBySubstitute(string reason)
        => new(CellState.Present, reason);
    private static MatrixCell Unverified(string reason)
        => new(CellState.Unverified, reason);

    private static void Set(MeasurementCapability capability, params (MeasurementPath Path, MatrixCell Cell)[] row)
    {
        foreach (var (path, cell) in row)
        {
            Cells[(path, capability)] = cell;
        }
    }

    /// <summary>Cell for (<paramref name="path"/>, <paramref name="capability"/>).</summary>
    public static MatrixCell Cell(MeasurementPath path, MeasurementCapability capability)
        => Cells.GetValueOrDefault((path, capability));

    /// <summary>Every cell, exposed read-only for `decisions/PATH-CAPABILITY-MATRIX` § Karar, D4's JSON emit.</summary>
    public static IReadOnlyDictionary<(MeasurementPath Path, MeasurementCapability Capability), MatrixCell> All => Cells;
}
