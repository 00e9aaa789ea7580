/*
 * Flags a rejected resolution as an app refusal when its code names an unresolved or ambiguous
 * checkout.
 */
using PriroTec.Conductor.Dispatch.Builds;

namespace PriroTec.Conductor.Dispatch;

public static class PhaseAreaAppRefusal
{
    public static bool IsAppRefusal(this PhaseAreaResolution resolution)
        => resolution.Rejected && resolution.Code is "app.checkout.unresolved" or "app.checkout.ambiguous";
}
