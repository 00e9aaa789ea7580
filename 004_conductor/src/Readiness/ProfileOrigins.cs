using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Readiness;

/// <summary>Display-only labels for where a role's profile comes from (turn.readiness.profile).</summary>
public static class ProfileOrigins
{
    public static string Default => ConductorMessages.Text("turn.readiness.profile.origin#default");
    public static string OverridePrefix => ConductorMessages.Text("turn.readiness.profile.origin#override");
    public static string SeatPrefix => ConductorMessages.Text("turn.readiness.profile.origin#seat");
}
