/*
 * Contract for asynchronously preparing a local model from a request and returning an outcome.
 */
namespace PriroTec.Conductor.Dispatch.Local;

public interface ILocalModelLoader
{
    Task<LocalModelPrepareOutcome> PrepareAsync(LocalModelPrepareRequest request, CancellationToken cancellationToken = default);
}
