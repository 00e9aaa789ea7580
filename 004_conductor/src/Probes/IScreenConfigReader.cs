/*
 * Resolves the screen configuration for one model key.
 */
using PriroTec.Conductor.Settings;
using PriroTec.ProbeSuite.Orchestration.Screens;

namespace PriroTec.Conductor.Probes;

public interface IScreenConfigReader
{
    ScreenConfigResolution Resolve(string modelKey);
}
