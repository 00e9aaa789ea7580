/*
 * Commits approved manifest text for a single file in a git worktree, on top of an expected base
 * commit, running git through an IProcessRunner. CommitAsync refuses when HEAD has moved from the
 * base. After writing and committing, it checks that the new commit's parent is the base and that
 * the committed blob equals the text. On listed failures after the HEAD check, it calls
 * RollbackAsync to return the file to its base state and raises a ConductorException carrying the
 * rollback sentence. RollbackAsync acts only when HEAD is the base or its direct child touching no
 * other path, and only when the file holds either the approved text or the base version.
 */
using System.Text;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Status;

public sealed class ScopeManifestCommitter(IProcessRunner runner)
{
    public async Task<string> CommitAsync(string worktree, string fileName, string baseCommit, string text,
        string message, CancellationToken ct)
    {
        // This check is outside the try block, so a moved HEAD throws the conflict with nothing
        // written and no rollback attempted.
        var head = await HeadAsync(worktree, ct);
        if (!string.Equals(head, baseCommit, StringComparison.OrdinalIgnoreCase))
            throw BaseMoved(head, baseCommit, $"HEAD {head}, onizleme {baseCommit} uzerinde kuruldu. Hicbir sey YAZILMADI: onizlemeyi yenileyin.");
        string commit;
        try
        {
            // Written without a BOM so the bytes can match the text compared after the commit.
            File.WriteAllText(Path.Combine(worktree, fileName), text, Utf8NoBom);
            await GitAsync(worktree, ct, "add", "--", fileName);
            // The pathspec limits the commit to this file, so other staged paths are not included.
            await GitAsync(worktree, ct, "commit", "-q", "-m", message, "--", fileName);
            commit = await HeadAsync(worktree, ct);
            // The new commit must sit directly on the base; anything else is reported with
            // UnexpectedCode and rolled back.
            var parent = (await GitAsync(worktree, ct, "rev-parse", commit + "^")).Trim();
            if (!string.Equals(parent, baseCommit, StringComparison.OrdinalIgnoreCase))
                throw ConductorException.Instrument(UnexpectedCode,
                    $"commit {commit} ebeveyni {parent}, beklenen taban {baseCommit}.",
                    extensions: ErrorParams.Of(
                        ("commit", commit), ("parent", parent), ("baseCommit", baseCommit),
                        ("rollback", null)));
            // Reads the blob back from the commit, with backslashes turned into the forward
            // slashes git paths use, and compares it ordinally to catch line-ending conversion or
            // filters.
            var committed = await GitAsync(worktree, ct, "show", commit + ":" + fileName.Replace('\\', '/'));
            if (!string.Equals(committed, text, StringComparison.Ordinal))
                throw ConductorException.Instrument(MismatchCode,
                    $"commit {commit} icindeki {fileName} onaylanan metinle ayni degil (satir sonu donusumu ya da filtre).",
                    extensions: ErrorParams.Of(
                        ("commit", commit), ("fileName", fileName), ("rollback", null)));
        }
        catch (Exception ex) when (ex is ConductorException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            throw await WithRollbackAsync(worktree, fileName, baseCommit, text, ex);
        }
        return commit;
    }

    public async Task<ScopeRollback> RollbackAsync(string worktree, string fileName, string baseCommit, string text,
        CancellationToken ct)
    {
        var head = await HeadAsync(worktree, ct);
        var onBase = string.Equals(head, baseCommit, StringComparison.OrdinalIgnoreCase);
        if (!onBase)
        {
            // When HEAD is not the base, it is accepted only as a child whose parent equals the
            // base.
            var parent = await runner.RunAsync("git", ["rev-parse", head + "^"], worktree, ct: ct);
            if (!parent.Success || !string.Equals(parent.Stdout.Trim(), baseCommit, StringComparison.OrdinalIgnoreCase))
                return new ScopeRollback(false, $"geri alma YAPILMADI: HEAD {head} ne taban {baseCommit} ne onun tek cocugu -- agaci elle dogrulayin");
            // NUL-separated names keep unusual file names intact; a change to any path other than
            // fileName blocks the rollback.
            var changed = await runner.RunAsync("git", ["diff", "--name-only", "-z", baseCommit, head], worktree, ct: ct);
            var paths = changed.Stdout.Split('\0', StringSplitOptions.RemoveEmptyEntries);
            if (!changed.Success || paths.Any(p => !string.Equals(p, fileName.Replace('\\', '/'), StringComparison.Ordinal)))
                return new ScopeRollback(false, $"geri alma YAPILMADI: HEAD {head} {fileName} disinda yollara dokunuyor ya da okunamadi -- agaci elle dogrulayin");
        }
        // Runs before any git state is changed, so a refusal leaves both the tree and HEAD as they
        // were.
        var foreignEdit = await ForeignEditAsync(worktree, fileName, baseCommit, text, ct);
        if (foreignEdit is not null)
            return new ScopeRollback(false, "geri alma YAPILMADI: " + foreignEdit + " -- dosyaya dokunulmadi, agaci elle dogrulayin");
        if (!onBase)
        {
            // A soft reset moves HEAD back to the base while leaving the index and working tree
            // for the restore below.
            var unstage = await runner.RunAsync("git", ["reset", "-q", "--soft", baseCommit], worktree, ct: ct);
            if (!unstage.Success) return new ScopeRollback(false,
                $"geri alma DUSTU (git reset --soft exit {unstage.ExitCode}: {unstage.Stderr.Trim()}) -- agaci elle dogrulayin");
        }
        // cat-file -e succeeds only if the file exists in the base commit, which decides between a
        // checkout and a removal.
        var inBase = await runner.RunAsync("git",
            ["cat-file", "-e", baseCommit + ":" + fileName.Replace('\\', '/')], worktree, ct: ct);
        var restore = inBase.Success
            ? await runner.RunAsync("git", ["checkout", "-q", baseCommit, "--", fileName], worktree, ct: ct)
            : await runner.RunAsync("git", ["rm", "-q", "-f", "--ignore-unmatch", "--", fileName], worktree, ct: ct);
        if (restore.Success && !inBase.Success)
        {
            // When the file did not exist in the base, the working copy is deleted as well;
            // File.Delete does not throw for a file that is already gone.
            try { File.Delete(Path.Combine(worktree, fileName)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new ScopeRollback(false,
                    $"geri alma DUSTU ({fileName} silinemedi: {ex.Message}) -- agaci elle dogrulayin");
            }
        }
        // Done is true only when the checkout or removal succeeded.
        return restore.Success
            ? new ScopeRollback(true, fileName + " " + baseCommit + "'e geri alindi; diger yollara dokunulmadi")
            : new ScopeRollback(false,
                $"geri alma DUSTU (git {(inBase.Success ? "checkout" : "rm")} exit {restore.ExitCode}: {restore.Stderr.Trim()}) -- agaci elle dogrulayin");
    }

    /// <summary>
    /// Returns null when the file holds the approved text or the base version. This includes the
    /// file being absent both on disk and in the base, since null equals null. Otherwise it returns
    /// a description, including when the file cannot be read.
    /// </summary>
    async Task<string?> ForeignEditAsync(string worktree, string fileName, string baseCommit, string text, CancellationToken ct)
    {
        var path = Path.Combine(worktree, fileName);
        string? current;
        try
        {
            current = File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return fileName + " okunamadi (" + ex.Message + ")";
        }
        if (string.Equals(current, text, StringComparison.Ordinal)) return null;
        var baseResult = await runner.RunAsync("git", ["show", baseCommit + ":" + fileName.Replace('\\', '/')], worktree, ct: ct);
        string? fromBase = baseResult.Success ? baseResult.Stdout : null;
        return string.Equals(current, fromBase, StringComparison.Ordinal)
            ? null
            : fileName + " bu yazimdan baska bir degisiklik tasiyor";
    }

    async Task<Exception> WithRollbackAsync(string worktree, string fileName, string baseCommit, string text,
        Exception cause)
    {
        // Uses CancellationToken.None so the rollback still runs when the cause was a
        // cancellation.
        var rollback = await RollbackAsync(worktree, fileName, baseCommit, text, CancellationToken.None);
        // A ConductorException keeps its code and extensions; any other exception is reported
        // under FailedCode with its message as "error".
        var (code, extensions) = cause is ConductorException cf
            ? (cf.Code, cf.Extensions ?? ErrorParams.Of())
            : (FailedCode, Failed(null, null, null, cause.Message));
        // The extensions are copied into an ordinal dictionary, and "rollback" is set to the
        // rollback sentence, replacing any earlier value.
        return ConductorException.Instrument(code, cause.Message + " " + rollback.Sentence + ".", cause,
            new Dictionary<string, object?>(extensions, StringComparer.Ordinal)
            {
                ["rollback"] = rollback.Sentence
            });
    }

    async Task<string> HeadAsync(string worktree, CancellationToken ct) =>
        (await GitAsync(worktree, ct, "rev-parse", "HEAD")).Trim();

    async Task<string> GitAsync(string worktree, CancellationToken ct, params string[] args)
    {
        var result = await runner.RunAsync("git", args, worktree, ct: ct);
        if (!result.Success)
        {
            // Only the first two arguments go into the message, for example "commit -q".
            var arguments = string.Join(' ', args.Take(2));
            var stderr = result.Stderr.Trim();
            throw ConductorException.Instrument(FailedCode,
                $"git {arguments} exit {result.ExitCode}: {stderr}",
                extensions: Failed(arguments, result.ExitCode, stderr, null));
        }
        return result.Stdout;
    }

    /// <summary>
    /// Every key is always present; "rollback" starts as null and is filled in by
    /// WithRollbackAsync.
    /// </summary>
    static IReadOnlyDictionary<string, object?> Failed(string? arguments, int? exitCode, string? stderr, string? error) =>
        ErrorParams.Of(
            ("arguments", arguments), ("exitCode", exitCode), ("stderr", stderr),
            ("error", error), ("rollback", null));

    internal static ConductorException BaseMoved(string head, string baseCommit, string message) =>
        ConductorException.Conflict("scope.apply.base.moved", message,
            extensions: ErrorParams.Of(("head", head), ("baseCommit", baseCommit)));

    internal const string FailedCode = "scope.apply.commit.failed";
    internal const string MismatchCode = "scope.apply.commit.mismatch";
    internal const string UnexpectedCode = "scope.apply.commit.unexpected";

    /// <summary>
    /// UTF8Encoding(false) emits no byte-order mark.
    /// </summary>
    static readonly UTF8Encoding Utf8NoBom = new(false);
}

/// <summary>
/// Sentence is appended to the error message and stored under "rollback"; Done tells whether the
/// file was restored.
/// </summary>
public sealed record ScopeRollback(bool Done, string Sentence);
