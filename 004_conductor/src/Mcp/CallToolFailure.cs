namespace PriroTec.Conductor.Mcp;

/// <summary>
/// A tool-step failure, rendered for both consumers of it: the log, which keeps the
/// full message, and the client.
/// </summary>
/// <param name="LogLine">What the log's failure event carries — the full line.</param>
/// <param name="ClientMessage">A clean line for the client; <c>null</c> when there is
/// nothing to say beyond the failure itself.</param>
/// <param name="Known">Whether <paramref name="ClientMessage"/> names a catalogued error
/// code.</param>
public sealed record CallToolFailure(string LogLine, string? ClientMessage, bool Known);
