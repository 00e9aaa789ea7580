namespace PriroTec.AgentCli;

/// <summary>
/// The concrete program an agent session would start: executable plus
/// argv, carried separately rather than as one concatenated (and
/// quoting-sensitive) command-line string.
/// </summary>
/// <param name="FileName">The executable to start (e.g. <c>wsl.exe</c>).</param>
/// <param name="Arguments">
/// The argument vector, in order. Matches
/// <c>System.Diagnostics.ProcessStartInfo.ArgumentList</c>, so each entry
/// is passed verbatim without any shell quoting applied.
/// </param>
public sealed record LaunchCommand(string FileName, IReadOnlyList<string> Arguments);
