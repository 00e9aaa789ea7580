/*
 * Builds the size and test-power reports for a change set, reads a request's change set, and
 * prepares or removes the special trees used by probe and old-code measurements. Each report
 * method returns an unmeasured report with a localized note at the first input that is missing or
 * read as null, so a failed read never produces a partial measurement. The tree-preparation
 * methods return null on success, after setting the measurement's commit and dirty flag. On
 * failure they return a record already finished as Refused under the Instrument class.
 * OldCodeUncompiledAsync drives an attribute-then-revert loop over compile errors in the old-code
 * tree.
 */
using System.Text;
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

public sealed partial class BuildService : IShutdownDrain
{
    /// <summary>Per-file size report: the changed source/test files with their
    /// line counts at the change base and head, renames taken into account,
    /// measured against <see cref="SizeThreshold"/>. <paramref name="changes"/>
    /// is null when the change set itself could not be read.</summary>
    public async Task<BuildSizeReport> BuildSizeReportAsync(
        string treePath, BuildChanges? changes, string? changesFailure = null, CancellationToken ct = default)
    {
        // The threshold is read once, so the check below and whichever report is returned use the
        // same value.
        var threshold = SizeThreshold;
        // A zero or negative threshold cannot measure anything, so the report is unmeasured and
        // the gate is never called.
        if (threshold < 1)
        {
            return BuildSizeReport.Unmeasured(threshold,
                ConductorMessages.Text("build.note.size.threshold.invalid", ("threshold", threshold)));
        }

        // A caller-supplied failure text is preferred; the generic "changes unknown" note is only
        // a fallback.
        if (changes is null)
        {
            return BuildSizeReport.Unmeasured(
                threshold, changesFailure ?? ConductorMessages.Text("build.note.changes.unknown#bare"));
        }
        var sourcePaths = BuildSizeReport.SourcePaths(changes);
        // With no source or test paths, the report is measured against two empty line-count maps,
        // and every gate read is skipped.
        if (sourcePaths.Count == 0)
        {
            return BuildSizeReport.Measure(
                changes, new Dictionary<string, int>(), new Dictionary<string, int>(), threshold);
        }

        // Head counts are read first, and a failure returns before the base is read; from here on,
        // unmeasured reports also carry changes.Range.
        var (head, headFailure) = await gate.ReadLineCountsAsync(treePath, changes.Head, sourcePaths, ct);
        if (head is null)
        {
            return BuildSizeReport.Unmeasured(
                threshold, ConductorMessages.Text("build.note.size.head.unread", ("failure", headFailure)),
                changes.Range);
        }
        var (baseLines, baseFailure) = await gate.ReadLineCountsAsync(
            treePath, changes.Base, sourcePaths, ct);
        if (baseLines is null)
        {
            return BuildSizeReport.Unmeasured(
                threshold, ConductorMessages.Text("build.note.size.base.unread", ("failure", baseFailure)),
                changes.Range);
        }
        // Renames are read only after both line-count reads succeed, and they are passed to
        // Measure so renamed files are taken into account.
        var (renames, renameFailure) = await gate.ReadRenamesAsync(treePath, changes, sourcePaths, ct);
        if (renames is null)
        {
            return BuildSizeReport.Unmeasured(
                threshold, ConductorMessages.Text("build.note.size.renames.unread", ("failure", renameFailure)),
                changes.Range);
        }
        return BuildSizeReport.Measure(changes, baseLines, head, threshold, renames);
    }

    /// <summary>Whether a request's agent wrote tests: the independently-read
    /// change set, judged by <see cref="BuildTestPowerDetectors"/> against its
    /// diff. <paramref name="changes"/> is null when the change set itself could
    /// not be read.</summary>
    public async Task<BuildTestPowerReport> BuildTestPowerReportAsync(
        string treePath, BuildChanges? changes, string? changesFailure = null, CancellationToken ct = default)
    {
        // Same fallback as the size report: the caller's failure text, or else the generic note.
        if (changes is null)
        {
            return BuildTestPowerReport.Unmeasured(
                changesFailure ?? ConductorMessages.Text("build.note.changes.unknown#bare"));
        }
        // An empty path list is measured against BuildDiff.Empty without reading a diff.
        if (changes.Paths.Count == 0)
        {
            return BuildTestPowerReport.Measure(changes, BuildDiff.Empty);
        }

        var (diff, diffFailure) = await gate.ReadDiffAsync(treePath, changes, ct);
        if (diff is null)
        {
            return BuildTestPowerReport.Unmeasured(
                ConductorMessages.Text("build.note.diff.unread", ("failure", diffFailure)), changes.Range);
        }
        // The head tree is read only when the diff holds files the detectors
        // need to scan in full.
        IBuildTreeView? head = BuildTestPowerDetectors.NeedsTree(diff.Files)
            ? await gate.ReadHeadTreeAsync(treePath, changes, ct) : null;
        // head is null here when the detectors did not ask for a full tree.
        return BuildTestPowerReport.Measure(changes, diff, head);
    }

    /// <summary>
    /// Returns either a change set with a null failure, or a null change set with a "changes
    /// unknown" text whose reason is either the missing base or the gate's own failure.
    /// </summary>
    private async Task<(BuildChanges? Changes, string? Failure)> ReadChangesAsync(
        BuildRequest request, string workingDirectory, CancellationToken ct)
    {
        string? changeBase = request.ChangeBase?.Trim();
        if (string.IsNullOrEmpty(changeBase))
        {
            return (Changes: null, Failure: ConductorMessages.Text("build.note.changes.unknown",
                ("reason", ConductorMessages.Text("build.note.changes.unknown#part.no.base"))));
        }
        string? requestedHead = request.ChangeHead?.Trim();
        // A ChangeHead that is blank after trimming counts as absent, so the head falls back to
        // the trimmed request commit.
        string? explicitHead = requestedHead is { Length: > 0 } ? requestedHead : null;
        string changeHead = explicitHead ?? request.Commit.Trim();
        // The owner built from the task ref and the task and phase numbers goes to the gate only
        // when the head fell back to the commit; with an explicit head it is null.
        BuildChangeOwner? initialCreate = explicitHead is null
            ? new BuildChangeOwner(request.TaskRef, request.TaskNumber, request.PhaseNumber) : null;
        var (changes, failure) = await gate.ReadChangesAsync(workingDirectory, changeBase, changeHead, ct, initialCreate);
        if (changes is not null)
        {
            return (Changes: changes, Failure: null);
        }
        return (Changes: null, Failure: ConductorMessages.Text("build.note.changes.unknown", ("reason", failure)));
    }

    /// <summary>
    /// Writes the request's probe patch into the job's results folder and has the tree service
    /// build the probe tree from the commit with that patch; RunCoreAsync deletes this folder after
    /// the measurement.
    /// </summary>
    private async Task<BuildJobRecord?> PrepareProbeTreeAsync(Measurement m, CancellationToken ct)
    {
        BuildJobRecord job = m.Job;
        string controlFolder = Path.Combine(resultsRoot, job.Id);
        Directory.CreateDirectory(controlFolder);
        string patchPath = Path.Combine(controlFolder, "probe.patch");
        // Written as UTF-8 without a byte-order mark, so the patch file starts directly with its
        // first line.
        await File.WriteAllTextAsync(patchPath, job.Request.Probe.Patch, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), ct);
        var (commit, error) = await trees.PrepareProbeTreeAsync(
            job.Request.RepoPath, job.TreePath, job.Request.Commit.Trim(), patchPath, ct);
        if (error is null)
        {
            m.Commit = commit;
            m.Dirty = true;
            return null;
        }
        return m.Finish(BuildGateOutcome.Refused, BuildMeasurementClass.Instrument,
            ConductorMessages.Text("build.note.probe.tree.failed", ("error", error)));
    }

    /// <summary>
    /// A record whose Kind is its default value comes back unchanged; for any other Kind, the tree
    /// at TreePath is removed and what the removal returns is stored as ProbeTreeResidue.
    /// </summary>
    private async Task<BuildJobRecord> RemoveProbeTreeAsync(BuildJobRecord done)
    {
        if (done.Kind == default)
        {
            return done;
        }
        return done with { ProbeTreeResidue = await trees.RemoveProbeTreeAsync(
                    done.Request.RepoPath, done.TreePath) };
    }

    private async Task<BuildJobRecord?> PrepareOldCodeTreeAsync(Measurement m, CancellationToken ct)
    {
        BuildJobRecord job = m.Job;
        // Precondition: the request carries OldCode; the run object is attached to the measurement
        // before either tree read can fail.
        BuildOldCode oldCode = job.Request.OldCode!;
        m.OldCode = new BuildOldCodeRun(oldCode);
        // The request commit's tree is read from the repository; the tree is then prepared from
        // the old code's base commit, that tree and the overlay, and both failures use the same
        // note.
        var (commitTree, _, readError) = await trees.ReadCommitTreeAsync(job.Request.RepoPath, job.Request.Commit.Trim(), ct);
        if (commitTree is null)
        {
            return m.Finish(BuildGateOutcome.Refused, BuildMeasurementClass.Instrument,
                ConductorMessages.Text("build.note.oldcode.tree.failed", ("error", readError)));
        }
        var (_, prepareError) = await trees.PrepareOldCodeTreeAsync(
            job.Request.RepoPath, job.TreePath, oldCode.BaseCommit, commitTree, oldCode.Overlay, ct);
        if (prepareError != null)
        {
            return m.Finish(BuildGateOutcome.Refused, BuildMeasurementClass.Instrument,
                ConductorMessages.Text("build.note.oldcode.tree.failed", ("error", prepareError)));
        }
        // The measurement's commit becomes the tree value read above, not the request commit.
        m.Commit = commitTree;
        m.Dirty = true;
        return null;
    }

    /// <summary>
    /// Result: null when the last step has no errors; (false, null) when nothing more can be
    /// reverted; (true, null) after files were reverted in the tree; (false, finished record) when
    /// the revert itself fails. Requires at least one step and a set OldCode.
    /// </summary>
    private async Task<(bool Completed, BuildJobRecord? Finished)?> OldCodeUncompiledAsync(
        Measurement m, BuildStepSpec spec, int attempt, CancellationToken ct)
    {
        // Null diagnostics count as none, and only Error severity counts, so warnings alone never
        // start a revert.
        List<BuildDiagnostic> errors = (m.Steps[m.Steps.Count - 1].Diagnostics ?? Array.Empty<BuildDiagnostic>())
            .Where(d => d.Severity == BuildDiagnosticSeverity.Error)
            .ToList();
        if (errors.Count == 0)
        {
            return null;
        }
        IReadOnlyList<string> reverted = m.OldCode!.Attribute(errors);
        // The loop stops when no file is attributed or at attempt 5. For example, at attempt 5
        // with three attributed files, nothing is reverted and the step is recorded as uncompiled.
        if (reverted.Count == 0 || attempt >= 5)
        {
            m.OldCode.Uncompiled(spec.Path, errors);
            return (Completed: false, Finished: null);
        }
        // The revert is recorded on the run first; then those files are restored in the job tree
        // from the old code's base commit.
        m.OldCode.Revert(reverted, errors);
        string? revertError = await trees.RevertOldCodeFilesAsync(m.Job.TreePath, m.OldCode.Request.BaseCommit, reverted, ct);
        if (revertError != null)
        {
            return (Completed: false, Finished: m.Finish(BuildGateOutcome.Refused, BuildMeasurementClass.Instrument,
                ConductorMessages.Text("build.note.oldcode.revert.failed", ("error", revertError))));
        }
        return (Completed: true, Finished: null);
    }
}
