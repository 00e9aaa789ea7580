/*
 * Admission result: Allowed runs, Busy drops silently, Updating shows a balloon.
 */
namespace PriroTec.Conductor.Desktop;

// ShellActionGate karari.
internal enum GateVerdict
{
    Allowed,
    Busy,
    Updating
}
