/*
 * Reports whether a parents configuration exists, and loads it as a config object.
 */
namespace PriroTec.Conductor.Dispatch.Pat;

public interface IPatParentsSource
{
    bool Exists { get; }

    PatParentsConfig Load();
}
