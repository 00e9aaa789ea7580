/*
 * Immutable value record of a state and reason, with optional command and shell.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Positional record: equality compares all four values, and omitted Command or Shell stays null.
/// </summary>
public sealed record TurnWaitCommand(
    string State,
    string Reason,
    string? Command = null,
    string? Shell = null);
