/*
 * Runs git through the injected process runner in a given directory, both to ask whether a path is
 * ignored and to append an anchored, escaped pattern to the checkout's local exclude file.
 * Failures become ConductorExceptions whose codes are built from the constructor's prefix: git
 * failing to start maps to the unavailable code, a nonzero exit seen by OutputAsync maps to the
 * failed code, and file errors while appending map to the unwritable code. AddAsync asks git for
 * the directory's prefix and the exclude file's location before it writes. A separate static walk
 * up the directory tree looks for repository markers without running git.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.TextCatalog;

namespace PriroTec.Conductor.Settings;

/// <summary>The exclusive probe result from git itself: ignored, absent, or broken.</summary>
public readonly record struct IgnoreProbe(bool? Ignored, string? Failure);

/// <summary>
/// Git's own ignore evidence for a path, and the one write Conductor makes:
/// appending a pattern to the checkout's local exclude file.
/// </summary>
public sealed class GitLocalExclude
{
    private readonly IProcessRunner processRunner;
    /// <summary>
    /// Every error code this instance raises starts with this prefix; a prefix "p" gives
    /// "p.git.failed", "p.git.unavailable" and "p.exclude.unwritable".
    /// </summary>
    private readonly string codePrefix;

    public GitLocalExclude(IProcessRunner processRunner, string codePrefix)
    {
        this.processRunner = processRunner;
        this.codePrefix = codePrefix;
    }

    public string GitFailedCode => $"{codePrefix}.git.failed";
    public string GitUnavailableCode => $"{codePrefix}.git.unavailable";
    public string UnwritableCode => $"{codePrefix}.exclude.unwritable";

    public async Task<IgnoreProbe> ProbeAsync(string dir, string relative, CancellationToken ct)
    {
        // This calls RunAsync directly instead of OutputAsync, so a nonzero exit comes back as a
        // value rather than throwing; only a git that cannot be started throws here.
        var result = await RunAsync(dir, ["check-ignore", "-q", "--", relative], ct);
        // With -q, git check-ignore reports through its exit code alone: 0 means ignored, 1 means
        // not ignored, and any other code is a failure, described with git's stderr.
        return result.ExitCode switch
        {
            0 => new IgnoreProbe(true, null),
            1 => new IgnoreProbe(false, null),
            _ => new IgnoreProbe(null, $"git check-ignore exit {result.ExitCode}: {result.Stderr.Trim()}"),
        };
    }

    public async Task<(string ExcludePath, string Pattern, bool Appended)> AddAsync(
        string dir, string relative, string comment, CancellationToken ct)
    {
        // --show-prefix prints the directory's path below the work tree root with a trailing
        // slash, or nothing at the root; the exclude pattern is anchored at the root, so this
        // prefix is joined on: dir "sub" with relative "out" gives "/sub/out".
        var prefix = (await OutputAsync(dir, ["rev-parse", "--show-prefix"], ct)).TrimEnd('\r', '\n');
        var relativeExcludePath = (await OutputAsync(dir, ["rev-parse", "--git-path", "info/exclude"], ct)).TrimEnd('\r', '\n');
        // git may print this path relative to dir, so it is combined with dir; if git prints an
        // absolute path, Path.Combine keeps that path unchanged.
        var excludePath = Path.GetFullPath(Path.Combine(dir, relativeExcludePath));
        var pattern = "/" + Escape(prefix + relative);
        return (excludePath, pattern, AppendLine(excludePath, pattern, comment, UnwritableCode));
    }

    public async Task<string> OutputAsync(
        string dir,
        IReadOnlyList<string> arguments,
        CancellationToken ct)
    {
        var result = await RunAsync(dir, arguments, ct);
        if (result.ExitCode != 0)
        {
            throw ConductorException.Instrument(
                GitFailedCode,
                ConductorMessages.Text("settings.git.exclude.git.failed", ("arguments", string.Join(' ', arguments)), ("dir", dir), ("exit", result.ExitCode), ("stderr", result.Stderr.Trim())),
                extensions: ErrorParams.Of(("arguments", string.Join(' ', arguments)), ("dir", dir), ("exit", result.ExitCode), ("stderr", result.Stderr.Trim())));
        }
        return result.Stdout;
    }

    private async Task<ProcessResult> RunAsync(string dir, IReadOnlyList<string> arguments,
        CancellationToken ct)
    {
        try
        {
            return await processRunner.RunAsync("git", arguments, dir, cancellationToken: ct);
        }
        catch (Win32Exception exception)
        {
            throw ConductorException.Instrument(
                GitUnavailableCode,
                ConductorMessages.Text("settings.git.exclude.git.unavailable", ("error", exception.Message), ("dir", dir)),
                exception,
                ErrorParams.Of(("error", exception.Message), ("dir", dir)));
        }
    }

    public static bool AppendLine(
        string excludePath,
        string pattern,
        string comment,
        string errorCode)
    {
        try
        {
            // A missing exclude file is read as empty text. A line that already matches the
            // pattern exactly, ignoring a trailing CR, makes the method return false without
            // writing anything.
            var current = File.Exists(excludePath) ? File.ReadAllText(excludePath) : "";
            var lines = current.Split('\n');
            if (lines.Any(line => line.TrimEnd('\r') == pattern))
            {
                return false;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(excludePath)!);
            // If the existing text does not end in a newline, one is added first so that the
            // comment line starts on a line of its own.
            var separator = current.Length == 0 || current.EndsWith('\n') ? "" : "\n";
            File.AppendAllText(excludePath, $"{separator}# {comment}\n{pattern}\n");
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw ConductorException.Instrument(
                errorCode,
                ConductorMessages.Text("settings.git.exclude.unwritable", ("path", excludePath), ("error", exception.Message)),
                exception,
                ErrorParams.Of(("path", excludePath), ("error", exception.Message)));
        }
    }

    /// <summary>
    /// Backslash-escapes glob characters so that git matches the path literally: "a*b" becomes
    /// "a\*b".
    /// </summary>
    public static string Escape(string relative)
        => string.Concat(relative.Select(character => character is '*' or '?' or '[' or '\\'
            ? $"\\{character}"
            : character.ToString()));

    /// <summary>
    /// Whether neither `path` nor any ancestor is itself a repository: no .git
    /// entry and not a bare repository layout. A directory whose entries cannot
    /// be asked (not absent, permissions) cannot be cleared, so it answers
    /// not-outside.
    /// </summary>
    internal static bool IsOutsideAnyRepository(string path)
    {
        // The walk climbs from path to the filesystem root, where Parent is null. It fails as soon
        // as any directory has a .git entry or contains HEAD, objects and refs together.
        for (var directory = new DirectoryInfo(path); directory is not null; directory = directory.Parent)
        {
            if (!IsAbsent(directory.FullName, ".git"))
            {
                return false;
            }
            // A bare repository has no .git entry but holds HEAD, objects and refs itself.
            if (!IsAbsent(directory.FullName, "HEAD")
                && !IsAbsent(directory.FullName, "objects")
                && !IsAbsent(directory.FullName, "refs"))
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsAbsent(string dir, string name)
    {
        try
        {
            File.GetAttributes(Path.Combine(dir, name));
            return false;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
