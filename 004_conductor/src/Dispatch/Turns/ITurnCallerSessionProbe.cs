/*
 * Measures the caller's session and returns it synchronously.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

public interface ITurnCallerSessionProbe
{
    TurnCallerSession Measure();
}
