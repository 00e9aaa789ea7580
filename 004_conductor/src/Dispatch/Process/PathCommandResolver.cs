/*
 * Returns the first fully qualified PATH directory joined with the command that passes fileExists,
 * or null when PATH is blank or no candidate matches.
 */
namespace PriroTec.Conductor.Dispatch.Process;

/// <summary>
/// Resolves a PATH-resolvable command without involving any command interpreter.
/// </summary>
public static class PathCommandResolver
{
    public static string? Find(string command, string? pathVariable, Func<string, bool> fileExists)
    {
        if (string.IsNullOrWhiteSpace(pathVariable))
        {
            return null;
        }

        foreach (var part in pathVariable.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // Spaces and quotes are stripped, and empty or relative entries are skipped, so the
            // result never depends on the current directory.
            var directory = part.Trim().Trim('"');
            if (directory.Length == 0 || !Path.IsPathFullyQualified(directory))
            {
                continue;
            }

            var candidate = Path.Combine(directory, command);
            if (fileExists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }
}
