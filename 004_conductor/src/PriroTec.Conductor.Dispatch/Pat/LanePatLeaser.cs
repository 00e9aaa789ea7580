namespace PriroTec.Conductor.Dispatch.Pat;

/// <summary>PAT kiralamayi belirleyen yuzey adlari.</summary>
public static class LanePatLeaser
{
    public const string SurfaceNone = "none";
    public const string SurfaceSandbox = "sandbox";
}
