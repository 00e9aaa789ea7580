/*
 * Finds the dotnet executable path. A non-empty PROBE_DOTNET_PATH is returned without checking
 * that the file exists. Otherwise candidates are tried in order: DOTNET_ROOT first, then the
 * platform's usual install locations. If none of them exists, the first candidate is returned
 * anyway. Environment variables are read again on each call.
 */
namespace PriroTec.Conductor.Probes
{
    /// <summary>
    /// <c>dotnet</c> calistiricisinin tam yolu.
    /// </summary>
    public static class ProbeDotnetPath
    {
        /// <summary>Bilincli ust-gecme degiskeni: tanimliysa hep kazanir.</summary>
        public const string EnvironmentVariable = "PROBE_DOTNET_PATH";

        /// <summary>
        /// <c>PROBE_DOTNET_PATH</c> → <c>DOTNET_ROOT</c> → platform varsayilan adaylari; hicbiri yoksa ilk aday.
        /// </summary>
        public static string Resolve()
        {
            string? taken = Environment.GetEnvironmentVariable(EnvironmentVariable);
            // An empty variable counts as unset.
            if (taken is { Length: > 0 })
            {
                return taken;
            }
            // Returns the first candidate that exists on disk.
            foreach (string candidate in Candidates())
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            // The candidate list is rebuilt here, so the returned path may not exist.
            return Candidates().First();
        }

        private static IEnumerable<string> Candidates()
        {
            bool windows = OperatingSystem.IsWindows();
            // The executable name depends on the platform. It is appended to every candidate
            // directory.
            string exe = windows ? "dotnet.exe" : "dotnet";
            string? root = Environment.GetEnvironmentVariable("DOTNET_ROOT");
            if (root is { Length: > 0 })
            {
                yield return Path.Combine(root, exe);
            }
            if (windows)
            {
                // ProgramW6432 comes before ProgramFiles, so the 64-bit Program Files folder is
                // tried first when both are set.
                foreach (string hive in new[] { "ProgramW6432", "ProgramFiles" })
                {
                    string? programFiles = Environment.GetEnvironmentVariable(hive);
                    if (programFiles is { Length: > 0 })
                    {
                        yield return Path.Combine(programFiles, "dotnet", exe);
                    }
                }
                string? local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
                if (local is { Length: > 0 })
                {
                    yield return Path.Combine(local, "Microsoft", "dotnet", exe);
                }
                // On Windows, the Unix locations below are never offered.
                yield break;
            }
            // An empty or missing HOME falls back to the fixed WslNativeDefault path.
            string? home = Environment.GetEnvironmentVariable("HOME");
            if (home is { Length: > 0 })
            {
                yield return Path.Combine(home, ".dotnet", exe);
            }
            else
            {
                yield return WslNativeDefault;
            }
            // The system-wide directories come last, in this order.
            yield return "/usr/share/dotnet/" + exe;
            yield return "/usr/lib/dotnet/" + exe;
        }

        // HOME tanimsizken kullanilan sabit yedek yol.
        public const string WslNativeDefault = "/home/devuser/.dotnet/dotnet";
    }
}
