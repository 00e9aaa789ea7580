namespace PriroTec.Conductor.Cli;

/// <summary>`conductor-cli turns wait` bayraklari.</summary>
internal sealed record TurnsWaitOptions(
    string Coordinator,
    TimeSpan Timeout,
    TimeSpan Interval);
