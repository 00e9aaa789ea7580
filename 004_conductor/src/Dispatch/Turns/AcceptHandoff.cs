/*
 * Declares one immutable record pairing a text line with a fast-forward flag.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Equality compares both Line and FastForwarded by value.
/// </summary>
internal sealed record AcceptOriginSync(string Line, bool FastForwarded);
