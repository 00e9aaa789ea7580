/*
 * Declares an async probe that reads a local backend, optionally for one model.
 */
namespace PriroTec.Conductor.Dispatch.Local;

public interface ILocalBackendProbe
{
    Task<LocalBackendReading> ProbeAsync(string? model = null, CancellationToken ct = default);
}
