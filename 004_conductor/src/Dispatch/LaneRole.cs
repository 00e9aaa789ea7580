/*
 * Immutable record pairing a lane with a role, its source and evidence; equality compares all four
 * strings.
 */
namespace PriroTec.Conductor.Dispatch;

public sealed record LaneRole(string Lane, string Role, string Source, string Evidence);
