/*
 * Contract exposing only the time at which something was observed.
 */
namespace PriroTec.Conductor.Dispatch.Local;

public interface ILocalAnthropicObserved
{
    DateTimeOffset At { get; }
}
