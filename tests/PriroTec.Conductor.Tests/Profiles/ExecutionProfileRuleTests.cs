using PriroTec.Conductor.Dispatch.Profiles;

namespace PriroTec.Conductor.Tests.Profiles;

// profil kurallarinin eksen eslesmesi, ozgulluk ve yuzey kumesi kurallari
public class ExecutionProfileRuleTests
{
    static ExecutionProfileRule Rule(string? intent, string? workType, string? scope = null, string? stack = null) =>
        new(1, 0, RuleAxis.Parse(intent, "intent"), RuleAxis.Parse(workType, "workType"), RuleAxis.Parse(scope, "scope"),
            RuleAxis.Parse(stack, "stack"), "p", DateTimeOffset.UnixEpoch);

    [Theory]
    [InlineData(null, null, 0, true)]
    [InlineData("code", "*", 1, true)]
    [InlineData(" Review , code ", "bugfix", 2, true)]
    [InlineData("plan", null, 1, false)]
    public void AxesMatchAndCount(string? intent, string? workType, int specificity, bool matches)
    {
        var rule = Rule(intent, workType);
        Assert.Equal((specificity, matches), (rule.Specificity, rule.Matches("code", "bugfix", "api", "dotnet")));
    }

    [Theory]
    [InlineData(false, "claude-code")]
    [InlineData(true, "claude-code,local")]
    public void LocalCatalogLaunchableOnlyWhenEnabled(bool enabled, string launchable) =>
        Assert.Equal(launchable, string.Join(",", ExecutionProfileVocabulary.TurnLaunchableFor(enabled)));

    [Theory]
    [InlineData("sandbox, MCP", "mcp,sandbox")]
    [InlineData("none", "none")]
    public void SurfaceWireIsCanonical(string wire, string canonical) =>
        Assert.Equal(canonical, ExecutionProfileVocabulary.CanonicalSurfaceWire("test", wire));
}
