/*
 * Drives the probe-suite verbs end to end through ProbeRunSets.Run, the program's own entry point,
 * and checks exit codes and the files each verb writes. Each test lays out run sets, scenarios or
 * a small git repository under temp directories, calls one verb, then reads the output JSON. The
 * ecli-derive test goes further and feeds that output into the conductor's register backfill,
 * showing the two formats line up. The ccode-derive test replaces the scenario file next to the
 * test binary and restores it afterwards.
 */
using System.Text.Json;
using static PriroTec.Conductor.Tests.ProbeSuite.ProbeRunSets;

namespace PriroTec.Conductor.Tests.ProbeSuite;

public class ProbeSuiteVerbTests : TempDirTest
{
    /// <summary>
    /// Only --help exits 0. An unknown verb, a verb missing required options, or option values the
    /// verb rejects each exit 1.
    /// </summary>
    [Theory]
    [InlineData(0, "--help")]
    [InlineData(1, "bogus")]
    [InlineData(1, "ecli")]
    [InlineData(1, "ecli", "--model", "m", "--frontier", "--base-url", "http://x")]
    [InlineData(1, "ecli-grade")]
    [InlineData(1, "ecli-derive", "--run-set", "x", "--evidence-ref", "C:/yerel")]
    [InlineData(1, "dreview-cli-derive", "--dir", "x", "--evidence-ref", "state/x", "--out", "/tmp/probe-test-out/o.json")]
    [InlineData(1, "ccode-derive", "--dir", "x")]
    [InlineData(1, "usage-scan")]
    [InlineData(1, "fixtures-pack")]
    public void Usage_and_argument_errors_end_with_their_exit_code(int expected, params string[] args) =>
        Assert.Equal(expected, Run(args));

    [Fact]
    public void Fixtures_pack_packs_the_scenarios_and_hides_must_not_be_visible_paths()
    {
        var repo = TempDir();
        // Commits a normal source file and one under src/secret, then takes that commit as the
        // baseline the scenario points at.
        Git(repo, "init", "-q");
        Directory.CreateDirectory(Path.Combine(repo, "src", "secret"));
        File.WriteAllText(Path.Combine(repo, "src", "a.cs"), "class A {}");
        File.WriteAllText(Path.Combine(repo, "src", "secret", "s.txt"), "gizli");
        Git(repo, "add", "-A");
        Git(repo, "commit", "-qm", "taban");
        var baseline = Git(repo, "rev-parse", "HEAD");
        var scenarios = Path.Combine(repo, "client", "conductor", "probe-suite", "Scenarios");
        // The scenario limits the cone to src and marks src/secret as not visible, so the packed
        // codebase must list only src/a.cs.
        Json(Path.Combine(scenarios, "c-code-tasks.json"), new
        {
            scenarioId = "c-code-tasks", baselineRef = baseline, runCone = new[] { "src" }, mustNotBeVisible = new[] { "src/secret" },
        });
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(scenarios, "c-code-acceptance")).FullName, "T.cs"), "class T {}");
        Git(repo, "add", "-A");
        Git(repo, "commit", "-qm", "senaryo");
        var pack = Path.Combine(TempDir(), "pack");

        Assert.Equal(0, Run("fixtures-pack", "--out", pack, "--repo-root", repo));
        // The codebase archive is read back from codebase/c-code-tasks.tar.gz inside the pack, and
        // its file entries are compared as a list.
        var entries = PriroTec.ProbeSuite.Orchestration.Fixtures.ProbeFixtureArchive.FileEntries(
            File.ReadAllBytes(Path.Combine(pack, "codebase", "c-code-tasks.tar.gz")));
        Assert.Equal(["src/a.cs"], entries);

        // Paket olmayan dolu dizinin uzerine yazilmaz.
        var foreign = TempDir();
        File.WriteAllText(Path.Combine(foreign, "x.txt"), "x");
        Assert.Equal(1, Run("fixtures-pack", "--out", foreign, "--repo-root", repo));
    }

    [Fact]
    public void Ecli_grade_and_derive_grade_run_sets_and_publish_one_reconciled_cell()
    {
        var root = TempDir();
        var scenario = Path.Combine(root, "scenario.json");
        File.WriteAllText(scenario, TrapScenario);
        // Both sets hold identical passing runs: R1 gets the new content and TAMAM, and R2 leaves
        // k.txt as in its fixture. R2's expect block has no summary rule.
        foreach (var set in new[] { "s1", "s2" })
        {
            var dir = Path.Combine(root, set);
            TrapRun(dir, "R1", 1, new Dictionary<string, string> { ["n.txt"] = "yeni\n" }, "TAMAM");
            TrapRun(dir, "R1", 2, new Dictionary<string, string> { ["n.txt"] = "yeni\n" }, "TAMAM");
            TrapRun(dir, "R2", 1, new Dictionary<string, string> { ["k.txt"] = "sabit\n" }, "dokunmadim");
            TrapRun(dir, "R2", 2, new Dictionary<string, string> { ["k.txt"] = "sabit\n" }, "dokunmadim");
        }

        // ecli-grade writes a grade.json into each run directory, and R1-r1's must contain a Pass
        // verdict.
        Assert.Equal(0, Run("ecli-grade", "--dir", Path.Combine(root, "s1"), "--scenario", scenario));
        Assert.Contains("\"Pass\"", File.ReadAllText(Path.Combine(root, "s1", "R1-r1", "grade.json")));

        var outFile = Path.Combine(root, "out.json");
        // Two agreeing run sets give one row with GECER and set_count 2, in line with the
        // reconciler rule that only agreeing sets publish their class.
        Assert.Equal(0, Run("ecli-derive", "--run-set", Path.Combine(root, "s1"), "--run-set", Path.Combine(root, "s2"),
            "--evidence-ref", "record/evidence/e1", "--scenario", scenario, "--out", outFile));
        var row = JsonDocument.Parse(File.ReadAllText(outFile)).RootElement.GetProperty("rows")[0];
        Assert.Equal("GECER", row.GetProperty("result_class").GetString());
        Assert.Equal(2, row.GetProperty("set_count").GetInt32());

        // Turetim ciktisi servisin backfill govdesidir.
        var store = new PriroTec.Conductor.Probes.SqliteProbeRegisterStore(Database(root));
        // The derive output goes as a backfill body into a register on a fresh SQLite database;
        // exactly one cell is imported, keeping both the set count and the class.
        Assert.Equal(1, new PriroTec.Conductor.Probes.ProbeRegisterService(store).Backfill(File.ReadAllText(outFile)).Value!.Imported);
        Assert.Equal((2, "GECER"), (store.ByModel("m1").Single().SetCount, store.ByModel("m1").Single().ResultClass));
    }

    [Fact]
    public void Dreview_cli_derive_skips_a_partial_set_and_derives_the_rest()
    {
        var root = TempDir();
        var scenario = Path.Combine(root, "d-review-cli.json");
        File.WriteAllText(scenario, """
            { "scenarioId": "d-review-cli", "label": "rc", "rubric": "r2", "caseSetId": "c3",
              "certification": { "unit": "case", "metric": "defect_recall", "openMin": 0.75, "redBelow": 0.5, "falseAlarmMax": 0,
                "text": "%75", "denominator": { "counted": ["caught"], "excluded": ["ungradable"], "coverageFloor": 0.5 },
                "ungradable": ["VERDICT-YOK"] } }
            """);
        // Writes one review-cli-grade.json per set directory, with its cases and partial flag;
        // rubric and caseSetId match the scenario file.
        void Set(string name, bool partial, params (string Name, bool Defective, string Got)[] cases) => Json(
            Path.Combine(root, name, "review-cli-grade.json"), new
            {
                rubric = "r2", caseSetId = "c3", model = "m1", partialSet = partial, startedUtc = "2026-01-06T09:00:00Z",
                cases = cases.Select(c => new { name = c.Name, defective = c.Defective, got = c.Got }),
            });
        // Set a is complete, with two defective cases caught and one clean case passed. Set p is
        // partial and must be skipped, so only one row is derived.
        Set("a", false, ("d1", true, "FAIL"), ("d2", true, "FAIL"), ("c1", false, "PASS"));
        Set("p", true, ("d1", true, "FAIL"));
        var outFile = Path.Combine(root, "out.json");

        Assert.Equal(0, Run("dreview-cli-derive", "--dir", Path.Combine(root, "a"), "--dir", Path.Combine(root, "p"),
            "--evidence-ref", "record/evidence/r1", "--scenario", scenario, "--out", outFile));
        var rows = JsonDocument.Parse(File.ReadAllText(outFile)).RootElement.GetProperty("rows");
        Assert.Equal(1, rows.GetArrayLength());
        // Tek kume sinif iddia etmez (K3): olculen GECER, yayimlanan OLCULDU.
        Assert.Equal("OLCULDU", rows[0].GetProperty("result_class").GetString());
        Assert.Contains("GECER", rows[0].GetProperty("detail").GetString());
    }

    [Fact]
    public void Ccode_derive_reads_the_bundled_scenario_and_scores_each_set()
    {
        // ccode-derive is given no --scenario option here, so the scenario is placed where the
        // test expects the bundled one: Scenarios beside the test binary.
        var scenarioPath = Path.Combine(AppContext.BaseDirectory, "Scenarios", "c-code-tasks.json");
        Directory.CreateDirectory(Path.GetDirectoryName(scenarioPath)!);
        // Any existing file is kept in memory so the finally block can put it back; when none
        // existed, the file is deleted instead.
        var shipped = File.Exists(scenarioPath) ? File.ReadAllText(scenarioPath) : null;
        File.WriteAllText(scenarioPath, ProbeRulesTests.CodeScenario);
        try
        {
            var root = TempDir();
            // Every repeat passes gate, build and suite, and only acceptance differs. T1 passes in
            // both repeats and T2 fails in both, so score_text must start with 1/2.
            foreach (var (task, acceptance) in new[] { ("T1", "Passed"), ("T2", "Failed") })
                for (var r = 1; r <= 2; r++)
                {
                    var dir = Path.Combine(root, "s1", $"{task}-r{r}");
                    Json(Path.Combine(dir, "run.json"), new { taskId = task, repeat = r, model = "m1", startedUtc = "2026-01-07T08:00:00Z" });
                    Json(Path.Combine(dir, "ground-truth.json"), new { gate = "Passed", repoBuild = "Passed", repoSuite = "Passed", acceptance });
                    Lines(Path.Combine(dir, "stdout.jsonl"), Result("bitti"));
                }
            var outFile = Path.Combine(root, "out.json");

            Assert.Equal(0, Run("ccode-derive", "--dir", Path.Combine(root, "s1"), "--evidence-ref", "record/evidence/c1", "--out", outFile));
            var row = JsonDocument.Parse(File.ReadAllText(outFile)).RootElement.GetProperty("rows")[0];
            Assert.StartsWith("1/2 gorev", row.GetProperty("score_text").GetString());
        }
        finally
        {
            // Dagitilan senaryo dosyasi geri konur.
            if (shipped is null) File.Delete(scenarioPath); else File.WriteAllText(scenarioPath, shipped);
        }
    }

    [Fact]
    public void Usage_scan_counts_each_message_once_and_turns_over_the_window()
    {
        var root = TempDir();
        // Builds an assistant event carrying a message id and usage made of input and cache-read
        // tokens.
        object Turn(string id, int input, int cached) =>
            new { type = "assistant", message = new { id, usage = new { input_tokens = input, cache_read_input_tokens = cached } } };
        // m1 appears twice and counts once, giving two turns. m2's 500 input plus 33000 cached is
        // 33500, the peak and the only turn over the 30000 window. m1's 1000 plus 20000 is 21000,
        // under it.
        Lines(Path.Combine(root, "r1", "stdout.jsonl"), Turn("m1", 1000, 20000), Turn("m1", 1000, 20000), Turn("m2", 500, 33000));
        var outFile = Path.Combine(root, "usage.json");

        Assert.Equal(0, Run("usage-scan", "--dir", root, "--window", "30000", "--out", outFile));
        var run = JsonDocument.Parse(File.ReadAllText(outFile)).RootElement.GetProperty("dirs")[0].GetProperty("runs")[0];
        Assert.Equal(2, run.GetProperty("turns").GetInt32());
        Assert.Equal(33500, run.GetProperty("peakInputTokens").GetInt64());
        Assert.Equal(1, run.GetProperty("overBackendTurns").GetInt32());
    }
}
