/*
 * Records whether the data root came from configuration or from the default.
 */
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Hosting;

public enum DataRootSource
{
    Configured,
    Default
}
