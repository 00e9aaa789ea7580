/*
 * Accepts cancellable asynchronous work; Run returns void, so the caller cannot await that work.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

public interface ITurnBirthScheduler
{
    void Run(Func<CancellationToken, Task> work);
}
