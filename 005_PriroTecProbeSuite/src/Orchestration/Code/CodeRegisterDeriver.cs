using PriroTec.ProbeSuite.Orchestration.Cli;

namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>
///     Bir kosum kumesini kayit hucresine turetir: kosum kayitlari okunur, skorlanir, eksen ozeti
///     cikarilir ve tek bir <see cref="DerivedCell"/> uretilir. Kume tek model ve tek corpusId
///     tasimak zorundadir.
/// </summary>
public static class CodeRegisterDeriver
{
    /// <summary>
    ///     Bir runSetDir'i tek hucreye turetir. Kosum yoksa null dondurur; birden fazla model veya
    ///     corpusId tasiyan kume reddedilir.
    /// </summary>
    public static DerivedCell? Derive(string runSetDir, CodeTaskScenario scenario, string evidenceRef)
    {
        var dirs = CodeRunRecordStore.Discover(runSetDir);
        if (dirs.Count == 0) return null;
        var models = CodeRunRecordStore.ModelKeys(runSetDir);
        if (models.Count != 1)
            throw new InvalidOperationException(
                $"{runSetDir}: kosum kumesi {models.Count} farkli model tasiyor -- tek hucreye turetilemez.");
        // Korpus surumu ayni-set siniri: farkli corpusId'li kosumlar farkli cetvellere baglidir --
        // tek hucreye turetilemez.
        var corpusIds = CodeRunRecordStore.CorpusIds(runSetDir);
        if (corpusIds.Count > 1)
            throw new InvalidOperationException(
                $"{runSetDir}: kosum kumesi {corpusIds.Count} farkli corpusId tasiyor " +
                $"({string.Join(", ", corpusIds.OrderBy(c => c, StringComparer.Ordinal))}) -- " +
                "farkli korpus surumleri tek hucreye turetilemez, cetvel degismis olur.");

        var reports = CodeRunRecordStore.LoadAll(runSetDir, scenario);
        var axis = CodeAxisRunner.Summarize(reports, runSetDir, scenario);
        return new DerivedCell(
            models.Single(), "kabiliyet/kod", scenario.Topology, "unknown",
            RegisterClass(axis.Outcome), axis.ScoreText, evidenceRef, runSetDir, reports.Count,
            axis.Detail, 1, null, null, CliEnvironmentRecord.ReadDiskConfigHash(runSetDir),
            CliEnvironmentRecord.ReadEffectiveContextLength(runSetDir),
            axis.ScoreNote, axis.DetailNote,
            RunEvidenceTime.Latest(dirs.Select(d => Path.Combine(d, "run.json"))));
    }

    /// <summary>Ayni-set hucreleri birlestirir (senaryo kimligi basina tek satir).</summary>
    public static IReadOnlyList<DerivedCell> Reconcile(IReadOnlyList<DerivedCell> perSetCells) =>
        RegisterSetReconciler.Reconcile(perSetCells);

    /// <summary>Turetilen hucreleri geri doldurma belgesi olarak serilestirir.</summary>
    public static string ToBackfillJson(IReadOnlyList<DerivedCell> cells) =>
        RegisterSetReconciler.ToBackfillJson(cells, "probe-suite ccode-derive (T#886 F4)");

    /// <summary>Birden fazla kosum kumesini turetip ortak hucrelere birlestirir.</summary>
    public static IReadOnlyList<DerivedCell> DeriveAll(IReadOnlyList<string> runSetDirs, CodeTaskScenario scenario,
        string evidenceRef) =>
        Reconcile(runSetDirs.Select(dir => Derive(dir, scenario, evidenceRef)).OfType<DerivedCell>().ToList());

    internal static string RegisterClass(RunbookOutcomeClass outcome) =>
        RegisterOutcomeClasses.From(outcome);
}
