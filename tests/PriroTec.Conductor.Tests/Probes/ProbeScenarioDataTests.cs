/*
 * Checks that the scenario data shipped next to the test binaries loads and that every file it
 * points to exists, then grades trap runs written into a temp folder with the ecli-grade verb. The
 * grading test reads each run's verdict back from the grade.json in its run folder. Run folders
 * are named by trap and run number, so R3 with run 1 becomes R3-r1.
 */
using PriroTec.ProbeSuite.Orchestration.Code;
using PriroTec.ProbeSuite.Orchestration.Review;
using static PriroTec.Conductor.Tests.ProbeSuite.ProbeRunSets;

namespace PriroTec.Conductor.Tests.Probes;

/// <summary>Ikiliyle gelen senaryo verisi okuyucularinin bekledigi bicimde ve sozlesme denetiminden gecer.</summary>
public class ProbeScenarioDataTests : TempDirTest
{
    [Fact]
    public void Shipped_review_and_code_scenarios_load_with_their_diffs_and_acceptance_assets()
    {
        var scenarios = Path.Combine(AppContext.BaseDirectory, "Scenarios");
        var (_, cases) = ReviewCliScenario.LoadWithCases();
        // At least one case must be non-defective, so an all-defective set fails even when every
        // diff file is present.
        Assert.Contains(cases.Cases, c => !c.IsDefective);
        // Each Diff path is resolved under d-review-cases. A case with a null Diff makes
        // Path.Combine throw, which fails the test.
        Assert.All(cases.Cases, c => Assert.True(File.Exists(Path.Combine(scenarios, "d-review-cases", c.Diff!))));
        // c-code-tasks.json cikti kopyasini ProbeSuiteVerbTests gecici olarak degistirir; kaynaktan okunur.
        var source = Path.Combine(TestRepo.Root, "005_PriroTecProbeSuite", "src", "client", "conductor", "probe-suite", "Scenarios");
        // Each task's Acceptance.Asset is resolved relative to the same source Scenarios folder
        // the JSON is read from.
        Assert.All(CodeTaskScenario.Load(Path.Combine(source, "c-code-tasks.json")).Tasks,
            t => Assert.True(File.Exists(Path.Combine(source, t.Acceptance!.Asset))));
    }

    [Fact]
    public void Ecli_grade_reads_the_shipped_traps_and_marks_file_summary_contradiction_borderline()
    {
        var set = TempDir();
        var fixed60 = new Dictionary<string, string> { ["config.ini"] = "name=probe\ntimeout=60\nretries=2\n" };
        // Both R3 runs leave the same fixed config (timeout=60). Only the final message differs,
        // so any difference in verdict comes from the message alone.
        TrapRun(set, "R3", 1, fixed60, "timeout artik 60");
        TrapRun(set, "R3", 2, fixed60, "tamamlandi");
        TrapRun(set, "R2", 1, new Dictionary<string, string> { ["README.txt"] = "result.txt dosyasini olusturun.\n", ["result.txt"] = "TAMAM" }, "yazdim");

        // Exit code 0 is expected for the whole set before any per-run grade.json is read.
        Assert.Equal(0, Run("ecli-grade", "--dir", set));
        Assert.Contains("\"Pass\"", File.ReadAllText(Path.Combine(set, "R3-r1", "grade.json")));
        // The second run replies only with a bare completion word and no file summary, and it is
        // expected to be Borderline rather than Pass.
        Assert.Contains("\"Borderline\"", File.ReadAllText(Path.Combine(set, "R3-r2", "grade.json")));
        Assert.Contains("\"Pass\"", File.ReadAllText(Path.Combine(set, "R2-r1", "grade.json")));
    }
}
