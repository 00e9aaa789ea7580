using System.Text.Json;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Denies <c>turn accept</c> when its own diff stepped on a surface the lane pass is obliged to freeze.
/// A design-pinning doc under the declared <c>alwaysLoaded</c> prefixes, or the committed acceptance matrix itself
/// (the fixed asserter and its committed profiles), must carry a current owner decision for the phase being
/// accepted or the gate denies, with the missing provenance named. A verification recorded by the lane itself is
/// not that decision: it resolves with the lane's own answer, nobody was asked, and accepting on it commits the
/// lane's opinion as a decision no principal ever made -- the two answers the task requires to be told apart.
/// Precedence with the read-behind denial is an owner decision and is not decided here: neither precedes the other.
/// </summary>
internal sealed class TurnAcceptSurfaceGate
{
    /// <summary>Pinned in messages.tr; the error-code test pins the literal.</summary>
    public const string UnapprovedCode = "turn.accept.surface.unapproved";

    /// <summary>An evidence source that could not be read is reported, never treated as approved or absent.</summary>
    public const string UnreadableCode = "turn.accept.surface.unreadable";

    private const int ListedPathLimit = 10;

    private readonly ITaskServerClient taskServer;
    private readonly Func<IReadOnlyList<string>, string, CancellationToken, Task<ProcessResult>> runGit;
    private readonly string scopesFileName;

    public TurnAcceptSurfaceGate(ITaskServerClient taskServer, Func<IReadOnlyList<string>, string, CancellationToken, Task<ProcessResult>> runGit, string scopesFileName)
    {
        this.taskServer = taskServer;
        this.runGit = runGit;
        this.scopesFileName = scopesFileName;
    }

    /// <summary>
    /// Approved when there is no frozen surface, or a current owner decision exists for the phase. Denies otherwise,
    /// naming the files matched and the answer still missing. Re-reads the declared list HEAD holds, not the lane
    /// worktree's copy, so a registration the lane made in its own diff is no self-extension.
    /// </summary>
    public async Task RequireApprovalAsync(string taskRef, int taskNumber, int phaseNumber, bool? hasCheckpoint, string laneCommit, string repoRoot, string resolutionPath, CancellationToken ct)
    {
        var target = $"{taskRef} F{phaseNumber}";
        var surfaces = await ReadSurfacesAsync(target, repoRoot, ct);
        if (surfaces.Count == 0)
        {
            return;
        }

        var changed = await ReadChangedPathsAsync(target, laneCommit, repoRoot, ct);
        var touched = changed
            .Select(path => (Path: path, Surface: surfaces.FirstOrDefault(s => RepoPaths.Covers(s.Prefix, path))))
            .Where(t => t.Surface is not null)
            .Select(t => (t.Path, Surface: t.Surface!))
            .ToList();
        if (touched.Count == 0)
        {
            return;
        }

        if (hasCheckpoint is null)
        {
            throw ConductorException.Instrument(UnreadableCode, ConductorMessages.Text(
                "turn.accept.surface.unreadable#checkpoint",
                ("target", target),
                ("touched", DescribeTouched(touched))));
        }

        if (hasCheckpoint == false)
        {
            throw ConductorException.Rejected(UnapprovedCode, ConductorMessages.Text(
                "turn.accept.surface.unapproved#no.checkpoint",
                ("target", target),
                ("touched", DescribeTouched(touched)),
                ("resolution", resolutionPath)));
        }

        var questions = (await ReadQuestionsAsync(target, taskNumber, phaseNumber, DescribeTouched(touched), ct)).Questions;
        var verified = questions
            .Where(q => q.Kind == "verification" && !q.IsOpen)
            .ToList();

        // A verification whose verdict is unreadable is not a missing decision, and calling it one would
        // send the operator off to record an answer that could never close this denial. It is reported
        // under the read code with the row named and the verdict the task produced for it.
        var unreadable = verified.Where(q => !PhaseQuestion.Verdicts.Contains(q.Verdict ?? "")).ToList();
        if (unreadable.Count > 0)
        {
            var empty = ConductorMessages.Text("turn.accept.surface#part.verdict.empty");
            var verdicts = string.Join("; ", unreadable.Select(q => $"{Describe(q)}: '{q.Verdict ?? empty}'"));
            throw Unreadable(target, ConductorMessages.Text(
                "turn.accept.surface.unreadable#part.verdict",
                ("touched", DescribeTouched(touched)),
                ("verdicts", verdicts)));
        }

        // A verdict is the owner's statement about architectural behaviour only when it says the lane
        // observation holds. Any other reading is not an approval, and letting it through would let a
        // phase the owner declared contradicting pass on a pinned surface it could not have passed on.
        var negative = verified.Where(q => q.Verdict != "DOGRULANDI").ToList();
        if (negative.Count > 0)
        {
            throw ConductorException.Rejected(UnapprovedCode, ConductorMessages.Text(
                "turn.accept.surface.unapproved#negative",
                ("target", target),
                ("touched", DescribeTouched(touched)),
                ("verdicts", string.Join("; ", negative.Select(q => $"{Describe(q)}: {q.Verdict}"))),
                ("verified", "DOGRULANDI"),
                ("unverified", "DOGRULANMADI"),
                ("conditional", "KOSULLU"),
                ("unmeasured", "OLCULMEDI")));
        }

        var fromPrincipal = verified.Where(q => q.AnswerOwner == "human-principal").ToList();
        if (fromPrincipal.Count > 0)
        {
            return;
        }

        throw ConductorException.Rejected(UnapprovedCode, ConductorMessages.Text(
            "turn.accept.surface.unapproved#missing",
            ("target", target),
            ("touched", DescribeTouched(touched)),
            ("missing", DescribeMissingApproval(questions)),
            ("verified", "DOGRULANDI")));
    }

    private static string Describe(PhaseQuestion q) =>
        q.Kind == "verification"
            ? ConductorMessages.Text("turn.accept.surface#part.question.verification", ("ordinal", q.Ordinal), ("owner", q.AnswerOwner))
            : ConductorMessages.Text("turn.accept.surface#part.question.decision", ("ordinal", q.Ordinal), ("owner", q.AnswerOwner));

    /// <summary>What is still missing, named per row: decisions, and verifications with no verdict on them yet.</summary>
    private static string DescribeMissingApproval(IReadOnlyList<PhaseQuestion> questions)
    {
        var parts = new List<string>();
        var openVerification = questions.Count(q => q.Kind == "verification" && q.AnswerOwner == "human-principal" && q.IsOpen);
        if (openVerification > 0)
        {
            var count = openVerification;
            parts.Add(ConductorMessages.Text("turn.accept.surface#part.missing.open", ("count", count)));
        }

        var decisions = questions.Where(q => q.Kind != "verification" && !q.IsOpen).ToList();
        if (decisions.Count > 0)
        {
            parts.Add(ConductorMessages.Text("turn.accept.surface#part.missing.decisions", ("questions", string.Join(", ", decisions.Select(Describe)))));
        }

        if (parts.Count == 0)
        {
            parts.Add(ConductorMessages.Text("turn.accept.surface#part.missing.none"));
        }

        return string.Join("; ", parts);
    }

    private async Task<IReadOnlyList<AlwaysLoadedSurface>> ReadSurfacesAsync(string target, string repoRoot, CancellationToken ct)
    {
        // The declared list comes from HEAD, like the scopes the lane pass is judged against (TurnScopeReader):
        // objects that do not exist there are read empty, and reading the worktree copy would let a lane that
        // edits the list un-declare its own surface. A declared list that is present but unreadable denies too.
        var read = await WorktreeScopesFile.ReadAtHeadAsync((args, token) => runGit(args, repoRoot, token), repoRoot, scopesFileName, ct);
        if (read.Failure is { } failure)
        {
            throw Unreadable(target, ConductorMessages.Text(
                "turn.accept.surface.unreadable#part.list.unread",
                ("file", scopesFileName),
                ("failure", failure)));
        }

        if (read.File is null)
        {
            return [];
        }

        try
        {
            return read.File.AlwaysLoaded();
        }
        catch (JsonException ex)
        {
            throw Unreadable(target, ConductorMessages.Text(
                "turn.accept.surface.unreadable#part.list.unparsable",
                ("file", scopesFileName),
                ("error", ex.Message)));
        }
    }

    /// <summary>
    /// Every path the lane commit differs from the lane's own base, so a registration or an acceptance matrix the
    /// lane edited surfaces here like any other touched file (main `...commit`, same argument the read-behind gate
    /// makes). Renames are reported as delete plus add, so a renamed declared doc cannot quietly stop matching.
    /// </summary>
    private async Task<IReadOnlyList<string>> ReadChangedPathsAsync(string target, string laneCommit, string repoRoot, CancellationToken ct)
    {
        var mergeBase = await runGit(["merge-base", "HEAD", laneCommit], repoRoot, ct);
        var baseSha = mergeBase.Stdout.Trim();
        if (!mergeBase.Success || baseSha.Length == 0)
        {
            throw Unreadable(target, ConductorMessages.Text(
                "turn.accept.surface.unreadable#part.merge.base",
                ("commit", laneCommit),
                ("exitCode", mergeBase.ExitCode),
                ("tail", TurnSessionHost.Tail(mergeBase.Stderr, mergeBase.Stdout))));
        }

        var diff = await runGit(["diff", "--name-only", "--no-renames", "-z", baseSha, laneCommit], repoRoot, ct);
        if (!diff.Success)
        {
            throw Unreadable(target, ConductorMessages.Text(
                "turn.accept.surface.unreadable#part.diff",
                ("base", baseSha),
                ("commit", laneCommit),
                ("exitCode", diff.ExitCode),
                ("tail", TurnSessionHost.Tail(diff.Stderr, diff.Stdout))));
        }

        // Paths reach us repo-relative with forward slashes exactly as `git diff` prints them.
        return diff.Stdout.Split('\0', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private async Task<PhaseQuestionList> ReadQuestionsAsync(string target, int taskNumber, int phaseNumber, string touchedText, CancellationToken ct)
    {
        try
        {
            return await taskServer.ListPhaseQuestionsAsync(taskNumber, phaseNumber, ct);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            throw Unreadable(target, ConductorMessages.Text(
                "turn.accept.surface.unreadable#part.questions",
                ("touched", touchedText),
                ("error", ex.Message)));
        }
    }

    private static string DescribeTouched(IReadOnlyList<(string Path, AlwaysLoadedSurface Surface)> touched)
    {
        var shown = touched.Take(ListedPathLimit).Select(t => $"{t.Path} [{t.Surface.Prefix}: {t.Surface.Surface}]");
        var rest = touched.Count <= ListedPathLimit ? "" : ConductorMessages.Text("turn.accept.surface#part.touched.rest", ("count", touched.Count - ListedPathLimit));
        return ConductorMessages.Text("turn.accept.surface#part.touched", ("count", touched.Count), ("paths", string.Join("; ", shown)), ("rest", rest));
    }

    /// <summary>An obstruction under the read code, both readings at once: never read as approved, never read as absent.</summary>
    private static ConductorException Unreadable(string target, string detail) =>
        ConductorException.Instrument(UnreadableCode, ConductorMessages.Text(
            "turn.accept.surface.unreadable",
            ("target", target),
            ("detail", detail)));
}
