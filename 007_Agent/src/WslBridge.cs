using System.Collections.Generic;
using System.Linq;

namespace PriroTec.AgentCli;

/// <summary>
/// Helpers for starting a process inside WSL from the Windows side.
/// </summary>
public static class WslBridge
{
    /// The WSLENV name the platform checks, on the Windows side of the boundary,
    /// for which extra variable names cross into a distro's environment.
    public const string WslEnvVar = "WSLENV";

    /// <summary>
    /// "C:\dev\x" to "/mnt/c/dev/x". A minimal translation -- a UNC or
    /// non-drive-letter path is returned through <see cref="Path.GetFullPath"/>
    /// unchanged.
    /// </summary>
    public static string ToWslPath(string windowsPath)
    {
        var normalized = Path.GetFullPath(windowsPath);

        if (normalized.Length < 3 || normalized[1] != ':')
        {
            return normalized;
        }

        var drive = char.ToLowerInvariant(normalized[0]);
        var rest  = normalized[2..].Replace('\\', '/');
        return $"/mnt/{drive}{rest}";
    }

    /// <summary>UTF-8 then Base64: paste content must survive any argv/env quoting unchanged.</summary>
    public static string ToBase64(string text)
        => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Quotes a value for embedding in a POSIX shell command string. Uses
    /// single quotes with the standard embedded-quote escape.
    /// </summary>
    public static string ShellQuote(string value)
    {
        if (value.Length > 0 && value.All(IsShellSafe))
        {
            return value;
        }

        return "'" + value.Replace("'", "'\\''") + "'";
    }

    private static bool IsShellSafe(char c)
        => c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9')
            or '_' or '-' or '.' or '/' or ':' or '=' or '@' or '%' or '+' or ',';

    public static string? AmbientWslEnv() => Environment.GetEnvironmentVariable(WslEnvVar);

    /// <summary>
    /// Adds each var name to the WSLENV bridge. Returns null (nothing to
    /// add) when none of the values is non-blank.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? WithWslEnvBridge(
        IReadOnlyDictionary<string, string> vars,
        string? existingWslEnv)
    {
        var nonBlank = vars
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);

        if (nonBlank.Count == 0)
        {
            return null;
        }

        var existing = (existingWslEnv ?? string.Empty)
            .Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

        foreach (var key in nonBlank.Keys)
        {
            var already = existing.Any(n => n.Split('/')[0].Equals(key, StringComparison.Ordinal));
            if (!already)
            {
                existing.Add(key);
            }
        }

        return new Dictionary<string, string>(nonBlank, StringComparer.Ordinal)
        {
            [WslEnvVar] = string.Join(':', existing),
        };
    }

    public static IReadOnlyList<string> BashLc(string script, string? distro = null)
        => string.IsNullOrWhiteSpace(distro)
            ? ["--exec", "bash", "-lc", script]
            : ["-d", distro, "--exec", "bash", "-lc", script];
}
