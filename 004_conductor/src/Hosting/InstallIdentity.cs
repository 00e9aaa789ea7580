/*
 * Classifies an install as development, packaged, or an unrecognized layout.
 */
namespace PriroTec.Conductor.Hosting;

public enum InstallKind
{
    Development,
    Packaged,
    UnrecognizedLayout
}
