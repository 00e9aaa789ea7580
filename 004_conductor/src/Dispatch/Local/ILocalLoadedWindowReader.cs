/*
 * Contract for asynchronously reading one model's loaded window and the list of loaded models.
 */
namespace PriroTec.Conductor.Dispatch.Local;

public interface ILocalLoadedWindowReader
{
    Task<LoadedWindowReading> ReadAsync(string model, CancellationToken cancellationToken = default);

    Task<LoadedModelsReading> ReadLoadedAsync(CancellationToken cancellationToken = default);
}
