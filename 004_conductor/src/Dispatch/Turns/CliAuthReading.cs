namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Interactive-login authentication of an installed CLI: whether it is
/// authenticated (true/false/unknown), the detail behind that reading, and
/// the target it was read for.
/// </summary>
internal sealed record CliAuthReading(bool? Authenticated, string Detail, string Target);

/// <summary>
/// The anchored values a Selector.Recovery needs and a ResumeSite does not,
/// since a recoverable turn has no ResumeLocator.
/// </summary>
internal sealed record FallbackSite(
    TurnProfileContext ProfileContext,
    string WorktreePath,
    LaneLaunch LaneLaunch,
    string DispatchTarget,
    string Lane,
    PrepareRequest PrepareTemplate);
