/*
 * Contract for reading the conductor's version.
 */
using PriroTec.AgentCli;

namespace PriroTec.Conductor.Hosting;

public interface IConductorVersionReader
{
    ConductorVersionReading Read();
}
