using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Tests.Turns;

// turlarin dayandigi kurallar: bagimlilik tasinmasi, kod ureten is, is turu asamasi, korunan agac, izin katmani
public class TurnRulesTests : TempDirTest
{
    SqliteTurnLedger Ledger()
    {
        var factory = Database(dir);
        return new SqliteTurnLedger(factory);
    }

    [Theory]
    [InlineData(0, null, "Ancestor")]
    [InlineData(128, null, "Unmeasured")]
    [InlineData(1, 2, "Resolving")]
    [InlineData(1, null, "NotCarried")]
    public async Task Carriage_ClassifiesTheDependencyCommit(int ancestorExit, int? resolvesPhase, string kind)
    {
        var carriage = new TurnCarriage(Ledger(), (_, _, _) => Task.FromResult(new ProcessResult(ancestorExit, "", "boom")));

        var link = await carriage.MeasureAsync(7, 3, resolvesPhase, 2, "abc123", dir, default);

        Assert.Equal(kind, link.Kind.ToString());
        Assert.Equal(kind is "Ancestor" or "Resolving", link.IsCarried);
    }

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
        Assert.Equal("turn.issue.work.stage.unknown", Assert.Throws<ConductorException>(() => TurnIssueProfile.WorkTypeOf("closure")).Code);
    }

    [Fact]
    public void ResolutionTarget_KeepsOnlyItsOwnConflictedTree()
    {
        var open = new PhaseResolution("p", 1, 3, 2, "c2", "b", "/w/lane", ["a.cs"], DateTimeOffset.UnixEpoch);
        TurnResolutionTarget Target(PhaseResolution? r) => new(2, "c2", "/repo", r, false);

        Assert.True(Target(open).KeepsTree("/W/LANE"));
        Assert.False(Target(open).KeepsTree("/w/other"));
        Assert.False(Target(open with { ConflictedFiles = [] }).KeepsTree("/w/lane"));
        Assert.False(Target(open with { CarriedCommit = "c3" }).KeepsTree("/w/lane"));
        Assert.False(Target(null).KeepsTree("/w/lane"));
    }

    [Fact]
    public void PermissionDiagnosis_FirstLayerDecides_DenyBeforeAllow()
    {
        string Layer(string name, string json)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, json);
            return path;
        }
        var broken = Layer("broken.json", "{ not json");
        var user = Layer("user.json", """{"permissions":{"allow":["Bash(ls *)"],"deny":["Bash(ls *)","Write"]}}""");
        var project = Layer("project.json", """{"permissions":{"allow":["Read"]}}""");

        Assert.Equal((user, TurnPermissionRuleCheck.RuleVerdict.Denied), Verdict(TurnPermissionRuleCheck.Diagnose([broken, user, project], "Bash(ls *)")));
        Assert.Equal((project, TurnPermissionRuleCheck.RuleVerdict.Allowed), Verdict(TurnPermissionRuleCheck.Diagnose([broken, project, user], "Read")));
        Assert.Equal(("none", TurnPermissionRuleCheck.RuleVerdict.Absent), Verdict(TurnPermissionRuleCheck.Diagnose([user, Path.Combine(dir, "missing.json")], "Edit")));

        static (string, TurnPermissionRuleCheck.RuleVerdict) Verdict(TurnPermissionRuleCheck.Diagnosis d) => (d.Layer, d.Verdict);
    }
}
