/*
 * Names the two slots of a profile: primary and fallback.
 */
namespace PriroTec.Conductor.Dispatch.Profiles;

public static class ProfileSlots
{
    public const string Primary = "primary";
    public const string Fallback = "fallback";
}
