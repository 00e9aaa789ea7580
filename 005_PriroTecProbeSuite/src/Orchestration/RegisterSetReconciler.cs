using System.Text.Json;
using System.Text.Json.Nodes;

namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>
/// Iki kosum kumesi ayni (model, eksen, topoloji,
/// akil yurutme) hucresinde birlestirilir. AYNI sinif + ayni kurulum = kume
/// uyusmasi (notta K3 ifadeli); SINIF AYRISIRSA hucre OLCULDU + ayrisik not,
/// pin de RED de YAYIMLANMAZ.
///
/// Kurulum uyumu artik YORUMLANMIYOR: kumenin
/// kosum kaydindaki baglam-izi + uygulanan-pencere delilleri kumeler arasi
/// karsilastirilir; izler ayrisirsa uyusma yayimlanmaz, ikisi de izsizse
/// "degismedi" dusulmez.
/// </summary>
public static class RegisterSetReconciler
{
    private static CodedNote? Inner(DerivedCell cell) =>
        string.IsNullOrWhiteSpace(cell.Detail) ? null : cell.DetailNote ?? CodedNote.Of("probe.register.text", cell.Detail, ("text", cell.Detail));

    /// <summary>Uretilmis yuzeylere girecek etiket: SetLabel, yoksa kaynak kume dosya adi (S111).</summary>
    public static string Label(DerivedCell cell) =>
        string.IsNullOrWhiteSpace(cell.SetLabel) ? Path.GetFileName(cell.SourceRunSet) : cell.SetLabel!;

    public static IReadOnlyList<DerivedCell> Reconcile(IReadOnlyList<DerivedCell> perSetCells)
    {
        var reconciled = new List<DerivedCell>();
        reconciled.AddRange(perSetCells
            .GroupBy(c => (c.ModelKey, c.Axis, c.Topology, c.Reasoning))
            .Select(group => group.ToList())
            .Select(cells => ReconcileGroup(cells) with
            {
                EvidenceAt = LatestEvidence(cells),
            }));
        return reconciled;
    }

    // Birlesmis satirin kanit zamani -- kumelerin EN YENISI.
    private static DateTimeOffset? LatestEvidence(List<DerivedCell> cells)
    {
        var times = cells.Where(c => c.EvidenceAt != null).Select(c => c.EvidenceAt!.Value).ToList();
        return times.Count == 0 ? null : times.Max();
    }

    /// <summary>
    /// Kurulum uyumu kumelerin kosum kaydindaki baglam izlerinden
    /// hesaplanir (uyusum / ayrisik / izsiz). Davranislar:
    /// tek kume → OLCULDU, kume uyusmasi iddia edilmez; sinif ayrisik → OLCULDU +
    /// ayrisik not; kurulum ayrisik → OLCULDU + konfigurasyon notu; aksi halde
    /// kume uyusmasi (K3) + kurulum izi notu.
    /// </summary>
    private static DerivedCell ReconcileGroup(List<DerivedCell> cells)
    {
        var first = cells[0];
        var sets = cells.Select(Label).ToList();
        var perSet = string.Join(" · ", cells.Select(c => $"{Label(c)}: {c.ResultClass} {c.ScoreText}"));

        // kume-bazli parcalar esnek kompozisyona.
        var setParts = SetParts(cells);

        if (cells.Count == 1)
        {
            return SingleSet(first, sets);
        }

        var setup = SetupTrace.Of(cells);
        var distinctClasses = cells.Select(c => c.ResultClass).Distinct(StringComparer.Ordinal).ToList();
        if (distinctClasses.Count > 1)
        {
            return ClassesDiverged(cells, sets, perSet, setParts, setup);
        }

        // HIGH (codex F-002): ayni sinif yetmez -- kurulum izleri ayrisiyorsa
        // uyusma iddiasi kurulmaz.
        if (setup.Diverged)
        {
            return SetupDiverged(cells, sets, perSet, setParts);
        }

        return Agreed(cells, sets, perSet, setParts, setup);
    }

    private static DerivedCell SingleSet(DerivedCell first, List<string> sets)
    {
        var setNote = CodedNote.Of(
            "probe.register.single",
            "kume uyusmasi YOK (tek kume; karar K3) -- olculen sinif " + first.ResultClass + ", rol katmanini baglamaz.",
            ("resultClass", first.ResultClass));
        var detail = setNote.Text + " " + first.Detail;
        return first with
        {
            ResultClass = "OLCULDU",
            SetCount = 1,
            SourceRunSets = sets,
            Detail = detail,
            DetailNote = CodedNote.Compose(
                detail,
                setNote,
                ("notes", Inner(first))),
        };
    }

    private static DerivedCell ClassesDiverged(List<DerivedCell> cells, List<string> sets, string perSet, List<(string SectionKey, CodedNote Note)> setParts, SetupTrace setup)
    {
        var first = cells[0];
        // Kume kurulum delilleri (baglam izi + uygulanan pencere)
        // aciklanir; ikisi de yoksa kurulum notu eklenmez.
        var sectionTrace = setup.AgreedTrace;
        var sectionWindow = setup.AgreedWindow;
        var setupNote = sectionTrace != null && sectionWindow != null
            ? CodedNote.Of("probe.register.diverged.trace.agreed", $"Konfigurasyon izi UYUSUYOR ({sectionTrace}, pencere {sectionWindow})" + " -- ayrisma DAVRANISSAL, kurulum degismedi", ("trace", sectionTrace), ("window", sectionWindow))
            : sectionTrace != null
                ? CodedNote.Of("probe.register.diverged.trace.window.unknown", $"Konfigurasyon izi UYUSUYOR ({sectionTrace}) ama UYGULANAN PENCERE bilinmiyor" + " -- ayrismanin kurulumsal olmadigi bu boyutta dogrulanamadi", ("trace", sectionTrace))
                : sectionWindow != null
                    ? CodedNote.Of("probe.register.diverged.window.agreed", $"Uygulanan pencere UYUSUYOR ({sectionWindow}) ama konfigurasyon " + "izi yok veya eksik", ("window", sectionWindow))
                    : null;
        var detail = $"kumeler AYRISIK (karar K3) -- {perSet}; sinif tekrarlanmadi, pin de RED de yayimlanmaz" + (setupNote == null ? string.Empty : $". {setupNote.Text}");
        var reconciled = first with
        {
            ResultClass = "OLCULDU",
            ScoreText = perSet,
            ScoreNote = SetsNote(perSet, setParts),
            SetCount = cells.Count,
            SourceRunSets = sets,
            DiskConfigHash = sectionTrace,
            EffectiveContextLength = sectionWindow,
            Detail = detail,
        };
        return reconciled with
        {
            DetailNote = CodedNote.Compose(
                detail,
                CodedNote.Of("probe.register.diverged", detail),
                [.. setParts, ("notes", setupNote!)]),
        };
    }

    private static DerivedCell SetupDiverged(List<DerivedCell> cells, List<string> sets, string perSet, List<(string SectionKey, CodedNote Note)> setParts)
    {
        var setup = cells
            .Select(c => ("configs", CodedNote.Of("probe.register.config", $"{Label(c)}: {c.DiskConfigHash ?? "iz YOK"} / pencere {c.EffectiveContextLength?.ToString() ?? "BILINMIYOR"}", ("label", Label(c)), ("trace", c.DiskConfigHash), ("window", c.EffectiveContextLength))))
            .ToList();
        var detail = "kumeler farkli KONFIGURASYONDA alindi (AIT-577 Karar 2) -- " +
            string.Join(" · ", setup.Select(c => c.Item2.Text)) +
            "; 'ayni kosullarda alindi' onculu YANLISLANDI, uyusma yayimlanmaz. " +
            perSet;
        var reconciled = cells[0] with
        {
            ResultClass = "OLCULDU",
            ScoreText = perSet,
            ScoreNote = SetsNote(perSet, setParts),
            SetCount = cells.Count,
            SourceRunSets = sets,
            DiskConfigHash = null,
            EffectiveContextLength = null,
            Detail = detail,
        };
        return reconciled with
        {
            DetailNote = CodedNote.Compose(
                detail,
                CodedNote.Of("probe.register.setup.diverged", detail),
                [.. setup, .. setParts]),
        };
    }

    private static DerivedCell Agreed(List<DerivedCell> cells, List<string> sets, string perSet, List<(string SectionKey, CodedNote Note)> setParts, SetupTrace setup)
    {
        // Karsilastirma kurulum izlerine dayanir; ayrisma varsa (bkz.
        // ClassesDiverged/SetupDiverged) asla uyusma iddiasi yayimlanmaz.
        var first = cells[0];
        var sectionTrace = setup.AgreedTrace;
        var sectionWindow = setup.AgreedWindow;
        // HIGH (codex F-003): dort olasi durum ayrilir. Izsizlik bir olcum sonucu
        // degil ACIKLAYICI not -- iddiaya eklenir.
        var setupNote = sectionTrace != null && sectionWindow != null
            ? CodedNote.Of("probe.register.trace.agreed", $"Konfigurasyon izi UYUSUYOR ({sectionTrace}, pencere {sectionWindow}).", ("trace", sectionTrace), ("window", sectionWindow))
            : sectionTrace != null
                ? CodedNote.Of("probe.register.trace.window.unknown", $"Konfigurasyon izi UYUSUYOR ({sectionTrace}) ama UYGULANAN PENCERE bilinmiyor" + " -- ayni kurulum iddiasi bu boyutta dogrulanamadi.", ("trace", sectionTrace))
                : sectionWindow != null
                    ? CodedNote.Of("probe.register.window.agreed", $"Uygulanan pencere UYUSUYOR ({sectionWindow}) ama konfigurasyon izi " + "yok veya eksik -- ayni kurulum iddiasi tam degil.", ("window", sectionWindow))
                    : CodedNote.Of("probe.register.trace.missing", "Konfigurasyon izi YOK veya eksik -- kumelerin ayni kurulumda alindigi " + "DOGRULANAMADI (izsizlik 'degismedi' anlamina gelmez).");
        var detail = $"kume uyusmasi VAR ({cells.Count} kume, karar K3) -- {perSet}. {setupNote.Text} {first.Detail}";
        var agreed = first with { };
        agreed.SetCount = cells.Count;
        agreed.SourceRunSets = sets;
        agreed.RunCount = cells.Sum(c => c.RunCount);
        agreed.DiskConfigHash = sectionTrace;
        agreed.EffectiveContextLength = sectionWindow;
        agreed.Detail = detail;
        return agreed with
        {
            DetailNote = CodedNote.Compose(
                detail,
                CodedNote.Of("probe.register.agreed", detail, ("count", cells.Count)),
                [.. setParts, ("notes", setupNote), ("notes", Inner(first))]),
        };
    }

    /// <summary>
    /// Kumelerin kosum kaydindaki baglam-izleri ve UYGULANAN-PENCERE
    /// delilleri -- kurulum uyusumu KUMELER ARASI bu delillerden hesaplanir.
    /// Birlesik hucreye iz/pencere yalniz tum kumelerde tek ve ayni degerse tasinir.
    /// </summary>
    private readonly record struct SetupTrace(
        IReadOnlyList<string> Traces,
        IReadOnlyList<long?> Windows,
        string? AgreedTrace,
        long? AgreedWindow)
    {
        public bool Diverged => Traces.Count > 1 || Windows.Count > 1;

        public static SetupTrace Of(List<DerivedCell> cells)
        {
            var traces = cells.Select(c => c.DiskConfigHash).Where(h => !string.IsNullOrWhiteSpace(h)).Distinct(StringComparer.Ordinal).ToList();
            var windows = cells.Select(c => c.EffectiveContextLength).Where(w => w != null).Distinct().ToList();
            var diverged = traces.Count > 1 || windows.Count > 1;
            // HIGH (codex F-004): aktarilan iz/pencere tum kumelerin tek ve AYNI
            // degeri olmali -- yalniz distinct sayimi izsiz+izli kumelerde de tek
            // deger uretir.
            var agreedTrace = !diverged && traces.Count == 1 && cells.All(c => !string.IsNullOrWhiteSpace(c.DiskConfigHash))
                ? traces[0]
                : null;
            long? agreedWindow = !diverged && windows.Count == 1 && cells.All(c => c.EffectiveContextLength != null)
                ? windows[0]
                : null;
            return new SetupTrace(traces, windows, agreedTrace, agreedWindow);
        }
    }

    /// <summary>
    /// Uretilmis yuzeyler tek-kume modelini tasir (J1 rev2): set_count + key_sets
    /// her satirda. Her satir kendi evidence_at'ini tasir, derived_from en
    /// eski kanit zamanidir. Kanit zamani OLMAYAN hucre backfill'i KIRAR -- kanitsiz
    /// hucre urun verisine yazilmaz.
    /// </summary>
    public static string ToBackfillJson(IReadOnlyList<DerivedCell> cells, string derivedBy)
    {
        var withoutEvidence = cells.Where(c => c.EvidenceAt == null).Select(Label).ToList();
        if (withoutEvidence.Count > 0)
        {
            throw new InvalidOperationException(
                "kanit tarihi bilinmeyen hucre backfill'e yazilmaz (kosum kaydinda startedUtc yok): " + string.Join(", ", withoutEvidence));
        }

        var backfill = new
        {
            derived_from = cells.Count == 0 ? (DateTimeOffset?)null : cells.Min(c => c.EvidenceAt)!.Value,
            derived_by = derivedBy,
            generated_note = "TURETILMIS -- elle duzenlemeyin; kaynak kosum kumelerinden yeniden uretilir (debt K13).",
            rows = cells.Select(c => new
            {
                model_key = c.ModelKey,
                axis = c.Axis,
                topology = c.Topology,
                reasoning = c.Reasoning,
                result_class = c.ResultClass,
                score_text = c.ScoreText,
                evidence_ref = c.EvidenceRef,
                source_run_set = c.SourceRunSet,
                run_count = c.RunCount,
                set_count = c.SetCount,
                key_sets = c.SourceRunSets != null && c.SourceRunSets.Count > 0 ? string.Join(" · ", c.SourceRunSets) : null,
                disk_config_hash = c.DiskConfigHash,
                detail = string.IsNullOrWhiteSpace(c.Detail) ? null : c.Detail,
                score_note = CodedNoteJson.ToJson(c.ScoreNote),
                detail_note = string.IsNullOrWhiteSpace(c.Detail) ? null : CodedNoteJson.ToJson(c.DetailNote),
                evidence_at = c.EvidenceAt,
            }),
        };
        return JsonSerializer.Serialize(backfill, new JsonSerializerOptions { WriteIndented = true });
    }

    // Kume-bazli parcalar esnek kompozisyona: her kume icin etiket + sinif ("sets")
    // ve skor notu ("scores").
    private static List<(string SectionKey, CodedNote Note)> SetParts(IReadOnlyList<DerivedCell> cells) =>
        cells.SelectMany(c => new (string, CodedNote)[]
        {
            ("sets", CodedNote.Of("probe.register.set", Label(c) + ": " + c.ResultClass, ("label", Label(c)), ("resultClass", c.ResultClass))),
            ("scores", c.ScoreNote ?? CodedNote.Of("probe.register.text", c.ScoreText, ("text", c.ScoreText))),
        }).ToList();

    /// <summary>
    /// Kume skorlarinin birlesik notu: duz metin + kume-bazli parcalar.
    /// </summary>
    private static CodedNote SetsNote(string perSet, List<(string SectionKey, CodedNote Note)> setParts) =>
        CodedNote.Compose(
            perSet,
            CodedNote.Of("probe.score.register.sets", perSet),
            setParts.ToArray());
}
