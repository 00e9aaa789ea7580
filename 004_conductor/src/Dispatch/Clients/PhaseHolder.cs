namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>
/// The probe root that currently holds one conductor phase.
/// </summary>
/// <param name="Root">The probe root that holds the phase.</param>
/// <param name="HeldAt">The <c>held-at</c> timestamp.</param>
/// <param name="LastWriteAt">The row's <c>LastWriteAt</c>.</param>
public sealed record PhaseHolder(string Root, string? HeldAt = null, string? LastWriteAt = null);
