/*
 * Turns two or more finished probe runs of the same model into register cells for one measurement
 * axis, then publishes them. Derive validates the axis and evidence reference, picks a per-axis
 * deriver, cleans the run ids and loads the runs. It then asks the deriver for one cell per run's
 * evidence directory. A run that yields no cell is reported as a problem instead of aborting, but
 * fewer than two derived cells rejects the request. Publish reconciles the per-set cells, stamps
 * each with an evidence time, imports them under the "derive" source and returns views alongside
 * the import counts.
 */
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.Orchestration.Cli;
using PriroTec.ProbeSuite.Orchestration.Review;
namespace PriroTec.Conductor.Probes
{
    /// <summary>
    /// Bitmis set(ler)den matris HUCRESI turetir.
    /// Hucreler dogrudan roller × aksenlere yazilmaz: once burada PERSIST kanitinin uzerine TURETILIR, SONRA yayin yolu
    /// (ProbeRegisterBackfillImporter) yazar.
    /// </summary>
    public sealed class ProbeDeriveService
    {
        /// <summary>
        /// Source tag passed to the importer and stored on each register cell built by
        /// ToRegisterCell.
        /// </summary>
        public const string DeriveSource = "derive";
        private IProbeRunStore runStore;
        private IProbeRegisterStore registerStore;
        public ProbeDeriveService(IProbeRunStore runStore, IProbeRegisterStore registerStore)
        {
            this.runStore = runStore;
            this.registerStore = registerStore;
        }
        /// <summary>
        /// Used only by EvidenceDirFor to read a run's evidence path map.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

        /// <summary>
        /// Used only to list axes in the not-derivable message, so it has to name the same axes
        /// that DeriverFor handles.
        /// </summary>
        private static readonly string[] DerivableAxes = { "kabiliyet/review", "yol" };
        public ProbeOutcome<DeriveReportView> Derive(DeriveRegisterBody body)
        {
            // A blank axis falls back to the review axis; any other value is normalized before all
            // later comparisons.
            string axis = string.IsNullOrWhiteSpace(body.Axis) ? "kabiliyet/review" : PriroTec.ProbeSuite.Orchestration.MeasurementAxisIds.Normalize(body.Axis);
            // ResolveDeriver returns null only after it has set a non-null deriver, which is why
            // deriveSet is dereferenced with ! further down.
            if (ResolveDeriver(axis, body, out DeriveSet? deriveSet) is { } bad) {
                return bad;
            }

            // Ids are trimmed before de-duplication, so [" r1", "r1", "", "r2"] becomes [r1, r2];
            // duplicates and blanks do not count toward the two-set minimum.
            List<string> runIds = body.RunIds is { Count: > 0 }
                ? body.RunIds.Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim()).Distinct(StringComparer.Ordinal).ToList()
                : new List<string>();
            if (runIds.Count < 2)
            {
                return ProbeErrors.TwoSetsRequired(axis, runIds.Count);
            }

            var runs = new List<ProbeRunRecord>();
            // Stops at the first missing run or screen run, or at a model mismatch, before any
            // evidence is read from disk.
            if (LoadRuns(runIds, runs) is { } missing) {
                return missing;
            }

            (List<PriroTec.ProbeSuite.Orchestration.DerivedCell> perSet, List<string> problems) = DeriveSets(runs, axis, deriveSet!);
            // Runs without usable evidence only add problems. With three runs and one failing, two
            // cells still pass here, but with one success out of three the request is rejected
            // with the collected problems attached.
            if (perSet.Count < 2) {
                return ProbeRejection.Invalid(
                    "probe.derive.failed",
                    ConductorMessages.Text("probe.derive.failed", ("derived", perSet.Count), ("total", runs.Count)),
                    new { problems });
            }

            // Keyed by run id, which is the SetLabel each derived cell receives, so that Publish
            // can look up an evidence time per source set.
            var evidenceAt = runs.ToDictionary(r => r.Id, EvidenceAt, StringComparer.Ordinal);

            return Publish(perSet, problems, evidenceAt);
        }
        /// <summary>
        /// Falls back to the last update time for runs that have no completion time.
        /// </summary>
        private static DateTimeOffset EvidenceAt(ProbeRunRecord run) => run.CompletedAt ?? run.UpdatedAt;

        /// <summary>
        /// Also reachable within the assembly with caller-built cells. Any cell whose source sets
        /// have no entry in evidenceAtBySet makes EvidenceAtOf throw, which aborts the whole
        /// publish.
        /// </summary>
        internal DeriveReportView Publish(List<DerivedCell> perSet, List<string> problems, IReadOnlyDictionary<string, DateTimeOffset> evidenceAtBySet)
        {
            BackfillReport report;
            var reconciled = PriroTec.ProbeSuite.Orchestration.RegisterSetReconciler.Reconcile(perSet);
            // Register cells are built in the same order as reconciled, and the Zip below relies
            // on that order to pair each view with its cell.
            var cells = reconciled.Select(c => ToRegisterCell(c, EvidenceAtOf(c, evidenceAtBySet))).ToList();
            // The counts come from the importer. Candidates lists every reconciled cell, imported
            // or not, together with what RolePinDeriver.Published reports for its cell.
            report = new ProbeRegisterBackfillImporter(registerStore).Import(cells, DeriveSource);
            var importedCount = report.Imported;
            var skipped = report.Skipped;
            var refusedTraceless = report.RefusedTraceless;
            var refusedDemotion = report.RefusedDemotion;
            var candidates = new List<DerivedCellView>();
            candidates.AddRange(reconciled.Zip(cells, (c, cell) => new DerivedCellView(
                c.ModelKey, c.Axis, c.Topology, c.Reasoning, c.ResultClass, c.ScoreText,
                c.SetCount, c.SourceRunSets, c.DiskConfigHash, c.Detail, RolePinDeriver.Published(cell))
            {
                ScoreCode = cell.Score?.Code, ScoreParams = cell.Score?.Params, ScoreParts = cell.ScoreParts,
                DetailCode = cell.DetailCoded?.Code, DetailParams = cell.DetailCoded?.Params, DetailParts = cell.DetailParts,
            }));
            return new DeriveReportView(
                importedCount, skipped, refusedTraceless, refusedDemotion, candidates, problems);
        }

        /// <summary>
        /// Derives one set directory and returns a cell, or null together with the reasons it could
        /// not.
        /// </summary>
        private delegate (PriroTec.ProbeSuite.Orchestration.DerivedCell? Cell, IReadOnlyList<string> Problems) DeriveSet(string runSetDir);

        /// <summary>
        /// Scenario files are loaded once here, before any run is touched, and the returned closure
        /// reuses them for every set; an axis that is not handled yields null.
        /// </summary>
        private static DeriveSet? DeriverFor(string axis, string? evidenceRef)
        {
            if (PriroTec.ProbeSuite.Orchestration.MeasurementAxisIds.SameAxis(axis, "kabiliyet/review"))
            {
                var scenario = ReviewCliScenario.Load();
                // The review deriver reports its problems through its out parameter.
                return dir => (ReviewCliRegisterDeriver.Derive(dir, scenario, evidenceRef, out var problems), problems);
            }

            if (PriroTec.ProbeSuite.Orchestration.MeasurementAxisIds.SameAxis(axis, "yol"))
            {
                var scenario = CliTrapScenario.Load();
                string[] noProblems = Array.Empty<string>();
                return dir =>
                {
                    // A ProbeInputException from one set becomes that set's problem, so the
                    // remaining sets are still derived.
                    try
                    {
                        return (ECliRegisterDeriver.Derive(dir, scenario, evidenceRef), noProblems);
                    }
                    catch (ProbeInputException ex)
                    {
                        IReadOnlyList<string> problems = new[] { ex.Message };
                        return (null, problems);
                    }
                };
            }

            return null;
        }

        private static ProbeRejection? ResolveDeriver(string axis, DeriveRegisterBody body, out DeriveSet? deriveSet)
        {
            deriveSet = null;
            // Checks run in order: retired axis, then a volatile evidence reference, then scenario
            // loading. The first check that fails decides the rejection.
            if (PriroTec.ProbeSuite.Orchestration.MeasurementAxisIds.IsRetired(axis))
            {
                return ProbeErrors.AxisRetired(new[] { axis }, ConductorMessages.Text("probe.axis.retired#part.what.cell"));
            }
            if (PriroTec.ProbeSuite.Orchestration.EvidenceRefPolicy.IsVolatile(body.EvidenceRef))
            {
                return ProbeErrors.EvidenceRefRequired(
                    body.EvidenceRef!,
                    ConductorMessages.Text("probe.evidence.ref.required#derive", ("expectation", ProbeErrors.EvidenceExpectation)));
            }
            // Only exceptions that ExpectedFailures accepts become a scenario-unreadable
            // rejection; any other exception propagates to the caller.
            try
            {
                deriveSet = DeriverFor(axis, body.EvidenceRef);
            }
            catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
            {
                // Turetme senaryosu yolu yanlis/bozuk.
                return ProbeErrors.ScenarioUnreadable(ex.Message);
            }
            if (deriveSet is null)
            {
                return ProbeRejection.Invalid(
                    "probe.axis.not.derivable",
                    ConductorMessages.Text(
                        "probe.axis.not.derivable",
                        ("axis", axis),
                        ("derivable", string.Join(", ", DerivableAxes))));
            }
            return null;
        }

        private ProbeRejection? LoadRuns(List<string> runIds, List<ProbeRunRecord> runs)
        {
            foreach (string id in runIds)
            {
                ProbeRunRecord? run = runStore.Get(id);
                if (run is null)
                {
                    return ProbeErrors.RunNotFound(id);
                }
                if (ProbeRunKinds.IsScreen(run.Kind))
                {
                    // SCREEN KOSUSU bir MATRIS HUCRESI DEGILDIR.
                    return ProbeRejection.Invalid(
                        "probe.screen.run.not.derivable",
                        ConductorMessages.Text("probe.screen.run.not.derivable"),
                        new { runId = id, kind = run.Kind });
                }
                runs.Add(run);
            }
            var models = runs.Select(r => r.ModelKey).Distinct(StringComparer.Ordinal).ToList();
            if (models.Count > 1)
            {
                // ONCE, daha ucuz adimda karar ver DISKE DOKUNMADAN once; boylece model uyusmazligi
                // egri turetici tarafindan gizlenmez.
                return ProbeRejection.Invalid("probe.derive.model.mismatch", ConductorMessages.Text("probe.derive.model.mismatch"), new { models });
            }
            return null;
        }

        private static (List<PriroTec.ProbeSuite.Orchestration.DerivedCell> PerSet, List<string> Problems) DeriveSets(List<ProbeRunRecord> runs, string axis, DeriveSet deriveSet)
        {
            var perSet = new List<PriroTec.ProbeSuite.Orchestration.DerivedCell>();
            var problems = new List<string>();
            foreach (ProbeRunRecord run in runs)
            {
                // When a run has no evidence path for this axis, a problem is recorded with the
                // run's lower-cased status and the run is skipped.
                string? dir = EvidenceDirFor(run, axis);
                if (dir is null) {
                    problems.Add(ConductorMessages.Text(
                        "probe.derive.set.problem#no.evidence",
                        ("runId", run.Id),
                        ("axis", axis),
                        ("status", run.Status.ToString().ToLowerInvariant())));
                    continue;
                }
                (PriroTec.ProbeSuite.Orchestration.DerivedCell? cell, IReadOnlyList<string> setProblems) = deriveSet(dir);
                if (cell is null) {
                    // Deriver problems are prefixed with the run id, as in "r2: ...". An empty
                    // problem list gets a generic no-record message that names the directory
                    // instead.
                    problems.AddRange(setProblems.Count > 0 ? setProblems.Select(p => $"{run.Id}: {p}") : new[] { ConductorMessages.Text(
                        "probe.derive.set.problem#no.record",
                        ("runId", run.Id),
                        ("axis", axis),
                        ("dir", dir)) });
                } else {
                    // SetLabel is overwritten with the run id, which is the key EvidenceAtOf later
                    // uses to look up evidence times.
                    perSet.Add(cell with { SetLabel = run.Id });
                }
            }
            return (perSet, problems);
        }
        private static string? EvidenceDirFor(ProbeRunRecord run, string axis)
        {
            if (string.IsNullOrWhiteSpace(run.EvidencePathsJson))
            {
                return null;
            }
            try
            {
                // Expects a flat object that maps axis ids to paths. A value that is not a string
                // throws JsonException and is handled like malformed JSON.
                var paths = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(run.EvidencePathsJson, Json);
                if (paths is null)
                {
                    return null;
                }
                // The first key naming the same axis with a non-blank path wins; later matches are
                // ignored.
                foreach ((string key, string value) in paths)
                {
                    if (PriroTec.ProbeSuite.Orchestration.MeasurementAxisIds.SameAxis(key, axis) && !string.IsNullOrWhiteSpace(value))
                    {
                        return NormalizeToSetDir(value);
                    }
                }
            }
            catch (System.Text.Json.JsonException)
            {
                // Bozuk JSON: kosu boylece elenir; geri kalanlar indirilebilir kalir.
            }
            return null;
        }
        private static string NormalizeToSetDir(string evidencePath)
        {
            // A path to an existing file resolves to its folder, so /ev/set1/out.json gives
            // /ev/set1. Directories and paths that do not exist are returned unchanged.
            if (!File.Exists(evidencePath))
            {
                return evidencePath;
            }
            return Path.GetDirectoryName(evidencePath) ?? evidencePath;
        }
        private static DateTimeOffset EvidenceAtOf(PriroTec.ProbeSuite.Orchestration.DerivedCell cell, IReadOnlyDictionary<string, DateTimeOffset> evidenceAtBySet)
        {
            // Source sets with no known time are skipped, and the cell takes the latest of the
            // remaining times. For example, r1 at 10:00 and r2 at 11:00 gives 11:00.
            var known = (cell.SourceRunSets ?? Array.Empty<string>()).Where(evidenceAtBySet.ContainsKey).Select(s => evidenceAtBySet[s]).ToList();
            if (known.Count <= 0) {
                throw new InvalidOperationException($"turetilen hucrenin kumelerinin kanit tarihi yok: {string.Join(", ", cell.SourceRunSets ?? Array.Empty<string>())}"); }
            return known.Max();
        }
        /// <summary>
        /// Source sets are joined with " · ", and an empty set list or blank detail is stored as
        /// null. The score and detail notes are attached afterwards through WithNotes.
        /// </summary>
        private static ProbeRegisterCell ToRegisterCell(PriroTec.ProbeSuite.Orchestration.DerivedCell c, DateTimeOffset at)
            => new ProbeRegisterCell(c.ModelKey, c.Axis, c.Topology, c.Reasoning, c.ResultClass, c.ScoreText, c.EvidenceRef, null, DeriveSource, c.DiskConfigHash, at, c.SetCount, c.SourceRunSets is { Count: > 0 } ? string.Join(" · ", c.SourceRunSets) : null, string.IsNullOrWhiteSpace(c.Detail) ? null : c.Detail)
                .WithNotes(c.ScoreNote, c.DetailNote);
    }
}
