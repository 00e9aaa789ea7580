using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Commits;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// The conductor's build gate: the health claims that narrate a
/// dispatch, gathered from the repository being dispatched, never the conductor's
/// own checkout.
/// </summary>
public sealed class DispatchBuildGate
{
    /// <summary>The one executable every phase's steps run under.</summary>
    public const string Executable = "dotnet";

    /// <summary>How many build-output lines a failure report carries: the
    /// tail names the failing step without an unbounded payload.</summary>
    public const int MaxReportedOutputLines = 40;

    /// <summary>How many unowned changed paths a gate claim names inline: the gate is
    /// observability, not a repository listing.</summary>
    public const int MaxReportedUnownedPaths = 10;

    /// <summary>Paths per git invocation for the line counts and diffs, so the
    /// argument list stays a reviewable length.</summary>
    private const int LineCountChunk = 100;

    /// <summary>A sequence read that cannot answer: a host fault rather than a
    /// measured zero.</summary>
    private sealed class SequenceUnreadable : Exception
    {
        public SequenceUnreadable(string reason) : base(reason) { }
    }

    /// <summary>One live evidence branch, its tip and its owner, if any.</summary>
    private sealed record EvidenceSide(string Branch, string Tip, PhaseCommitOwner Owner);

    private readonly IProcessRunner processRunner;
    private readonly IOptions<ConductorOptions> options;

    /// <summary>Graph blobs shared by every commit tree this gate loads.</summary>
    private readonly CommitBuildTreeView.BlobCache graphBlobs = new();

    public DispatchBuildGate(IProcessRunner processRunner, IOptions<ConductorOptions> options)
    {
        this.processRunner = processRunner;
        this.options = options;
    }

    private BuildGateSettings Settings => options.Value.BuildGate;

    /// <summary>
    /// The paths changed between the merge base of <paramref name="changeBase"/> and
    /// <paramref name="head"/> (the working tree, untracked files included, when no head
    /// is named). A named head that collapses onto its base reads the owner's own phase
    /// range instead.
    /// </summary>
    public async Task<(BuildChanges Changes, string Failure)> ReadChangesAsync(
        string workingDirectory,
        string changeBase,
        string head,
        CancellationToken cancellationToken,
        BuildChangeOwner owner = null)
    {
        try
        {
            var target = head ?? "HEAD";
            var mergeBase = await processRunner.RunAsync(
                "git",
                ["merge-base", changeBase, target],
                workingDirectory,
                cancellationToken: cancellationToken);
            var baseSha = mergeBase.Stdout.Trim();
            if (!mergeBase.Success || baseSha.Length == 0)
            {
                return (null, ConductorMessages.Text(
                    "build.gate.changes.merge.base.unread",
                    ("base", changeBase), ("head", target),
                    ("exit", mergeBase.ExitCode), ("stderr", mergeBase.Stderr.Trim())));
            }

            string[] range = head is null ? [baseSha] : [baseSha, head];
            var diff = await processRunner.RunAsync(
                "git",
                ["diff", "--name-only", "--no-renames", "-z", .. range],
                workingDirectory,
                cancellationToken: cancellationToken);
            if (!diff.Success)
            {
                return (null, ConductorMessages.Text(
                    "build.gate.changes.diff.unread",
                    ("exit", diff.ExitCode), ("stderr", diff.Stderr.Trim())));
            }

            var paths = SplitZ(diff.Stdout);

            // A head that sits on its own merge base has nothing in the range; the
            // owner's phase commits name what the dispatch actually carries.
            if (head is not null && owner is not null && paths.Count == 0)
            {
                var resolved = await processRunner.RunAsync(
                    "git",
                    ["rev-parse", "--verify", "--end-of-options", head + "^{commit}"],
                    workingDirectory,
                    cancellationToken: cancellationToken);
                if (!resolved.Success)
                {
                    return (null, ConductorMessages.Text(
                        "build.gate.changes.head.unresolved",
                        ("head", head), ("exit", resolved.ExitCode), ("stderr", resolved.Stderr.Trim())));
                }

                var headSha = resolved.Stdout.Trim();
                if (string.Equals(headSha, baseSha, StringComparison.OrdinalIgnoreCase))
                {
                    return await ReadPhaseChangesAsync(
                        workingDirectory, changeBase, head, headSha, owner, cancellationToken);
                }
            }

            if (head is null)
            {
                var untracked = await processRunner.RunAsync(
                    "git",
                    ["ls-files", "--others", "--exclude-standard", "--full-name", "-z"],
                    workingDirectory,
                    cancellationToken: cancellationToken);
                if (!untracked.Success)
                {
                    return (null, ConductorMessages.Text(
                        "build.gate.changes.untracked.unread",
                        ("exit", untracked.ExitCode), ("stderr", untracked.Stderr.Trim())));
                }

                paths = [.. paths, .. SplitZ(untracked.Stdout)];
            }

            return (new BuildChanges(
                baseSha,
                head ?? "calisma-agaci",
                paths.Distinct(StringComparer.Ordinal).ToList(),
                null), null);
        }
        catch (Exception exception) when (ExpectedFailures.IsExpected(exception))
        {
            return (null, ConductorMessages.Text(
                "build.gate.changes.unread",
                ("type", exception.GetType().Name), ("error", exception.Message)));
        }
    }

    /// <summary>The collapsed range's own phase: the owner's commits on the head's
    /// first-parent line, diffed from the parent of the oldest one.</summary>
    private async Task<(BuildChanges Changes, string Failure)> ReadPhaseChangesAsync(
        string workingDirectory,
        string changeBase,
        string head,
        string headSha,
        BuildChangeOwner owner,
        CancellationToken cancellationToken)
    {
        var collapsed = ConductorMessages.Text(
            "build.gate.changes.collapsed",
            ("base", BuildChanges.Short(changeBase)), ("head", BuildChanges.Short(head)));
        var (phaseBase, commits, failure) = await ReadPhaseBaseAsync(
            workingDirectory, headSha, owner, cancellationToken);
        if (phaseBase is null)
        {
            return (new BuildChanges(
                headSha,
                head,
                Array.Empty<string>(),
                ConductorMessages.Text(
                    "build.gate.changes.collapsed#part.phase.unbuilt",
                    ("collapsed", collapsed), ("failure", failure))), null);
        }

        var diff = await processRunner.RunAsync(
            "git",
            ["diff", "--name-only", "--no-renames", "-z", phaseBase, head],
            workingDirectory,
            cancellationToken: cancellationToken);
        if (!diff.Success)
        {
            return (null, ConductorMessages.Text(
                "build.gate.changes.diff.unread",
                ("exit", diff.ExitCode), ("stderr", diff.Stderr.Trim())));
        }

        return (new BuildChanges(
            phaseBase,
            head,
            SplitZ(diff.Stdout).Distinct(StringComparer.Ordinal).ToList(),
            ConductorMessages.Text(
                "build.gate.changes.collapsed#part.phase.range",
                ("collapsed", collapsed), ("commits", commits), ("owner", owner))), null);
    }

    /// <summary>The parent of the owner's oldest phase commit, with the phase's commit
    /// count; the head itself must be the owner's newest commit.</summary>
    private async Task<(string Base, int Commits, string Failure)> ReadPhaseBaseAsync(
        string workingDirectory,
        string headSha,
        BuildChangeOwner owner,
        CancellationToken cancellationToken)
    {
        List<string> arguments =
        [
            "log", "--first-parent", "-F",
            .. owner.SubjectPrefixes.Select(p => "--grep=" + p),
            "--format=%H%x1f%P%x1f%s",
            headSha
        ];
        var log = await processRunner.RunAsync(
            "git",
            arguments,
            workingDirectory,
            cancellationToken: cancellationToken);
        if (!log.Success)
        {
            return (null, 0, ConductorMessages.Text(
                "build.gate.changes.log.unread",
                ("exit", log.ExitCode), ("stderr", log.Stderr.Trim())));
        }

        var commits = LaneCommit.ParseLog(log.Stdout);
        if (commits is null)
        {
            return (null, 0, ConductorMessages.Text("build.gate.changes.log.unparsed"));
        }

        var owned = commits.Where(owner.Owns).ToList();
        if (owned.Count == 0 || !string.Equals(owned[0].Sha, headSha, StringComparison.OrdinalIgnoreCase))
        {
            return (null, 0, ConductorMessages.Text(
                "build.gate.changes.head.not.owned",
                ("head", BuildChanges.Short(headSha)), ("owner", owner)));
        }

        var oldest = owned[^1];
        return oldest.Parents.Count != 0
            ? (oldest.Parents[0], owned.Count, null)
            : (null, owned.Count, ConductorMessages.Text(
                "build.gate.changes.phase.root",
                ("commit", BuildChanges.Short(oldest.Sha))));
    }

    /// <summary>Line counts per path at <paramref name="revision"/>, or in the working
    /// tree (untracked files included) when no revision is named.</summary>
    public async Task<(IReadOnlyDictionary<string, int> Counts, string Failure)> ReadLineCountsAsync(
        string workingDirectory,
        string revision,
        IReadOnlyList<string> paths,
        CancellationToken cancellationToken)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        var prefix = revision is null ? "" : revision + ":";
        try
        {
            foreach (var chunk in paths.Chunk(LineCountChunk))
            {
                List<string> arguments =
                [
                    "grep", "-c", "-z", "-I", "--full-name", "-e", "^",
                    revision ?? "--untracked",
                    "--",
                    .. chunk.Select(p => ":(literal)" + p)
                ];
                var grep = await processRunner.RunAsync(
                    "git",
                    arguments,
                    workingDirectory,
                    cancellationToken: cancellationToken);
                if (grep.ExitCode is not (0 or 1))
                {
                    return (null, ConductorMessages.Text(
                        "build.gate.lines.grep.unread",
                        ("revision", revision ?? "calisma-agaci"),
                        ("exit", grep.ExitCode), ("stderr", grep.Stderr.Trim())));
                }

                foreach (var line in grep.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    var fields = line.Split('\0');
                    if (fields.Length == 2 && int.TryParse(fields[1].Trim(), out var count))
                    {
                        var path = fields[0].StartsWith(prefix, StringComparison.Ordinal)
                            ? fields[0][prefix.Length..]
                            : fields[0];
                        counts[path] = count;
                    }
                }
            }

            return (counts, null);
        }
        catch (Exception exception) when (ExpectedFailures.IsExpected(exception))
        {
            return (null, ConductorMessages.Text(
                "build.gate.lines.unread",
                ("revision", revision ?? "calisma-agaci"),
                ("type", exception.GetType().Name), ("error", exception.Message)));
        }
    }

    /// <summary>Renames inside the changed range whose both sides are among
    /// <paramref name="paths"/>, keyed by the new path.</summary>
    public async Task<(IReadOnlyDictionary<string, string> Renames, string Failure)> ReadRenamesAsync(
        string workingDirectory,
        BuildChanges changes,
        IReadOnlyList<string> paths,
        CancellationToken cancellationToken)
    {
        var head = changes.Head == "calisma-agaci" ? null : changes.Head;
        string[] range = head is null ? [changes.Base] : [changes.Base, head];
        var renames = new Dictionary<string, string>(StringComparer.Ordinal);
        if (paths.Count == 0)
        {
            return (renames, null);
        }

        try
        {
            var diff = await processRunner.RunAsync(
                "git",
                ["diff", "-M", "--diff-filter=R", "--name-status", "-z", "--no-color", "--no-ext-diff", .. range],
                workingDirectory,
                cancellationToken: cancellationToken);
            if (!diff.Success)
            {
                return (null, ConductorMessages.Text(
                    "build.gate.renames.diff.unread",
                    ("range", changes.Range), ("exit", diff.ExitCode), ("stderr", diff.Stderr.Trim())));
            }

            var wanted = paths.ToHashSet(StringComparer.Ordinal);
            foreach (var (from, to) in BuildSizeReport.ParseRenames(diff.Stdout))
            {
                if (wanted.Contains(from) && wanted.Contains(to))
                {
                    renames[to] = from;
                }
            }

            return (renames, null);
        }
        catch (Exception exception) when (ExpectedFailures.IsExpected(exception))
        {
            return (null, ConductorMessages.Text(
                "build.gate.renames.unread",
                ("range", changes.Range), ("type", exception.GetType().Name), ("error", exception.Message)));
        }
    }

    /// <summary>The zero-context diff of the changed paths, with untracked working-tree
    /// files read whole when the range ends at the working tree.</summary>
    public async Task<(BuildDiff Diff, string Failure)> ReadDiffAsync(
        string workingDirectory,
        BuildChanges changes,
        CancellationToken cancellationToken)
    {
        var head = changes.Head == "calisma-agaci" ? null : changes.Head;
        string[] range = head is null ? [changes.Base] : [changes.Base, head];
        try
        {
            var parts = new List<BuildDiff>();
            foreach (var chunk in changes.Paths.Chunk(LineCountChunk))
            {
                List<string> arguments =
                [
                    "diff", "-U0", "--no-renames", "--no-color", "--no-ext-diff", "--no-textconv",
                    "--src-prefix=a/", "--dst-prefix=b/",
                    .. range,
                    "--",
                    .. chunk.Select(p => ":(literal)" + p)
                ];
                var diff = await processRunner.RunAsync(
                    "git",
                    arguments,
                    workingDirectory,
                    cancellationToken: cancellationToken);
                if (!diff.Success)
                {
                    return (null, ConductorMessages.Text(
                        "build.gate.diff.range.unread",
                        ("range", changes.Range), ("exit", diff.ExitCode), ("stderr", diff.Stderr.Trim())));
                }

                parts.Add(BuildDiff.Parse(diff.Stdout));
            }

            if (head is null)
            {
                var untracked = await processRunner.RunAsync(
                    "git",
                    ["ls-files", "--others", "--exclude-standard", "--full-name", "-z"],
                    workingDirectory,
                    cancellationToken: cancellationToken);
                if (!untracked.Success)
                {
                    return (null, ConductorMessages.Text(
                        "build.gate.changes.untracked.unread",
                        ("exit", untracked.ExitCode), ("stderr", untracked.Stderr.Trim())));
                }

                var changed = changes.Paths.ToHashSet(StringComparer.Ordinal);
                var files = new List<BuildDiffFile>();
                foreach (var path in SplitZ(untracked.Stdout).Where(changed.Contains))
                {
                    files.Add(BuildDiff.Untracked(
                        path,
                        await File.ReadAllBytesAsync(Path.Combine(workingDirectory, path), cancellationToken)));
                }

                parts.Add(new BuildDiff(files, Array.Empty<string>()));
            }

            return (BuildDiff.Merge(parts), null);
        }
        catch (Exception exception) when (ExpectedFailures.IsExpected(exception))
        {
            return (null, ConductorMessages.Text(
                "build.gate.diff.unread",
                ("range", changes.Range), ("type", exception.GetType().Name), ("error", exception.Message)));
        }
    }

    /// <summary>The tree the changes end at: the working tree on disk, or the head commit's tree.</summary>
    public async Task<IBuildTreeView> ReadHeadTreeAsync(
        string workingDirectory,
        BuildChanges changes,
        CancellationToken cancellationToken)
    {
        if (changes.Head == "calisma-agaci")
        {
            return new DiskBuildTreeView(workingDirectory);
        }

        return await CommitBuildTreeView.LoadAsync(
            processRunner, workingDirectory, changes.Head, graphBlobs, cancellationToken);
    }

    /// <summary>The committed tree at the repository's HEAD, or an unreadable view naming why.</summary>
    public async Task<IBuildTreeView> ReadHeadCommitTreeAsync(string repoPath, CancellationToken cancellationToken)
    {
        var head = await ReadHeadAsync(repoPath, cancellationToken);
        if (head is null)
        {
            return new UnreadableBuildTreeView(
                repoPath + "@HEAD",
                ConductorMessages.Text("build.gate.head.unread"));
        }

        return await CommitBuildTreeView.LoadAsync(
            processRunner, repoPath, head, graphBlobs, cancellationToken);
    }

    private static List<string> SplitZ(string output) =>
        output.Split('\0', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p.Trim().Length > 0)
            .ToList();

    /// <summary>The HEAD commit, or <see langword="null"/> when it cannot be read.</summary>
    public async Task<string> ReadHeadAsync(string workingDirectory, CancellationToken cancellationToken)
    {
        try
        {
            var run = await processRunner.RunAsync(
                "git",
                ["rev-parse", "HEAD"],
                workingDirectory,
                cancellationToken: cancellationToken);
            var sha = run.Stdout.Trim();
            return run.Success && sha.Length > 0 ? sha : null;
        }
        catch (Exception exception) when (ExpectedFailures.IsExpected(exception))
        {
            return null;
        }
    }

    /// <summary>The scopes manifest as committed at HEAD; a failed read comes back named.</summary>
    public async Task<WorktreeScopesFile.HeadReading> ReadHeadManifestAsync(
        string repoPath,
        CancellationToken cancellationToken)
    {
        try
        {
            return await WorktreeScopesFile.ReadAtHeadAsync(
                processRunner, repoPath, options.Value.Worktree.ScopesFile, cancellationToken);
        }
        catch (Exception exception) when (ExpectedFailures.IsExpected(exception))
        {
            return new WorktreeScopesFile.HeadReading(
                null,
                CodedText.Of(
                    "scope.head.read.failed",
                    exception.GetType().Name + ": " + exception.Message,
                    ("exceptionType", exception.GetType().Name),
                    ("error", exception.Message)),
                null);
        }
    }

    /// <summary>
    /// What the orientation's bare invocation resolves to: the configured switch,
    /// overridden by the named request, with the steps the plan will run.
    /// </summary>
    public EffectiveBuildGate Resolve(
        string manifestRoot,
        BuildGateSelection selection = null,
        BuildChanges changes = null,
        PhaseArea area = null)
    {
        var settings = Settings;
        var named = new List<string>();
        var enabled = settings.Enabled;
        if (selection?.Enabled is { } on)
        {
            enabled = on;
            named.Add("enabled");
        }

        // The steps that will actually run, named so a plan can read the gate it will
        // settle against. A manifest that will not resolve is not enumerated.
        var resolved = ResolvePlan(manifestRoot, changes, area);
        return new EffectiveBuildGate(enabled, named,
            resolved.Plan is null ? null : resolved.Plan.Steps.Select(StepName).ToArray(),
            resolved.Note);
    }

    /// <summary>One declared step as a report names it: the verb label, then the
    /// project path (<c>build .../Api.csproj</c>, <c>test .../Tests.csproj</c>).</summary>
    public static string StepName(BuildStepSpec step) => $"{step.RunLabel} {step.Path}";

    /// <summary>
    /// The build plan a checkout's manifest declares for its own changes,
    /// with the note the gate names in a report.
    /// </summary>
    public (BuildPlan Plan, string Note) ResolvePlan(
        string manifestRoot,
        BuildChanges changes = null,
        PhaseArea area = null)
    {
        var path = Path.Combine(manifestRoot, options.Value.Worktree.ScopesFile);
        var resolved = ResolvePlan(
            File.Exists(path) ? new WorktreeScopesFile(path) : null,
            path,
            changes,
            new DiskBuildTreeView(manifestRoot),
            area);
        return (resolved.Plan, resolved.Note);
    }

    internal (BuildPlan Plan, string Note) ResolvePlan(
        WorktreeScopesFile manifest,
        IBuildTreeView tree,
        BuildChanges changes = null,
        PhaseArea area = null)
    {
        var resolved = ResolvePlan(manifest, manifest.Path, changes, tree, area);
        return (resolved.Plan, resolved.Note);
    }

    /// <summary>
    /// The plan for a build at a <b>named commit</b>, not the checkout's working tree:
    /// the manifest is read at that commit with
    /// <c>git cat-file blob &lt;commit&gt;:&lt;manifest&gt;</c>, and the graph is that
    /// commit's own. A refusal leaves the plan unresolved and the note names the cause.
    /// </summary>
    public async Task<(BuildPlan Plan, string Note)> ResolvePlanAtCommitAsync(
        string repoPath,
        string commit,
        BuildChanges changes,
        CancellationToken cancellationToken,
        PhaseArea area = null)
    {
        var path = options.Value.Worktree.ScopesFile.Replace('\\', '/');
        var label = $"{commit}:{path}";
        ProcessResult shown;
        try
        {
            shown = await processRunner.RunAsync(
                "git",
                ["cat-file", "blob", label],
                repoPath,
                cancellationToken: cancellationToken);
        }
        catch (Exception exception) when (ExpectedFailures.IsExpected(exception))
        {
            // A fault naming the failure — never the silent empty manifest, which
            // would erase a declaration the commit wrote.
            return (null, ConductorMessages.Text(
                "build.gate.plan.manifest.object.unread#exception",
                ("label", label),
                ("error", exception.Message)));
        }

        if (!shown.Success)
        {
            return (null, ConductorMessages.Text(
                "build.gate.plan.manifest.object.unread#exit",
                ("label", label),
                ("exit", shown.ExitCode),
                ("stderr", shown.Stderr.Trim())));
        }

        // A named commit is its own graph, loaded only when there are changes to own.
        IBuildTreeView tree = null;
        if (changes is { Paths.Count: > 0 })
        {
            tree = await CommitBuildTreeView.LoadAsync(
                processRunner, repoPath, commit, graphBlobs, cancellationToken);
        }

        var resolved = ResolvePlan(
            new WorktreeScopesFile(label, shown.Stdout),
            label,
            changes,
            tree,
            area);
        return (resolved.Plan, resolved.Note);
    }

    /// <summary>Adlanan commit'teki manifestte alanin kaydi var ama adim bildirmiyor mu.</summary>
    public async Task<bool> AreaHasNoStepsAtCommitAsync(
        string repoPath, string commit, PhaseArea area, CancellationToken cancellationToken)
    {
        if (area is not { HasRecord: true }) return false;
        var label = $"{commit}:{options.Value.Worktree.ScopesFile.Replace('\\', '/')}";
        var shown = await processRunner.RunAsync("git", ["cat-file", "blob", label], repoPath, cancellationToken: cancellationToken);
        try
        {
            return shown.Success && new WorktreeScopesFile(label, shown.Stdout).Find(area) is { Entry.Plan: null };
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    /// <summary>The checkout's plan against the tree loaded from disk, with the tests
    /// the manifest leaves uncovered.</summary>
    public async Task<(BuildPlan Plan, string Note, BuildUncoveredTests Uncovered)> ResolvePlanAsync(
        string manifestRoot,
        BuildChanges changes,
        CancellationToken cancellationToken,
        PhaseArea area = null)
    {
        var path = Path.Combine(manifestRoot, options.Value.Worktree.ScopesFile);
        var tree = await DiskBuildTreeView.LoadAsync(processRunner, manifestRoot, cancellationToken);
        return ResolvePlan(
            File.Exists(path) ? new WorktreeScopesFile(path) : null,
            path,
            changes,
            tree,
            area);
    }

    private (BuildPlan Plan, string Note, BuildUncoveredTests Uncovered) ResolvePlan(
        WorktreeScopesFile manifest,
        string manifestLabel,
        BuildChanges changes,
        IBuildTreeView tree,
        PhaseArea area)
    {
        var selected = ResolveSelected(manifest, manifestLabel, changes, tree, area);
        var coverage = Coverage(manifest, tree);
        var uncovered = coverage.Coverage is null
            ? null
            : BuildUncoveredTests.From(coverage.Coverage);

        return (
            selected.Plan,
            coverage.Note.Length == 0
                ? selected.Note
                : selected.Note is null
                ? coverage.Note[2..]
                : selected.Note + coverage.Note,
            uncovered);
    }

    private static (BuildPlan Plan, string Note) ResolveSelected(
        WorktreeScopesFile manifest,
        string manifestLabel,
        BuildChanges changes,
        IBuildTreeView tree,
        PhaseArea area)
    {

        // Dispatched revision ownership is the machine authority: the
        // changed paths resolve through declared records to their owner steps, and
        // the plan is the owners' combined steps in manifest order.
        if (changes is { Paths.Count: > 0 })
        {
            var changeTree = tree ??
                new UnreadableBuildTreeView(
                    manifestLabel,
                    ConductorMessages.Text("build.gate.plan.graph.source.none"));
            var resolved = ResolveFromChanges(manifest, manifestLabel, changes, changeTree, area);
            return (
                resolved.Plan,
                changes.Origin is null ? resolved.Note : resolved.Note + "; " + changes.Origin);
        }

        var stamped = ResolveStamped(manifest, manifestLabel, area);
        var plan = stamped.Plan;
        var note = stamped.Note;
        return changes is null
            ? (plan, note)
            : (
                plan,
                ConductorMessages.Text(
                    "build.gate.plan.keyed",
                    ("origin", changes.IsCollapsed
                        ? changes.Origin
                        : ConductorMessages.Text("build.gate.plan.keyed#part.change.empty")),
                    ("range", changes.Range),
                    ("source", area is not null
                        ? ConductorMessages.Text("build.gate.plan.keyed#part.area", ("area", area.Describe()))
                        : ConductorMessages.Text("build.gate.plan.keyed#part.area.unstamped"))) +
                (note is null ? "" : "; " + note));
    }

    /// <summary>The named whole-gate action already attached to each named role.</summary>
    public static string OwnershipAction =>
        ConductorMessages.Text("build.gate.plan.ownership.action");

    /// <summary>
    /// The action for one named path group: an ungated area is named rather than
    /// borrowed from the global manifest choice.
    /// </summary>
    public static string OwnershipActionOf(string area) =>
        area is null
            ? OwnershipAction
            : ConductorMessages.Text(
                "build.gate.plan.ownership.action.area",
                ("area", area),
                ("field", "ungated"));

    /// <summary>One clause per distinct action/area pair, so true mixtures read
    /// honestly rather than sharing the first action for every path.</summary>
    internal static string WithActions(
        IEnumerable<string> listed,
        Func<string, string> areaOf,
        Func<string, string> label = null) =>
        string.Join("; ", listed
            .GroupBy(p => areaOf(p) ?? string.Empty, StringComparer.Ordinal)
            .Select(g =>
                $"{string.Join(", ", g.Select(p => label?.Invoke(p) ?? p))} -> " +
                $"{OwnershipActionOf(g.Key.Length == 0 ? null : g.Key)}"));

    /// <summary>
    /// The project manifest's ownership coverage, read once per plan:
    /// the note a verdict carries names how much of the tree the manifest leaves unowned.
    /// </summary>
    private static (string Note, WorktreeScopeCoverage Coverage) Coverage(
        WorktreeScopesFile manifest,
        IBuildTreeView tree)
    {
        if (manifest is null || tree is null)
        {
            return ("", null);
        }

        if (tree.Files is null)
        {
            // No path inventory names the gap instead of counting one.
            var absence = tree.FilesAbsence;
            return (
                absence is null
                    ? ""
                    : ConductorMessages.Text(
                        "build.gate.plan.coverage.unmeasured",
                        ("absence", absence)),
                null);
        }

        WorktreeScopeCoverage coverage;
        Func<string, string> areaOf;
        try
        {
            coverage = manifest.Coverage(tree);
            areaOf = manifest.DeclarationAreas();
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // The plan already resolved, so this cannot happen from the same read;
            // stay quiet rather than muddying a verdict for a race past the window.
            return ("", null);
        }

        return (CoverageNote(coverage, areaOf), coverage);
    }

    private static string CoverageNote(
        WorktreeScopeCoverage coverage,
        Func<string, string> areaOf)
    {
        if (coverage is null || coverage.Projects <= 0)
        {
            return "";
        }

        // The project count each group line names beside its path.
        var sizes = coverage.Groups.ToDictionary(
            g => g.Path,
            g => g.Projects,
            StringComparer.OrdinalIgnoreCase);
        var listed = WithActions(
            coverage.Groups.Take(MaxReportedUnownedPaths).Select(g => g.Path),
            areaOf,
            p => WorktreeScopesFile.IsProjectManifest(p)
                ? p
                : ConductorMessages.Text(
                    "build.gate.plan.coverage#part.group",
                    ("path", p),
                    ("projects", sizes[p])));
        var trimmed = coverage.Groups.Count <= MaxReportedUnownedPaths
            ? ""
            : ConductorMessages.Text(
                "build.gate.plan.coverage#part.trimmed",
                ("max", MaxReportedUnownedPaths));
        var bound = coverage.IncompleteGraphs <= 0
            ? ""
            : ConductorMessages.Text(
                "build.gate.plan.coverage#part.bound",
                ("steps", coverage.IncompleteGraphs));
        return ConductorMessages.Text(
            "build.gate.plan.coverage",
            ("projects", coverage.Projects),
            ("trimmed", trimmed),
            ("listed", listed),
            ("bound", bound));
    }

    private static (BuildPlan Plan, string Note) ResolveFromChanges(
        WorktreeScopesFile file,
        string manifestLabel,
        BuildChanges changes,
        IBuildTreeView tree,
        PhaseArea area)
    {
        try
        {
            if (file is null)
            {
                return (null, ConductorMessages.Text(
                    "build.gate.plan.manifest.missing",
                    ("manifest", manifestLabel)));
            }

            var ownership = file.Own(changes.Paths, tree);
            var unowned = String.Concat(
                Unowned(ownership, file.DeclarationAreas()),
                Declared(ownership));
            if (ownership.Owners.Count == 0)
            {
                return (null,
                    ownership.Unowned.Count != 0
                        ? ConductorMessages.Text(
                            "build.gate.plan.changes.none.owned",
                            ("paths", changes.Paths.Count),
                            ("range", changes.Range),
                            ("unowned", unowned))
                        : ConductorMessages.Text(
                            "build.gate.plan.changes.all.declared",
                            ("paths", changes.Paths.Count),
                            ("unownedKey", "$unowned"),
                            ("range", changes.Range),
                            ("unowned", unowned)));
            }

            // One step can gate several owners; run it once, in manifest order.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var steps = new List<BuildStepSpec>();
            foreach (var owner in ownership.Owners)
            {
                foreach (var step in owner.Steps)
                {
                    if (seen.Add(StepName(step)))
                    {
                        steps.Add(step);
                    }
                }
            }

            var plan = new BuildPlan(steps);
            // The area's own record, compared against the owners by key.
            var keyed = area is null ? null : file.Find(area);
            var graph = Graph(ownership);
            if (IsWholeSolution(ownership)
                && graph.Length == 0
                && keyed is not null
                && IsSameRecord(keyed, ownership.Owners[0].Record))
            {
                return (plan, StampNote(area));
            }

            var owners = string.Join(", ", ownership.Owners.Select(o => o.IsWhole
                ? o.Key
                : ConductorMessages.Text(
                    "build.gate.plan.owner.partial",
                    ("key", o.Key),
                    ("steps", o.Steps.Count),
                    ("total", o.Record.Entry.Plan.Steps.Count))));
            var subject = area is not null
                ? ConductorMessages.Text("build.gate.plan.changes#part.subject", ("area", area.Describe()))
                : ConductorMessages.Text("build.gate.plan.changes#part.subject.unstamped");
            var surveyed = area is null || !area.HasRecord
                ? ConductorMessages.Text("build.gate.plan.changes#part.absent.unregistered")
                : ConductorMessages.Text(
                    "build.gate.plan.changes#part.absent.map",
                    ("manifest", manifestLabel));
            var identity = keyed is not null && ownership.Owners.Any(o => IsSameRecord(keyed, o.Record))
                ? ""
                : ConductorMessages.Text(
                    "build.gate.plan.changes#part.keyed",
                    ("subject", subject),
                    ("state", keyed is null
                        ? surveyed
                        : ConductorMessages.Text("build.gate.plan.changes#part.untouched")));
            return (plan, ConductorMessages.Text(
                "build.gate.plan.changes",
                ("range", changes.Range),
                ("paths", changes.Paths.Count),
                ("owners", owners),
                ("keyed", identity),
                ("graph", graph),
                ("unowned", unowned)));
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Invalid committed ownership is named; the settle reports the owning build's health.
            return (null, ConductorMessages.Text(
                "build.gate.plan.manifest.unread",
                ("type", exception.GetType().Name), ("error", exception.Message)));
        }
    }

    /// <summary>
    /// Both records carry one identity: the same key, compared case-insensitively.
    /// </summary>
    private static bool IsSameRecord(WorktreeScopeMatch keyed, WorktreeScopeMatch owner) =>
        string.Equals(keyed.Key, owner.Key, StringComparison.OrdinalIgnoreCase);

    private static bool IsWholeSolution(WorktreeScopeOwnership ownership) =>
        ownership is { Owners: [{ IsWhole: true }], Unowned.Count: 0, Declared.Count: 0 };

    /// <summary>
    /// The graph's verdict: each owner's own gaps, then the surface paths each
    /// carries up to the trim.
    /// </summary>
    private static string Graph(WorktreeScopeOwnership ownership)
    {
        var lines = new List<string>();
        var gaps = ownership.Owners.SelectMany(o => o.Gaps.Select(g => $"{o.Key} {g}")).ToList();
        if (gaps.Count > 0)
        {
            lines.Add(ConductorMessages.Text("build.gate.plan.graph.gaps", ("gaps", string.Join(", ", gaps))));
        }

        foreach (var owner in ownership.Owners.Where(o => o.SurfacePaths.Count > 0))
        {
            var listed = string.Join(", ", owner.SurfacePaths.Take(MaxReportedUnownedPaths));
            lines.Add(ConductorMessages.Text(
                "build.gate.plan.graph.surface",
                ("key", owner.Key),
                ("paths", owner.SurfacePaths.Count),
                ("trimmed", ListTrimmed(owner.SurfacePaths.Count)),
                ("listed", listed)));
        }

        return String.Concat(lines);
    }

    /// <summary>The settle's own trim mark for one list.</summary>
    private static string ListTrimmed(int count) =>
        count <= MaxReportedUnownedPaths
            ? ""
            : ConductorMessages.Text("build.gate.plan.list#part.trimmed", ("max", MaxReportedUnownedPaths));

    /// <summary>The ownership gap the report names, kept to a usable head of paths.</summary>
    private static string Unowned(
        WorktreeScopeOwnership ownership,
        Func<string, string> areaOf)
    {
        if (ownership.Unowned.Count == 0)
        {
            return "";
        }

        var listed = WithActions(ownership.Unowned.Take(MaxReportedUnownedPaths), areaOf);
        return ConductorMessages.Text(
            "build.gate.plan.unowned",
            ("paths", ownership.Unowned.Count),
            ("trimmed", ListTrimmed(ownership.Unowned.Count)),
            ("listed", listed));
    }

    private static string Declared(WorktreeScopeOwnership ownership)
    {
        if (ownership.Declared.Count == 0)
        {
            return "";
        }

        var groups = ownership.Declared
            .Take(MaxReportedUnownedPaths)
            .GroupBy(d => d.Prefix, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var first = g.First();
                return first.IsFileKey
                    ? $"{first.Prefix} -> {first.Gate}"
                    : $"{string.Join(", ", g.Select(d => d.Path))} ({first.Prefix}/**) -> {first.Gate}";
            });
        return ConductorMessages.Text(
            "build.gate.plan.declared",
            ("paths", ownership.Declared.Count),
            ("trimmed", ListTrimmed(ownership.Declared.Count)),
            ("groups", String.Join(", ", groups)));
    }

    private static (BuildPlan Plan, string Note) ResolveStamped(
        WorktreeScopesFile file,
        string manifestLabel,
        PhaseArea area)
    {
        if (area is null)
        {
            return (null, ConductorMessages.Text("build.gate.plan.stamp.missing"));
        }

        if (!area.HasRecord)
        {
            return (null, ConductorMessages.Text("build.gate.plan.stamp.no.area"));
        }

        try
        {
            if (file is null)
            {
                return (null, ConductorMessages.Text(
                    "build.gate.plan.manifest.missing",
                    ("manifest", manifestLabel)));
            }

            var match = file.Find(area);
            if (match is null)
            {
                // Named so the mapping agent finds the area's record to edit.
                return (null, ConductorMessages.Text(
                    "build.gate.plan.stamp.not.in.map",
                    ("code", "turn.phase.area.stamp.missing"), ("area", area.Describe()),
                    ("manifest", manifestLabel)));
            }

            return match.Entry.Plan is null
                ? (null, ConductorMessages.Text("build.gate.plan.stamp.no.plan", ("area", area.Describe())))
                : (match.Entry.Plan, StampNote(area));
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return (null, ConductorMessages.Text(
                "build.gate.plan.manifest.unread",
                ("type", exception.GetType().Name), ("error", exception.Message)));
        }
    }

    /// <summary>
    /// The caption for a plan resolved from a stamp that is not the area's own;
    /// an <i>own</i> stamp keeps the unremarkable tail.
    /// </summary>
    private static string StampNote(PhaseArea area) =>
        area.Source == "own"
            ? null
            : ConductorMessages.Text("build.gate.plan.stamp.note", ("area", area.Describe()));

    /// <summary>
    /// Whether the numbered entries the delivery adds collide with those the fleet last
    /// landed on <paramref name="main"/> or with those carried by
    /// live evidence branches, excepting the agent's own lane. A read that
    /// cannot answer comes back unmeasured, never as a measured zero.
    /// </summary>
    public async Task<BuildSequenceReport> ReadSequenceReportAsync(
        string workingDirectory,
        BuildChanges changes,
        string main,
        BuildChangeOwner self,
        CancellationToken cancellationToken,
        IReadOnlyList<BuildSequenceSource> sources = null)
    {
        sources ??= BuildSequenceSource.Known;
        var viable = sources.Where(s => s.Touched(changes.Paths)).ToList();
        if (viable.Count == 0)
        {
            return BuildSequenceReport.Measure(changes, sources.Count, 0, 0, Array.Empty<BuildSequenceCollision>());
        }

        // The working tree and an unknown main name what they are rather than pass
        // as a measurement that did not happen.
        if (changes.Head == "calisma-agaci")
        {
            return BuildSequenceReport.Unmeasured(
                ConductorMessages.Text("build.sequence.working.tree"), changes.Range);
        }

        if (String.IsNullOrWhiteSpace(main))
        {
            return BuildSequenceReport.Unmeasured(
                ConductorMessages.Text("build.sequence.main.unknown"), changes.Range);
        }

        main = main.Trim();
        try
        {
            var collisions = new List<BuildSequenceCollision>();
            var carriesAdded = 0;
            IReadOnlyList<DispatchBuildGate.EvidenceSide> sides = null;
            foreach (var source in viable)
            {
                var head = await ReadSequenceAsync(workingDirectory, changes.Head, source, cancellationToken);
                var conflicts = await ReadSequenceAsync(workingDirectory, changes.Base, source, cancellationToken);
                var carried = BuildSequenceReport.AddedBetween(head, conflicts);
                carriesAdded += carried.Count;
                if (carried.Count == 0)
                {
                    continue;
                }

                // The carried entries against what main holds under the same label.
                var removed = BuildSequenceReport.AddedBetween(conflicts, head);
                var onMain = await ReadSequenceAsync(workingDirectory, main, source, cancellationToken);
                foreach (var (entry, held) in BuildSequenceReport.Clashes(carried, onMain, removed))
                {
                    // The commit that put the resident there, searched from the
                    // dispatch base to main first.
                    var carrier = await ReadCarrierAsync(
                        workingDirectory, changes.Base, main, held, cancellationToken);
                    collisions.Add(new BuildSequenceCollision(
                        source.Name,
                        entry.Number,
                        entry.Name,
                        entry.Path,
                        held.Name,
                        held.Path,
                        "main",
                        carrier.Owner,
                        carrier.Failure));
                }

                sides ??= await ReadEvidenceSidesAsync(
                    workingDirectory, main, changes.Head, self, cancellationToken);
                foreach (var side in sides)
                {
                    var mergeBase = await ReadMergeBaseAsync(
                        workingDirectory, side.Tip, main, cancellationToken);
                    // The side's own additions, measured against its own base with
                    // main.
                    var sideEntries = await ReadSequenceAsync(
                        workingDirectory, side.Tip, source, cancellationToken);
                    var sideBase = await ReadSequenceAsync(
                        workingDirectory, mergeBase, source, cancellationToken);
                    var sideAdded = BuildSequenceReport.AddedBetween(sideEntries, sideBase);
                    foreach (var (entry, held) in BuildSequenceReport.Clashes(carried, sideAdded, removed))
                    {
                        collisions.Add(new BuildSequenceCollision(
                            source.Name,
                            entry.Number,
                            entry.Name,
                            entry.Path,
                            held.Name,
                            held.Path,
                            side.Branch,
                            side.Owner?.ToString(),
                            side.Owner is null
                                ? ConductorMessages.Text(
                                    "build.sequence.carrier.branch.unowned",
                                    ("branch", side.Branch))
                                : null));
                    }
                }
            }

            return BuildSequenceReport.Measure(changes, sources.Count, viable.Count, carriesAdded, collisions);
        }
        catch (SequenceUnreadable exception)
        {
            return BuildSequenceReport.Unmeasured(exception.Message, changes.Range);
        }
        catch (Exception exception) when (ExpectedFailures.IsExpected(exception))
        {
            return BuildSequenceReport.Unmeasured(
                ConductorMessages.Text(
                    "build.sequence.unread",
                    ("type", exception.GetType().Name),
                    ("error", exception.Message)),
                changes.Range);
        }
    }

    /// <summary>
    /// One revision's numbered entries for one source: <b>exit status 1 is no match,
    /// not failure</b> — a revision with no matching text is a well-defined zero, while
    /// any other exit must not read as "no entries here". Unparsed output
    /// raises rather than collapsing into an ordinary zero. The root is passed as a
    /// <c>:(literal)</c> pathspec so a leading <c>-</c> is never read as magic.
    /// </summary>
    private async Task<IReadOnlyList<BuildSequenceEntry>> ReadSequenceAsync(
        string workingDirectory,
        string revision,
        BuildSequenceSource source,
        CancellationToken cancellationToken)
    {
        var grep = await processRunner.RunAsync(
            "git",
            [
                "grep", "--full-name", "-I", "--no-color", "-F", "-e", source.Literal,
                revision, "--", ":(literal)" + source.Root
            ],
            workingDirectory,
            cancellationToken: cancellationToken);
        if (grep.ExitCode is not (0 or 1))
        {
            throw new SequenceUnreadable(ConductorMessages.Text(
                "build.sequence.grep.unread",
                ("source", source.Name), ("revision", BuildChanges.Short(revision)),
                ("exit", grep.ExitCode), ("stderr", grep.Stderr.Trim())));
        }

        if (grep.ExitCode == 1)
        {
            return [];
        }

        return source.Parse(revision, grep.Stdout) ??
               throw new SequenceUnreadable(ConductorMessages.Text(
                   "build.sequence.grep.unparsed",
                   ("source", source.Name), ("revision", BuildChanges.Short(revision))));
    }

    /// <summary>
    /// The live evidence branches, each with its tip: the agent's own lane
    /// is told apart by its task and phase numbers and skipped, and a branch whose tip is
    /// already part of <paramref name="main"/> or of <paramref name="head"/> has landed
    /// and is skipped too.
    /// </summary>
    private async Task<IReadOnlyList<EvidenceSide>> ReadEvidenceSidesAsync(
        string workingDirectory,
        string main,
        string head,
        BuildChangeOwner self,
        CancellationToken cancellationToken)
    {
        var listed = await processRunner.RunAsync(
            "git",
            ["for-each-ref", "--format=%(refname:short) %(objectname)", "refs/heads/evidence/"],
            workingDirectory,
            cancellationToken: cancellationToken);
        if (!listed.Success)
        {
            throw new SequenceUnreadable(ConductorMessages.Text(
                "build.sequence.evidence.unread",
                ("exit", listed.ExitCode), ("stderr", listed.Stderr.Trim())));
        }

        var sides = new List<EvidenceSide>();
        foreach (var line in listed.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                continue;
            }

            var owner = PhaseCommitOwner.ParseEvidence(parts[0]);
            if (owner is not null && self is not null
                && owner.Is(self.TaskRef ?? string.Empty, self.TaskNumber, self.PhaseNumber))
            {
                continue;
            }

            if (!await IsAncestorAsync(workingDirectory, parts[1], main, cancellationToken)
                && !await IsAncestorAsync(workingDirectory, parts[1], head, cancellationToken))
            {
                // An ownerless branch is still a side; the report names it unowned.
                sides.Add(new EvidenceSide(parts[0], parts[1], owner));
            }
        }

        return sides;
    }

    /// <summary>Whether <paramref name="ancestor"/> is contained in <paramref name="descendant"/>:
    /// the exit-status contract (0 contained, 1 diverged) is its own, and only 0 or 1
    /// carries an answer — anything else is a host fault that must not route the side.</summary>
    private async Task<bool> IsAncestorAsync(
        string workingDirectory,
        string ancestor,
        string descendant,
        CancellationToken cancellationToken)
    {
        var run = await processRunner.RunAsync(
            "git",
            ["merge-base", "--is-ancestor", ancestor, descendant],
            workingDirectory,
            cancellationToken: cancellationToken);
        return run.ExitCode switch
        {
            0 => true,
            1 => false,
            _ => throw new SequenceUnreadable(ConductorMessages.Text(
                "build.sequence.ancestry.unread",
                ("ancestor", ancestor), ("descendant", descendant),
                ("exit", run.ExitCode), ("stderr", run.Stderr.Trim()))),
        };
    }

    /// <summary>The common base of two revisions. No common history
    /// throws like every other sequence read, so it never reads as a measured zero.</summary>
    private async Task<string> ReadMergeBaseAsync(
        string workingDirectory,
        string a,
        string b,
        CancellationToken cancellationToken)
    {
        var run = await processRunner.RunAsync(
            "git",
            ["merge-base", a, b],
            workingDirectory,
            cancellationToken: cancellationToken);
        var sha = run.Stdout.Trim();
        if (!run.Success || sha.Length == 0)
        {
            throw new SequenceUnreadable(ConductorMessages.Text(
                "build.gate.changes.merge.base.unread",
                ("base", a), ("head", b), ("exit", run.ExitCode), ("stderr", run.Stderr.Trim())));
        }

        return sha;
    }

    /// <summary>The commit that carried an entry onto main: the oldest commit touching
    /// the entry's name in its file, searched from <paramref name="laneBase"/> to main
    /// first and then in all of main. The result is the carrier's owner,
    /// or its description when it has none; a failed or empty search comes back as the
    /// reason instead.</summary>
    private async Task<(string Owner, string Failure)> ReadCarrierAsync(
        string workingDirectory,
        string laneBase,
        string main,
        BuildSequenceEntry entry,
        CancellationToken cancellationToken)
    {
        foreach (var upper in new[] { laneBase + ".." + main, main })
        {
            string[] arguments =
            [
                "log", "--format=%H%x1f%P%x1f%s", "-S", entry.Name, upper, "--",
                ":(literal)" + entry.Path
            ];
            var log = await processRunner.RunAsync(
                "git",
                arguments,
                workingDirectory,
                cancellationToken: cancellationToken);
            if (!log.Success)
            {
                return (null, ConductorMessages.Text(
                    "build.sequence.carrier.unread",
                    ("command", "git " + String.Join(' ', arguments)),
                    ("exit", log.ExitCode), ("stderr", log.Stderr.Trim())));
            }

            var commits = LaneCommit.ParseLog(log.Stdout);
            if (commits is null)
            {
                return (null, ConductorMessages.Text(
                    "build.sequence.carrier.unparsed",
                    ("command", "git " + String.Join(' ', arguments))));
            }

            if (commits.Count > 0)
            {
                var carrier = commits[^1];
                return (carrier.Owner?.ToString() ?? carrier.Describe(), null);
            }
        }

        return (null, ConductorMessages.Text(
            "build.sequence.carrier.not.found",
            ("name", entry.Name), ("path", entry.Path)));
    }

    /// <summary>Runs a process with no working directory, streaming each output line.</summary>
    internal Task<ProcessResult> RunHeldAsync(
        string executable,
        IReadOnlyList<string> arguments,
        Action<string> onOutputLine,
        CancellationToken cancellationToken) =>
        processRunner.RunAsync(executable, arguments, null, null, onOutputLine, null, cancellationToken);

    /// <summary>Runs one gate step and reports its exit and the tail of its output.</summary>
    public async Task<BuildGateRun> RunStepAsync(
        string stage,
        string executable,
        IReadOnlyList<string> arguments,
        string workingDirectory,
        string commit,
        CancellationToken cancellationToken = default)
    {
        var run = await InvokeAsync(executable, arguments, workingDirectory, cancellationToken);
        return Observe(stage, commit, executable, arguments, run);
    }

    private async Task<(bool Started, int ExitCode, string Output)> InvokeAsync(
        string executable,
        IReadOnlyList<string> arguments,
        string workingDirectory,
        CancellationToken cancellationToken)
    {
        try
        {
            var result = await processRunner.RunAsync(
                executable,
                arguments,
                workingDirectory,
                cancellationToken: cancellationToken);
            return (
                true,
                result.ExitCode,
                string.IsNullOrWhiteSpace(result.Stderr)
                    ? result.Stdout
                    : result.Stdout + Environment.NewLine + result.Stderr);
        }
        catch (Exception exception) when (ExpectedFailures.IsExpected(exception))
        {
            // A step that never started has no exit code to report.
            return (false, 0, ConductorMessages.Text(
                "build.gate.step.start.failed",
                ("type", exception.GetType().Name), ("error", exception.Message)));
        }
    }

    private static BuildGateRun Observe(
        string stage,
        string commit,
        string executable,
        IReadOnlyList<string> arguments,
        (bool Started, int ExitCode, string Output) run)
    {
        var lines = run.Output
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.TrimEnd('\r'))
            .ToList();
        var tail = lines.Count <= MaxReportedOutputLines
            ? lines
            : lines.GetRange(lines.Count - MaxReportedOutputLines, MaxReportedOutputLines);
        return new BuildGateRun(
            stage,
            executable + " " + string.Join(' ', arguments),
            lines.Count,
            string.Join(Environment.NewLine, tail),
            commit,
            run.Started ? run.ExitCode : null)
        {
            ExhaustedBy = run.Started && run.ExitCode != 0 ? BuildVerdicts.ExhaustionSignatureOf(lines) : null,
        };
    }
}
