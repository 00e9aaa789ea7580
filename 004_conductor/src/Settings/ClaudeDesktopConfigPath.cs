/*
 * Finds the Claude Desktop config file by running the configured profile-sync command with "mcp
 * desktop-path" and turning its output into a status record. LocateAsync runs the process and
 * reports an unmeasured result when it fails to start or exits with a code other than 0 or 1.
 * Otherwise Parse reads the first JSON line of stdout. Parse returns unmeasured when no reply is
 * readable, unresolved when the exit code is nonzero or the path is blank, and resolved otherwise.
 */
using System.ComponentModel;
using System.Text.Json;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Settings;

/// <summary>Claude Desktop yapılandırma dosyasının çözümlenen yolu.</summary>
public sealed record ClaudeDesktopConfigPath(
    string Status,
    string? Platform,
    string? Path,
    bool Exists,
    CodedText? ReasonText
)
{
    /// <summary>
    /// Resolved results carry a null ReasonText, so Reason is null for them.
    /// </summary>
    public string? Reason => ReasonText?.Text;

    /// <summary>Yol çözüldü.</summary>
    public const string Resolved = "resolved";
    /// <summary>profile-sync çalıştı ama yolu çözemedi.</summary>
    public const string Unresolved = "unresolved";
    /// <summary>Komut çalıştırılamadı ya da yanıtı okunamadı.</summary>
    public const string Unmeasured = "unmeasured";

}

public sealed class ClaudeDesktopTarget(
    string dataRoot,
    IProcessRunner processRunner,
    IOptions<ConductorOptions> options
)
{
    public const string DirectoryName = "claude-desktop";
    public const string PromptDirectoryName = ".claude-desktop";

    /// <summary>
    /// Computed once at construction: the data root joined with "claude-desktop", made absolute,
    /// then normalized. For example, dataRoot "data" becomes the full path of data/claude-desktop.
    /// </summary>
    public string Root { get; } =
        RepoRootNormalizer.Normalize(Path.GetFullPath(Path.Combine(dataRoot, DirectoryName)));
    public string PromptDirectory => Path.Combine(Root, PromptDirectoryName);

    /// <summary><c>mcp desktop-path</c> komutunu çalıştırır; exit 0 ve 1 yanıtı stdout'tan okunur, diğerleri ölçülemedi sayılır.</summary>
    public async Task<ClaudeDesktopConfigPath> LocateAsync(CancellationToken ct)
    {
        var command = options.Value.ProfileSync.Command;
        ProcessResult result;
        try
        {
            result = await processRunner.RunAsync(command, ["mcp", "desktop-path"], ct: ct);
        }
        catch (Win32Exception failure)
        {
            // A process that cannot be started surfaces here as a Win32Exception, so the result is
            // unmeasured and keeps the command and the error message.
            return Unmeasured(CodedText.Of(
                ClaudeDesktopPathCodes.Unstarted,
                $"'{command} mcp desktop-path' calistirilamadi: {failure.Message}",
                ("command", command), ("error", failure.Message)
            ));
        }

        // Exit 1 still goes to Parse because its reply explains why no path was found; any other
        // code is unmeasured, with stderr attached.
        if (result.ExitCode is not (0 or 1))
        {
            return Unmeasured(CodedText.Of(
                ClaudeDesktopPathCodes.Exit,
                $"'{command} mcp desktop-path' exit {result.ExitCode}: {result.Stderr.Trim()} (alt komut profile-sync 1.16 ile geldi)",
                ("command", command), ("exitCode", result.ExitCode), ("stderr", result.Stderr.Trim())
            ));
        }

        return Parse(result.Stdout, result.ExitCode);
    }

    /// <summary>Stdout'ta <c>{</c> ile başlayan ilk satırı JSON yanıt olarak okur.</summary>
    internal static ClaudeDesktopConfigPath Parse(string stdout, int exitCode)
    {
        // Each line is trimmed first, which drops a trailing "\r" and leading spaces, so log lines
        // printed before the reply are skipped. If no line starts with '{', line stays null.
        var line = stdout.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith('{'));
        Reply? reply = null;
        try
        {
            if (line is not null)
            {
                reply = JsonSerializer.Deserialize<Reply>(line, Json);
            }
        }
        catch (JsonException)
        {
            // okunamayan yanıt aşağıda ölçülemedi sayılır
        }
        // A null reply means there was no JSON line, the JSON was malformed, or the line was the
        // literal null.
        if (reply is null)
        {
            return Unmeasured(CodedText.Of(
                ClaudeDesktopPathCodes.Unreadable,
                $"'mcp desktop-path' yaniti okunamadi (exit {exitCode}): '{stdout.Trim()}'",
                ("exitCode", exitCode), ("stdout", stdout.Trim())
            ));
        }

        // Exit 1 counts as unresolved even if a path came back; that path is dropped and Exists is
        // forced to false.
        if (exitCode != 0 || string.IsNullOrWhiteSpace(reply.Path))
        {
            return new ClaudeDesktopConfigPath(
                ClaudeDesktopConfigPath.Unresolved,
                reply.Platform,
                null,
                false,
                CodedText.Of(
                    ClaudeDesktopPathCodes.Unresolved,
                    reply.Reason ?? $"profile-sync yolu cozemedi (exit {exitCode}).",
                    ("exitCode", exitCode), ("reason", reply.Reason)
                )
            );
        }
        return new ClaudeDesktopConfigPath(ClaudeDesktopConfigPath.Resolved, reply.Platform, reply.Path, reply.Exists, null);
    }

    /// <summary>
    /// Web defaults match property names case-insensitively, so "path" or "Path" both fill
    /// Reply.Path.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A missing "exists" field leaves Exists false.
    /// </summary>
    private sealed record Reply(string? Platform, string? Path, bool Exists, string? Reason);

    /// <summary>Ölçülemeyen sonucu gerekçesiyle kurar.</summary>
    private static ClaudeDesktopConfigPath Unmeasured(CodedText reason) =>
        new(ClaudeDesktopConfigPath.Unmeasured, null, null, false, reason);
}
