/*
 * Has two parts. The first is a table of identity and requirement pairs checked against the denial
 * code that CallerAuth returns. The second is the PAT validator wired to a counting fake identity
 * client and a test clock, so a cache hit shows up as an identity call that was not made.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Auth;
using PriroTec.Conductor.Configuration;

namespace PriroTec.Conductor.Tests.Auth;

// cagiran dogrulama: gereksinime gore karar; Gateway PAT sonucu onbellekte (5 dk gecer, 30 sn gecmez)
public sealed class CallerAuthTests
{
    static readonly CallerIdentity Coordinator = CallerIdentity.FromPat("""["conductor:coordinate"]""", "k", "u");
    static readonly CallerIdentity Sandboxer = CallerIdentity.FromPat("""["conductor:sandbox"]""", "k", "u");

    /// <summary>
    /// Each row holds the caller, the requirement and the expected denial code, where null means
    /// allowed. A sandbox-only PAT passes the sandbox and tool-decided requirements but not plain
    /// coordination, and among these rows only the dashboard session passes Operator.
    /// </summary>
    public static TheoryData<CallerIdentity, CallerRequirement, string?> Decisions => new()
    {
        { CallerIdentity.Anonymous, CallerRequirement.Open, null },
        { CallerIdentity.Anonymous, CallerRequirement.Coordinate, "auth.credential.missing" },
        { CallerIdentity.Failed("auth.pat.invalid"), CallerRequirement.Coordinate, "auth.pat.invalid" },
        { Coordinator, CallerRequirement.Coordinate, null },
        { Coordinator, CallerRequirement.Operator, "auth.operator.required" },
        { CallerIdentity.Dashboard, CallerRequirement.Operator, null },
        { Sandboxer, CallerRequirement.Coordinate, "auth.scope.forbidden" },
        { Sandboxer, CallerRequirement.CoordinateOrSandbox, null },
        { Sandboxer, CallerRequirement.ToolDecides, null },
    };

    [Theory]
    [MemberData(nameof(Decisions))]
    public void Requirement_decides_who_passes(CallerIdentity caller, CallerRequirement requirement, string? denial)
        => Assert.Equal(denial, CallerAuth.DenialOf(caller, requirement));

    /// <summary>
    /// A fake client in which only PAT validation works; it answers from the given function and
    /// counts each call in Calls.
    /// </summary>
    sealed class Identity(Func<string, IdentityPatValidation> answer) : IIdentityClient
    {
        public int Calls;
        public Task<IdentityProjectList> ListProjectsAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IdentityProjectList> ListAccessibleProjectsAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IdentityPatValidation> ValidatePatAsync(string credential, CancellationToken ct = default)
        {
            Calls++;
            return Task.FromResult(answer(credential));
        }
    }

    /// <summary>
    /// Enforce defaults to true here, and the cache shares the test clock, so advancing Now drives
    /// expiry.
    /// </summary>
    static GatewayCallerPatValidator Validator(IIdentityClient identity, TestClock clock, bool enforce = true)
        => new(identity, new CallerPatCache(clock), Options.Create(new ConductorOptions { Auth = { Enforce = enforce } }),
            NullLogger<GatewayCallerPatValidator>.Instance);

    [Fact]
    public async Task Pat_validation_is_cached_five_minutes_on_a_pass_and_thirty_seconds_on_a_miss()
    {
        var clock = new TestClock();
        var identity = new Identity(pat => new(pat == "ts_pat_v1_good", 1, """["conductor:coordinate"]""", null, null, "ali", "key-1"));
        var validator = Validator(identity, clock);

        var caller = await validator.ValidateAsync("ts_pat_v1_good", default);
        Assert.True(caller.CanCoordinate);
        Assert.Equal("key-1", caller.KeyId);
        Assert.Equal("auth.pat.invalid", (await validator.ValidateAsync("ts_pat_v1_bad", default)).Failure);
        // Trace: the good and bad PATs give two calls. After 31 seconds the bad miss has expired
        // and is fetched again while the good pass is still cached, making three. Five minutes
        // later, 5:31 in all, the pass has expired too, making four.
        clock.Now += TimeSpan.FromSeconds(31);
        await validator.ValidateAsync("ts_pat_v1_good", default);
        await validator.ValidateAsync("ts_pat_v1_bad", default);
        Assert.Equal(3, identity.Calls);
        clock.Now += TimeSpan.FromMinutes(5);
        await validator.ValidateAsync("ts_pat_v1_good", default);
        Assert.Equal(4, identity.Calls);
    }

    [Theory]
    [InlineData(true, "auth.gateway.unavailable")]
    [InlineData(false, null)]
    public async Task Unreachable_gateway_fails_closed_only_when_enforced(bool enforce, string? failure)
    {
        // The fake throws HttpRequestException on every call. With Enforce on, the caller carries
        // auth.gateway.unavailable; with it off, there is no failure; in both cases Kind is None.
        var identity = new Identity(_ => throw new HttpRequestException("down"));
        var caller = await Validator(identity, new TestClock(), enforce).ValidateAsync("ts_pat_v1_x", default);
        Assert.Equal((failure, CallerKind.None), (caller.Failure, caller.Kind));
    }
}
