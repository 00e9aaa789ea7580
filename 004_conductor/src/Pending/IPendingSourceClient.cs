/*
 * Contract that asynchronously reads a project's pending queue source, capped by a limit.
 */
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Persistence;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Pending;

public interface IPendingSourceClient
{
    Task<PendingQueueSource> ReadAsync(string project, int limit, CancellationToken cancellationToken = default);
}
