/*
 * Pins how PAT scope strings turn into coordinate and sandbox rights, actor roles and a project
 * name.
 */
using PriroTec.Conductor.Auth;

namespace PriroTec.Conductor.Tests.Auth;

// kapsamlar birebir: partition:service:action (ciplak service:action '*' altinda), onek/joker kabul edilmez
public sealed class CallerIdentityTests
{
    /// <summary>
    /// Scopes arrive either as a JSON array or as a space-separated string. The last row shows that
    /// a wildcard, an extra segment, a different case and an empty partition each grant nothing.
    /// </summary>
    [Theory]
    [InlineData("""["conductor:coordinate"]""", true, false)]
    [InlineData("""["proj:conductor:coordinate"]""", true, false)]
    [InlineData("conductor:sandbox actor:dev", false, true)]
    [InlineData("""["conductor:*","conductor:coordinate:x","Conductor:coordinate",":conductor:coordinate"]""", false, false)]
    public void Pat_scopes_grant_coordinate_or_sandbox_only_literally(string scopes, bool coordinate, bool sandbox)
    {
        var pat = CallerIdentity.FromPat(scopes, "k1", "u");
        Assert.Equal((coordinate, sandbox), (pat.CanCoordinate, pat.CanSandbox));
    }

    [Fact]
    public void Dashboard_session_coordinates_and_actor_roles_come_only_from_a_pat()
    {
        Assert.True(CallerIdentity.Dashboard.CanCoordinate);
        Assert.False(CallerIdentity.Dashboard.CanSandbox);
        Assert.Equal(["dev"], CallerIdentity.FromPat("""["proj:actor:dev","actor:DEV"]""", "k", "u").ActorRoles);
        // ProjectOf lower-cases the partition and gives null for the shared partition.
        Assert.Equal("proj", CallerIdentity.ProjectOf("Proj:conductor:coordinate"));
        Assert.Null(CallerIdentity.ProjectOf("shared:conductor:coordinate"));
    }
}
