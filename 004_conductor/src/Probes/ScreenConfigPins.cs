using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.Orchestration.Screens;

namespace PriroTec.Conductor.Probes;

/// <summary>Single seam for loading the screen-config pin catalog: a catalog that cannot be loaded yields the Unreadable catalog instead of an exception.</summary>
public static class ScreenConfigPins
{
    public static ScreenConfigPinCatalog Load(string? path = null)
    {
        var resolvedPath = path ?? ScreenConfigPinCatalog.DefaultPath;
        try
        {
            return ScreenConfigPinCatalog.Load(resolvedPath);
        }
        catch (ProbeInputException)
        {
            return ScreenConfigPinCatalog.Unreadable(resolvedPath);
        }
    }
}
