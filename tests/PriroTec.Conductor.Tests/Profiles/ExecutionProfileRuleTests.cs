/*
 * Exercises how rule axes are parsed into RuleAxis values, how bound axes add to a rule's
 * specificity, which catalogs may launch turns, and how surface lists are normalized or refused
 * with error codes.
 */
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Tests.Profiles;

// profil kurallarinin eksen eslesmesi, ozgulluk ve yuzey kumesi kurallari
public class ExecutionProfileRuleTests
{
    /// <summary>
    /// Only the four axes vary. The other constructor arguments are fixed placeholders, and a null
    /// scope or stack leaves that axis unconstrained.
    /// </summary>
    static ExecutionProfileRule Rule(string? intent, string? workType, string? scope = null, string? stack = null) =>
        new(1, 0, RuleAxis.Parse(intent, "intent"), RuleAxis.Parse(workType, "workType"), RuleAxis.Parse(scope, "scope"),
            RuleAxis.Parse(stack, "stack"), "p", DateTimeOffset.UnixEpoch);

    /// <summary>
    /// Every row is matched against intent code, work type bugfix, scope api and stack dotnet. A
    /// '*' axis adds nothing to specificity, a comma list is trimmed so ' Review , code ' still
    /// contains code, and 'plan' does not match.
    /// </summary>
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

    /// <summary>
    /// 'sandbox, MCP' comes back lowercased and sorted as 'mcp,sandbox'. Retired and unknown names
    /// throw, and the catch compares the error code against the same expected column.
    /// </summary>
    [Theory]
    [InlineData("sandbox, MCP", "mcp,sandbox")]
    [InlineData("none", "none")]
    [InlineData("agent-runtime", "surface.retired")]
    [InlineData("gpu", "surface.unknown")]
    public void SurfaceWireIsCanonical(string wire, string canonicalOrCode)
    {
        try { Assert.Equal(canonicalOrCode, ExecutionProfileVocabulary.CanonicalSurfaceWire("test", wire)); }
        catch (ConductorException e) { Assert.Equal(canonicalOrCode, e.Code); }
    }

    [Fact]
    public void WildcardMixedWithValuesIsRejected() =>
        Assert.Equal("profile.rule.axis.invalid", Assert.Throws<ConductorException>(() => RuleAxis.Parse("do,*", "intent")).Code);
}
