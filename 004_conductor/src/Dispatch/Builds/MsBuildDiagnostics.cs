using System.Text.RegularExpressions;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// One compiler diagnostic — an error (<c>Severity = Error</c>) or a warning (<c>Severity =
/// Warning</c>). MSBuild reports both as <c>… : error|warning CODE: message …</c>; this is one line of
/// that, decoded. <see cref="File"/> and <see cref="Project"/> are made relative (forward-slashed) to the
/// task tree when the caller passes one and the path lies inside it.
/// </summary>
public sealed record BuildDiagnostic(
    BuildDiagnosticSeverity Severity,
    string Code,
    string Message,
    string? File = null,
    int? Line = null,
    int? Column = null,
    string? Project = null);

/// <summary>
/// Decodes the diagnostics files a build wrote <i>itself</i>.
///
/// Each run hands MSBuild two extra loggers straight to files —
///
/// <code>
/// -flp1:logfile=&lt;results&gt;\msbuild-errors.log;errorsonly
/// -flp2:logfile=&lt;results&gt;\msbuild-warnings.log;warningsonly
/// </code>
///
/// — written by MSBuild itself, not interleaved with the rest of the output. So this reads one
/// structured form rather than scraping the build output.
///
/// The two files sit in the per-run results directory; a caller that wants them kept reads them during
/// the run.
/// </summary>
public static class MsBuildFileLog
{
    public const string ErrorsFile = "msbuild-errors.log";
    public const string WarningsFile = "msbuild-warnings.log";

    public const int MaxRecorded = 200;

    /// <summary>
    /// The two <c>-flp</c> switches for a results directory given as a Windows path.
    /// </summary>
    public static IReadOnlyList<string> Arguments(string resultsDir) =>
        Arguments(Path.Combine(resultsDir, ErrorsFile), Path.Combine(resultsDir, WarningsFile));

    /// <summary>The same switches for a build that runs inside WSL, where the results directory is a /mnt/ path.</summary>
    public static IReadOnlyList<string> WslArguments(string wslResultsDir) =>
        Arguments(wslResultsDir.TrimEnd('/') + "/" + ErrorsFile, wslResultsDir.TrimEnd('/') + "/" + WarningsFile);

    private static IReadOnlyList<string> Arguments(string errors, string warnings) =>
    [
        "-flp1:logfile=" + errors + ";errorsonly",
        "-flp2:logfile=" + warnings + ";warningsonly",
    ];

    /// <summary>
    /// Reads both files from a task's results directory. Null when neither file exists — the build did not
    /// log with them — or when a file cannot be read. An empty list is a real reading: the files were
    /// written, and the build produced no errors and no warnings.
    /// </summary>
    public static IReadOnlyList<BuildDiagnostic>? ReadDirectory(string resultsDir, string? treePath = null)
    {
        var errors = Path.Combine(resultsDir, ErrorsFile);
        var warnings = Path.Combine(resultsDir, WarningsFile);
        if (!File.Exists(errors) && !File.Exists(warnings))
        {
            return null;
        }

        var found = new List<BuildDiagnostic>();
        var seen = new HashSet<BuildDiagnostic>();
        foreach (var path in new[] { errors, warnings })
        {
            if (!File.Exists(path))
            {
                continue;
            }

            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return null;
            }

            var n = 0;
            foreach (var line in lines)
            {
                var diagnostic = Parse(line, treePath);
                if (diagnostic is null || !seen.Add(diagnostic))
                {
                    continue; // not a diagnostic, or one already recorded
                }

                if (n++ < MaxRecorded)
                {
                    found.Add(diagnostic);
                }
            }
        }

        return found;
    }

    /// <summary>
    /// One diagnostic line, or null when the line is not one — project banners, target chatter,
    /// "Build succeeded", the trailing error count.
    /// </summary>
    public static BuildDiagnostic? Parse(string line, string? treePath = null)
    {
        var match = Canonical.Match(line);
        if (!match.Success)
        {
            return null;
        }

        var origin = match.Groups["origin"].Value.Trim();
        var hasLine = match.Groups["line"].Success;
        var severity = string.Equals(match.Groups["sev"].Value, "error", StringComparison.OrdinalIgnoreCase)
            ? BuildDiagnosticSeverity.Error
            : BuildDiagnosticSeverity.Warning;

        var message = match.Groups["msg"].Value.Trim();
        var code = match.Groups["code"].Value;

        // A path-less "error CS0016" / "error MSB3202" has nothing to say about where; keep its origin as
        // a file only when it looks like one.
        var file = hasLine || LooksLikePath(origin) ? Relative(origin, treePath) : null;
        var lineNumber = hasLine ? int.Parse(match.Groups["line"].Value, System.Globalization.CultureInfo.InvariantCulture) : (int?)null;
        var col = match.Groups["col"].Success
            ? int.Parse(match.Groups["col"].Value, System.Globalization.CultureInfo.InvariantCulture)
            : (int?)null;

        return new BuildDiagnostic(
            severity, code, message, file, lineNumber, col,
            match.Groups["proj"].Success ? Relative(match.Groups["proj"].Value.Trim(), treePath) : null);
    }

    // "<origin>(<line>,<col>[,<end-line>,<end-col>]): error|warning CODE: message [project]". The origin is
    // the compiler file, a project, or an MSBuild target; the (line, column) group is optional.
    private static readonly Regex Canonical = new(
        @"^\s*(?:\d+(?::\d+)?>)?(?<origin>.*?)(?:\((?<line>\d+)(?:,(?<col>\d+))?(?:,\d+,\d+)?\))?\s*:\s*(?<sev>error|warning)\s+(?<code>[A-Za-z]+\d+)\s*:\s*(?<msg>.*?)(?:\s+\[(?<proj>[^\]]+)\])?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static bool LooksLikePath(string origin) =>
        origin.Length > 0 && (origin.Contains('\\') || origin.Contains('/') || Path.HasExtension(origin));

    internal static string? Relative(string path, string? treePath)
    {
        if (string.IsNullOrEmpty(treePath) || !Path.IsPathRooted(path))
        {
            return path;
        }

        var relative = Path.GetRelativePath(treePath, path);
        return relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)
            ? path
            : relative.Replace('\\', '/');
    }
}
