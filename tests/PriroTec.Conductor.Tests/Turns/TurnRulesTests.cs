/*
 * Covers the rules turns rely on. Pure rules are called directly, and carriage measurement runs
 * over a ledger on a fresh database with a fake git runner whose exit code the test picks. The
 * acceptance gate and roster tests start a full conductor host on the temp folder, with a separate
 * worktree root, and resolve their services from a scope.
 */
using Microsoft.Extensions.DependencyInjection;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Tests.Turns;

// turlarin dayandigi kurallar: bagimlilik tasinmasi, kod ureten is, is turu asamasi, korunan agac, izin katmani, kabul kapisi
public class TurnRulesTests : TempDirTest
{
    /// <summary>
    /// Each call builds the schema in the temp folder and returns a ledger over it.
    /// </summary>
    SqliteTurnLedger Ledger()
    {
        var factory = Database(dir);
        return new SqliteTurnLedger(factory);
    }

    /// <summary>
    /// Exit 0 means Ancestor, 128 means it could not be measured, and exit 1 means NotCarried
    /// unless resolvesPhase 2 is given, which makes it Resolving.
    /// </summary>
    [Theory]
    [InlineData(0, null, "Ancestor")]
    [InlineData(128, null, "Unmeasured")]
    [InlineData(1, 2, "Resolving")]
    [InlineData(1, null, "NotCarried")]
    public async Task Carriage_ClassifiesTheDependencyCommit(int ancestorExit, int? resolvesPhase, string kind)
    {
        // Every git call gets the given exit code, so the classification rests on that code alone.
        var carriage = new TurnCarriage(Ledger(), (_, _, _) => Task.FromResult(new ProcessResult(ancestorExit, "", "boom")));

        var link = await carriage.MeasureAsync(7, 3, resolvesPhase, 2, "abc123", dir, default);

        Assert.Equal(kind, link.Kind.ToString());
        // Only Ancestor and Resolving count as carried.
        Assert.Equal(kind is "Ancestor" or "Resolving", link.IsCarried);
    }

    /// <summary>
    /// The comparison ignores case and surrounding spaces: code or no work type produces code,
    /// while review, closure and analysis do not.
    /// </summary>
    [Theory]
    [InlineData("code", true)]
    [InlineData(null, true)]
    [InlineData("Review", false)]
    [InlineData("closure", false)]
    [InlineData(" analysis ", false)]
    public void ChangeProduction_OnlyReadingWorkProducesNoCode(string? workType, bool produces) =>
        Assert.Equal(produces, ChangeProduction.ProducesCode(workType));

    // is turunun profili asamadan secilir: kabul inceleme, giris analiz; baska asama reddedilir
    [Fact]
    public void IssueStage_SelectsTheWorkTypeOfItsProfile()
    {
        Assert.Equal(["review", "analysis"], new[] { "acceptance", "intake" }.Select(TurnIssueProfile.WorkTypeOf));
        // closure is not a known stage and throws with this code.
        Assert.Equal("turn.issue.work.stage.unknown", Assert.Throws<ConductorException>(() => TurnIssueProfile.WorkTypeOf("closure")).Code);
    }

    [Fact]
    public void ResolutionTarget_KeepsOnlyItsOwnConflictedTree()
    {
        // An open resolution on lane /w/lane with one conflicted file and carried commit c2, which
        // matches the target's c2.
        var open = new PhaseResolution("p", 1, 3, 2, "c2", "b", "/w/lane", ["a.cs"], DateTimeOffset.UnixEpoch);
        TurnResolutionTarget Target(PhaseResolution? r) => new(2, "c2", "/repo", r, false);

        // The lane path is compared without regard to case.
        Assert.True(Target(open).KeepsTree("/W/LANE"));
        Assert.False(Target(open).KeepsTree("/w/other"));
        // With no conflicted files, a different carried commit or no resolution at all, the tree
        // is not kept.
        Assert.False(Target(open with { ConflictedFiles = [] }).KeepsTree("/w/lane"));
        Assert.False(Target(open with { CarriedCommit = "c3" }).KeepsTree("/w/lane"));
        Assert.False(Target(null).KeepsTree("/w/lane"));
    }

    // Kabul kapisi, fazin defterdeki alaniyla ve birlestirmenin degisiklikleriyle plani cozer; bacaklar baslar, kayit yazilir
    [Fact]
    public async Task AcceptGate_WritesTheRecordForAPhaseWithAnArea()
    {
        // Builds a repository whose manifest maps area app/mod to src with one dotnet-build step,
        // then edits src/a.cs on a lane branch and merges it into main with --no-ff. That makes
        // baseline, lane tip and merge three distinct commits; the step's target project is never
        // created in the repository.
        var repo = TempDir();
        Git(repo, "init", "-q", "-b", "main");
        Directory.CreateDirectory(Path.Combine(repo, "src"));
        File.WriteAllText(Path.Combine(repo, "worktree-scopes.json"),
            """{ "app/mod": { "cone": ["src"], "steps": [ { "kind": "dotnet-build", "target": "src/Yok.csproj" } ] } }""");
        File.WriteAllText(Path.Combine(repo, "src", "a.cs"), "// 1");
        Git(repo, "add", "-A");
        Git(repo, "commit", "-qm", "taban");
        var baseline = Git(repo, "rev-parse", "HEAD");
        Git(repo, "checkout", "-qb", "serit");
        File.WriteAllText(Path.Combine(repo, "src", "a.cs"), "// 2");
        Git(repo, "commit", "-qam", "T7 Faz 3: degisiklik");
        var lane = Git(repo, "rev-parse", "HEAD");
        Git(repo, "checkout", "-q", "main");
        Git(repo, "merge", "-q", "--no-ff", "-m", "kabul", "serit");
        var merge = Git(repo, "rev-parse", "HEAD");

        // The last argument gives the host its own worktree root under the temp folder.
        await TestHosts.RunConductorAsync(dir, async app =>
        {
            using var scope = app.Services.CreateScope();
            // This ledger row for task 7 phase 3 carries AreaKey app/mod, the same key as the
            // manifest entry.
            scope.ServiceProvider.GetRequiredService<ITurnLedger>().Record(new TurnLedgerEntry("D1", "T1", "s", "S1", "demo", 7, 3,
                "a", "wsl", "do", repo, "", "", DateTimeOffset.UtcNow, AreaSource: "own", AreaKey: "app/mod"));
            var gate = scope.ServiceProvider.GetRequiredService<TurnAcceptGate>();
            var ctx = new PhaseTaskContext(7, "demo", "app", "mod");
            var phase = new PhaseDetail(3, "Uygulama", "developer", "done", "mod", "code", "dotnet", ctx);

            var config = await gate.ResolveMergedConfigAsync(ctx, phase, repo, baseline, merge, default);
            await gate.StartAcceptGateAsync(config, ctx, phase, 3, "T7", repo, repo, lane, baseline, merge, null, [], default);

            // Each step is rendered as its kind and target joined by a space.
            Assert.Equal(["dotnet-build src/Yok.csproj"], config!.Steps);
            var builds = scope.ServiceProvider.GetRequiredService<BuildService>();
            // Exactly one accept record exists for 7/3; it is pinned to the merge commit, and its
            // build job carries the area key.
            var record = Assert.Single(builds.ListAccepts(7, 3));
            Assert.Equal(merge, record.Result.Commit);
            Assert.Equal("app/mod", builds.Get(record.Result.JobId!)!.Request.Area?.Key);
        }, "--Conductor:Worktree:Root=" + TempDir());
    }

    [Fact]
    public void PermissionDiagnosis_FirstLayerDecides_DenyBeforeAllow()
    {
        // Writes one settings layer to a file and returns the path that the diagnosis reports
        // back.
        string Layer(string name, string json)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, json);
            return path;
        }
        // The unparsable layer is skipped rather than failing the diagnosis.
        var broken = Layer("broken.json", "{ not json");
        var user = Layer("user.json", """{"permissions":{"allow":["Bash(ls *)"],"deny":["Bash(ls *)","Write"]}}""");
        var project = Layer("project.json", """{"permissions":{"allow":["Read"]}}""");

        // The user layer both allows and denies the rule, and deny wins; it comes before project,
        // so it decides.
        Assert.Equal((user, TurnPermissionRuleCheck.RuleVerdict.Denied), Verdict(TurnPermissionRuleCheck.Diagnose([broken, user, project], "Bash(ls *)")));
        // With project first, project is the first layer that names Read, so its allow decides.
        Assert.Equal((project, TurnPermissionRuleCheck.RuleVerdict.Allowed), Verdict(TurnPermissionRuleCheck.Diagnose([broken, project, user], "Read")));
        // No readable layer names Edit and the missing file is skipped, so the layer is none and
        // the verdict is Absent.
        Assert.Equal(("none", TurnPermissionRuleCheck.RuleVerdict.Absent), Verdict(TurnPermissionRuleCheck.Diagnose([user, Path.Combine(dir, "missing.json")], "Edit")));

        static (string, TurnPermissionRuleCheck.RuleVerdict) Verdict(TurnPermissionRuleCheck.Diagnosis d) => (d.Layer, d.Verdict);
    }

    // ":*" ile biten deny, ayni komutun "*" bicimli onerisini de kapsar; oneri reddedilmis sayilir
    [Fact]
    public void PermissionSuggestion_ColonStarDenyCoversTheSpaceStarRule()
    {
        var suggestion = TurnPermissionRuleCheck.Suggest("Bash", "git status -s", [], ["Bash(git status:*)"]);

        // git status -s is generalised to git status *, and that rule is what the colon-star deny
        // catches.
        Assert.Equal(("Bash(git status *)", "denied"), (suggestion.Rule, suggestion.Class));
    }

    // Serit verilmeden okunan roster, bir seride ait acik defter satirini da listeler
    [Fact]
    public async Task Roster_WithoutLane_ListsTheOpenLedgerRowsOfEveryLane()
    {
        await TestHosts.RunConductorAsync(dir, async app =>
        {
            using var scope = app.Services.CreateScope();
            scope.ServiceProvider.GetRequiredService<ITurnLedger>().Record(new TurnLedgerEntry("D1", "T1", "s", "S1", "demo", 7, 3,
                "a", "wsl", "do", dir, "", "", DateTimeOffset.UtcNow));

            var report = await scope.ServiceProvider.GetRequiredService<TurnOrchestrator>().ListTurnsAsync(null, false, null, default);

            // A freshly recorded ledger row shows as awaiting-birth in the lane-less listing.
            Assert.Equal("awaiting-birth", Assert.Single(report.Turns, v => v.Id == "D1").Standing);
        }, "--Conductor:Worktree:Root=" + TempDir());
    }
}
