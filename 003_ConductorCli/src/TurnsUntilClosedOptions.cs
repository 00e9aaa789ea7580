namespace PriroTec.Conductor.Cli;

/// <summary>
/// `conductor-cli turns until-closed` bayraklari: verilen turlar kapanana dek bekler, sure dolunca cikar.
/// </summary>
internal sealed record TurnsUntilClosedOptions(
    IReadOnlyList<string> Turns,
    TimeSpan Timeout,
    TimeSpan Interval);
