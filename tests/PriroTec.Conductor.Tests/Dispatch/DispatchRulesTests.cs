using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Commits;
using PriroTec.Conductor.Dispatch.Process;

namespace PriroTec.Conductor.Tests.Dispatch;

public class DispatchRulesTests
{
    // Degisiklik kapisi: kapsam sozlesmesi, net silme siniri, ikili dosya, ayristirilamayan satir, bos kosum.
    [Theory]
    [InlineData("3\t1\tsrc/a.cs", true, null, false, "", "")]
    [InlineData("3\t1\tdocs/x.md", true, null, false, "out-of-scope", "")]
    [InlineData("3\t1\tdocs/x.md", false, null, false, "", "out-of-scope")]
    [InlineData("0\t50\tsrc/a.cs\n-\t-\tsrc/b.png", true, 10, false, "net-deletion", "")]
    [InlineData("3\t1\tsrc/a.cs\nnot numstat", true, null, false, "unparsed-line", "")]
    [InlineData("", true, null, true, "no-changes", "")]
    public void ChangeGate_judges_numstat(string numstat, bool contract, int? maxNet, bool require, string violations, string observations)
    {
        var result = ChangeGate.Evaluate(ChangeGate.ParseNumstatDetailed(numstat), new ChangeGateOptions(["src"], maxNet, require, contract));

        Assert.Equal(violations, string.Join(",", result.Violations.Select(v => v.Code)));
        Assert.Equal(observations, string.Join(",", result.Observations.Select(o => o.Code)));
        Assert.Equal(violations.Length == 0, result.Passed);
    }

    [Theory]
    [InlineData("T#13 Faz 2: ekle", "Phase", "T#13 F2")]
    [InlineData("ABC-7 Faz 1 kabul sonrasi merge: ozet", "Integration", null)]
    [InlineData("serbest konu", null, null)]
    public void Commit_grammar_tells_phase_from_integration(string subject, string? kind, string? owner)
    {
        Assert.Equal(kind, PhaseCommitGrammar.ContainedIn(subject)?.Kind.ToString());
        Assert.Equal(owner, PhaseCommitGrammar.OwnerContainedIn(subject)?.ToString());
    }

    // Origin hazirligi: uzak yok, esit, ilerletilen, ayrismis, kirli.
    [Theory]
    [InlineData(1, "0\t2", "", 0, OriginBranchState.Absent)]
    [InlineData(0, "0\t2", "", 0, OriginBranchState.Current)]
    [InlineData(0, "3\t0", "", 0, OriginBranchState.Current)]
    [InlineData(0, "3\t1", "", 0, OriginBranchState.Ahead, Skip = "ConductorMessages.Text needs the catalog files (issue 12)")]
    [InlineData(0, "3\t0", " M a.cs", 0, OriginBranchState.Behind, Skip = "ConductorMessages.Text needs the catalog files (issue 12)")]
    public async Task Origin_readiness_follows_the_sync(int remoteExit, string counts, string status, int mergeExit, OriginBranchState expected)
    {
        var merged = false;
        var sync = new OriginBranchSync((args, _, _, _) =>
        {
            var result = args[0] switch
            {
                "symbolic-ref" => new ProcessResult(0, "main\n", ""),
                "config" => new ProcessResult(remoteExit, remoteExit == 0 ? "../origin.git\n" : "", ""),
                "rev-list" => new ProcessResult(0, counts, ""),
                "status" => new ProcessResult(0, status, ""),
                "merge" => new ProcessResult(mergeExit, "", ""),
                _ => new ProcessResult(0, "", ""),
            };
            merged |= args[0] == "merge";
            return Task.FromResult(result);
        }, TimeSpan.FromSeconds(5));

        var readiness = await sync.ReadinessAsync("/repo", CancellationToken.None);

        Assert.Equal(expected, readiness.State);
        Assert.Equal(counts == "3\t0" && status.Length == 0 && remoteExit == 0, merged);
    }

    // Hazirlikta hangi MCP yazicilari calisir: API/sandbox yolu PAT ister, serit yolu serit adresi; desktop yalniz mcp yolunda.
    [Theory]
    [InlineData("claude-code,claude-desktop", true, true, "mcp", "claude-code,claude-desktop", "claude-code")]
    [InlineData("claude-code", true, false, "sandbox", "claude-code", null)]
    [InlineData("claude-code", false, true, "mcp", null, "claude-code")]
    [InlineData("cursor", true, true, "none", null, "cursor")]
    public void Mcp_plan_routes_editors(string editors, bool pat, bool lane, string surface, string? api, string? laneEditors)
    {
        var plan = ProfileSyncRunner.PlanMcp(editors, pat, lane, [surface]);

        Assert.Equal((api, laneEditors), (plan.ApiEditors, plan.LaneEditors));
    }
}
