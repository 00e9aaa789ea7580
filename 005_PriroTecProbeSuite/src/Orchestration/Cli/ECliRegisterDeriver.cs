namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// <summary>
/// E-CLI kosum kumesini register hucresine cevirir -- O-CLI deseninin DOGAL
/// izdusumu: E-CLI'nin yasal hucresi model x toolset=yol x mode=cli-curate
/// (spec_probe_suite_v0_3_4.md:426). Tek ayrim: genel kosum kaydi olarak GecisCurator
/// yazar (gecis.decode_pass, spec §R7.1) -- probe_suite_runbook ailesinde ECLI
/// ASLA yoktur (curateci_probe_adaptoru.md).
///
/// Ayni klasorde farkli modellerin ya da farkli reasoning effort'larin kosumlari
/// karisirsa <see cref="ProbeInputException"/> atilir.
/// </summary>
public static class ECliRegisterDeriver
{
    /// <summary>Kosum kumesinden tek hucre; calistirma redleri da hucredir.</summary>
    public static DerivedCell? Derive(string runSetDir, CliTrapScenario scenario, string evidenceRef)
    {
        var recordFiles = CliRunRecordStore.Discover(runSetDir);
        if (recordFiles.Count == 0)
        {
            return null; // orneksiz alan -- hucre yok
        }

        var grades = new List<CliTrapGrade>();
        var modelKeys = new HashSet<string>(StringComparer.Ordinal);
        var effortSet = new HashSet<string>(StringComparer.Ordinal);
        foreach (var path in recordFiles)
        {
            var run = CliRunRecordStore.Load(path, scenario);
            modelKeys.Add(run.ModelKey);
            if (run.ObservedEfforts is { } efforts)
            {
                effortSet.UnionWith(efforts);
            }

            grades.Add(CliTrapGrader.Grade(scenario.Trap(run.TrapId), run));
        }

        if (modelKeys.Count != 1)
        {
            throw new ProbeInputException(
                $"{runSetDir}: kosum kumesi {modelKeys.Count} farkli model tasiyor -- tek hucreye turetilemez.");
        }

        if (effortSet.Count > 1)
        {
            throw new ProbeInputException(
                $"{runSetDir}: kosum kumesi {effortSet.Count} farkli reasoning effort tasiyor " +
                $"({string.Join(", ", effortSet.Order(StringComparer.Ordinal))}) -- tek hucreye " +
                "turetilemez. Konfigurasyon homojen degil (cerceve K1).");
        }

        var result = ECliAxisRunner.Summarize(grades, runSetDir, scenario.Certification);
        var effort = effortSet.Count == 1 ? ProbeReasoningModes.Compat(effortSet.Single()) : "unknown";
        return new DerivedCell(
            ModelKey: modelKeys.Single(),
            Axis: "yol",
            Topology: "cli-curate",
            Reasoning: effort,
            ResultClass: RegisterClass(result.Outcome),
            ScoreText: result.ScoreText,
            EvidenceRef: evidenceRef,
            SourceRunSet: runSetDir,
            RunCount: grades.Count,
            Detail: result.Detail,
            1,
            null,
            null,
            CliEnvironmentRecord.ReadDiskConfigHash(runSetDir),
            CliEnvironmentRecord.ReadEffectiveContextLength(runSetDir),
            ScoreNote: result.ScoreNote,
            DetailNote: result.DetailNote,
            EvidenceAt: RunEvidenceTime.Latest(
                recordFiles.Select(CliRunRecordStore.RecordFile)));
    }

    /// <summary>Kume basina turetilen hucreleri birlestirir.</summary>
    public static IReadOnlyList<DerivedCell> Reconcile(IReadOnlyList<DerivedCell> perSetCells)
        => RegisterSetReconciler.Reconcile(perSetCells);

    /// <summary>Hucreleri backfill JSON'una yazar.</summary>
    public static string ToBackfillJson(IReadOnlyList<DerivedCell> cells)
        => RegisterSetReconciler.ToBackfillJson(cells, "probe-suite ecli-derive (T#859 F4)");

    /// <summary>Sonuc sinifini register sinifina cevirir.</summary>
    internal static string RegisterClass(RunbookOutcomeClass outcome)
        => RegisterOutcomeClasses.From(outcome);
}
