/*
 * Reads the WSL networking state as a single reading.
 */
namespace PriroTec.Conductor.Readiness;

public interface IWslNetworkingReader
{
    WslNetworkingReading Read();
}
