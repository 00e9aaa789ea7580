/*
 * Holds one probe outcome as a fixed state string plus detail; the factories pick the state, and
 * the coded error and parts are optional.
 */
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Status;

public sealed record ProbeResult(string State, string Detail)
{
    /// <summary>
    /// Stays null unless an object initializer sets it; none of the factories fill it.
    /// </summary>
    public CodedError? Coded { get; init; }

    public IReadOnlyList<CodedPart>? Parts { get; init; }

    public static ProbeResult Healthy(string detail) => new("saglikli", detail);

    public static ProbeResult Broken(string detail) => new("bozuk", detail);

    public static ProbeResult Unmeasured(string detail) => new("olculemedi", detail);
}
