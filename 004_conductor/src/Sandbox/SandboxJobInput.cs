/*
 * Prepares a sandbox job's input: it resolves a job folder by a single plain name, copies only the
 * fixed input files into a target folder, and can delete the source afterwards. Resolve and Copy
 * reject links and unsafe names, and Copy checks every file and the total size before it copies
 * anything. Failures are raised as coded ConductorException values with localized text, while
 * RemoveSource reports failure as a returned message.
 */
using System.Text.RegularExpressions;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Sandbox;

/// <summary>Is klasorunun girdisi: adin cozulmesi, yalniz env.json + script.ts kopyasi, kaynagin silinmesi.</summary>
public static partial class SandboxJobInput
{
    /// <summary>
    /// The only files ever copied; any other file in the source folder is left behind.
    /// </summary>
    public static readonly IReadOnlyList<string> Files = ["env.json", "script.ts"];

    [GeneratedRegex("^[A-Za-z0-9_.-]+$")]
    private static partial Regex Name();

    /// <summary>Tek parcali is adini jobs klasoru altinda cozer; baglanti ve yol reddedilir.</summary>
    public static string Resolve(string jobsDir, string jobName)
    {
        var path = Path.Combine(jobsDir, jobName);
        // The pattern allows no path separators, but "." and ".." still match it, so they are
        // rejected by name. A folder that is a symbolic link or junction is rejected too.
        if (!Name().IsMatch(jobName) || jobName is "." or ".." || new DirectoryInfo(path).LinkTarget is not null)
            throw ConductorException.Rejected(SandboxJobCodes.InputPathInvalid,
                ConductorMessages.Text(SandboxJobCodes.InputPathInvalid, ("name", jobName)));
        // Checked after the name checks, so a bad name is reported as invalid rather than missing.
        if (!Directory.Exists(path))
            throw ConductorException.NotFound(SandboxJobCodes.InputMissing,
                ConductorMessages.Text(SandboxJobCodes.InputMissing, ("path", path)));
        return path;
    }

    /// <summary>Girdi dosyalarini hedefe kopyalar; eksik, baglanti ya da sinir asimi reddedilir.</summary>
    public static void Copy(string source, string target, int maxBytes)
    {
        var files = Files.Select(f => new FileInfo(Path.Combine(source, f))).ToList();
        foreach (var file in files)
        {
            // Every file is checked before any copy starts, so one missing file leaves the target
            // untouched.
            if (!file.Exists)
                throw ConductorException.NotFound(SandboxJobCodes.InputMissing,
                    ConductorMessages.Text(SandboxJobCodes.InputMissing, ("path", file.FullName)));
            if (file.LinkTarget is not null)
                throw ConductorException.Rejected(SandboxJobCodes.InputPathInvalid,
                    ConductorMessages.Text(SandboxJobCodes.InputPathInvalid, ("name", file.Name)));
        }
        // Sums both files, so 600 plus 500 bytes against a 1024-byte limit is rejected even though
        // each file fits alone.
        var total = files.Sum(f => f.Length);
        if (total > maxBytes)
            throw ConductorException.Rejected(SandboxJobCodes.InputTooLarge,
                ConductorMessages.Text(SandboxJobCodes.InputTooLarge, ("bytes", total), ("max", maxBytes)));
        try
        {
            // CopyTo does not overwrite, so a file already present in the target raises
            // IOException, which is reported as unreadable input.
            Directory.CreateDirectory(target);
            foreach (var file in files)
                file.CopyTo(Path.Combine(target, file.Name));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw ConductorException.Instrument(SandboxJobCodes.InputUnreadable,
                ConductorMessages.Text(SandboxJobCodes.InputUnreadable, ("error", ex.Message)), ex);
        }
    }

    /// <summary>Kopyasi alinan kaynak klasoru siler; silinemezse nedenini dondurur.</summary>
    public static string? RemoveSource(string source)
    {
        try
        {
            // Deletes the whole folder, including anything beyond the copied files.
            Directory.Delete(source, recursive: true);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors turn into a returned message; any other exception
            // propagates.
            return ex.Message;
        }
    }
}
