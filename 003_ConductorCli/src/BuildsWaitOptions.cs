namespace PriroTec.Conductor.Cli;

/// <summary>`conductor-cli builds wait` / `locks wait` bayraklari.</summary>
internal sealed record BuildsWaitOptions(
    string JobId,
    TimeSpan Timeout,
    TimeSpan Interval,
    LaneJobKind JobKind);
