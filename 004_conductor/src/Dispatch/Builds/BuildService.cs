/*
 * Starts and prepares build measurements in verify trees. A lane request is checked for a
 * readable, clean head and then resubmitted as a verify request pinned to that head. Preparation
 * resets the verify tree to the requested commit. Identity and plan resolution turn changed files
 * into a step plan. A returned null job record means work should continue; a non-null record is
 * the finished result.
 */
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Runs builds in verify trees updated to named lane or checkout heads.</summary>
public sealed partial class BuildService : IShutdownDrain
{
  /// <summary>
  /// The lane's current head replaces any commit in the request, so the build runs on what the lane
  /// tree holds at request time.
  /// </summary>
  public async Task<BuildJobRecord?> RequestFromLaneAsync(BuildRequest lane,
    CancellationToken cancellationToken)
  {
    Validate(lane);
    if (lane.TreeKind != BuildTreeKind.Lane)
      throw TreeKindInvalid(ConductorMessages.Text(
        "build.tree.kind.invalid#lane"));
    string treePath = Path.GetFullPath(lane.LaneTreePath);
    // A missing directory leaves head null, which is reported as an unreadable head rather than
    // surfacing a file-system error.
    string? head = Directory.Exists(treePath)
      ? await gate.ReadHeadAsync(treePath, cancellationToken)
      : null;
    // Cleanliness is checked only once a head was read; a dirty tree is rejected before the
    // unreadable-state checks.
    bool? dirty = head is null
      ? null
      : await trees.IsDirtyAsync(treePath, cancellationToken);
    if (dirty == true)
      throw ConductorException.Rejected("build.lane.dirty", ConductorMessages.Text(
        "build.lane.dirty", ("tree", treePath)));
    if (head is null || dirty is null)
      throw ConductorException.Rejected("build.lane.state.unreadable",
        head is null
          ? ConductorMessages.Text(
            "build.lane.state.unreadable#head", ("tree", treePath))
          : ConductorMessages.Text(
            "build.lane.state.unreadable#status", ("tree", treePath)));
    // Without an explicit change base, the repository's own head is used as the base for diffing.
    string changeBase = lane.ChangeBase
      ?? await gate.ReadHeadAsync(lane.RepoPath, cancellationToken);
    return await StartMeasurementAsync(lane with
    {
      TreeKind = BuildTreeKind.Verify,
      Commit = head,
      ChangeBase = changeBase,
    }, cancellationToken);
  }

  async Task<BuildJobRecord?> ResetTreeAsync(Measurement m,
    CancellationToken ct)
  {
    BuildJobRecord job = m.Job;
    // Probe and old-code measurements prepare their trees separately and skip the verify-tree
    // reset.
    if (job.Kind == BuildMeasurementKind.Probe)
      return await PrepareProbeTreeAsync(m, ct);
    if (job.Kind == BuildMeasurementKind.OldCode)
      return await PrepareOldCodeTreeAsync(m, ct);

    var (verified, reset) = await trees.ResetVerifyTreeAsync(
      job.Request.RepoPath, job.TreePath, job.Request.Commit.Trim(), ct);
    // A non-null reset message finishes the job as an instrument error instead of building on an
    // unknown tree state.
    if (reset is not null)
      return m.Finish(BuildGateOutcome.Error,
        BuildMeasurementClass.Instrument,
        ConductorMessages.Text("build.note.verify.tree.reset.failed",
          ("error", reset)));
    // Records the commit the reset actually verified, and marks the tree clean.
    m.Commit = verified;
    m.Dirty = false;
    return null;
  }

  async Task<(BuildMeasurementIdentity? Identity, CodedText? Absence)> ResolveIdentityAsync(
    BuildRequest request,
    CancellationToken ct)
  {
    try
    {
      var (commit, tree, changesError) = await trees.ReadCommitTreeAsync(
        request.RepoPath, request.Commit.Trim(), ct);
      // Either part missing yields an absence carrying the read error, not an identity.
      if (commit is null || tree is null)
        return (null, IdentityAbsence(changesError));
      var (changes, changeNote) = await ReadChangesAsync(
        request, request.RepoPath, ct);
      var (plan, note) = await gate.ResolvePlanAtCommitAsync(
        request.RepoPath, commit, changes, ct, request.Area);
      if (plan is null)
      {
        // When the area has no steps at this commit, that fact is appended to the no-plan text.
        string stepless = await gate.AreaHasNoStepsAtCommitAsync(request.RepoPath, commit,
            request.Area, ct)
          ? ConductorMessages.Text("build.note.identity.unresolved#part.stepless.area",
              ("area", request.Area.Describe()))
          : "";
        return (null, CodedText.Of("build.identity.absence.no.plan",
          ConductorMessages.Text("build.note.identity.unresolved#no.plan", ("note", note),
            ("changes", changeNote is null ? "" : "; " + changeNote)) + stepless,
          ("note", note), ("changes", changeNote)));
      }
      return (
        new BuildMeasurementIdentity(
          tree,
          ForKind(plan, request.Kind).Steps.Select(DispatchBuildGate.StepName).ToList(),
          CurrentPlatform,
          IdentityVariant(request)),
        null);
    }
    catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
    {
      // Only failures classed as expected become an absence; other exceptions propagate.
      return (null, IdentityAbsence(ex.GetType().Name + ": " + ex.Message));
    }
  }

  async Task<(BuildPlan? Plan, BuildJobRecord? Finished)> ResolveMeasuredPlanAsync(Measurement m,
    CancellationToken ct)
  {
    BuildJobRecord job = m.Job;
    // Changes are read from the job's tree path, not from the repository path.
    var (changes, changeNote) = await ReadChangesAsync(job.Request, job.TreePath, ct);
    string? note = changeNote;

    // The four reports are built before the plan and receive only the change note.
    m.SizeReport = await BuildSizeReportAsync(job.TreePath, changes, note, ct);
    m.TestPowerReport = await BuildTestPowerReportAsync(job.TreePath, changes, note, ct);
    m.SubjectItemReport = await MeasureSubjectItemsAsync(job.Request, changes, note, ct);
    m.SequenceReport = await MeasureSequencesAsync(job, changes, note, ct);

    BuildPlan? plan;
    (plan, string? planNote, BuildUncoveredTests uncoveredTests) =
      await gate.ResolvePlanAsync(job.TreePath, changes, ct, job.Request.Area);
    if (plan is not null)
      plan = ForKind(plan, job.Kind);
    m.UncoveredTests = uncoveredTests;
    note = planNote;
    // The change note goes first, so change note "a" and plan note "b" combine to "a; b".
    if (changeNote is not null)
      note = note is null ? changeNote : changeNote + "; " + note;
    // Without a plan, the job is marked unidentified and finished as not run and unregistered.
    if (plan is null)
    {
      m.Unidentified(CodedText.Of("build.identity.absence.unplanned",
        ConductorMessages.Text("build.note.identity.unplanned", ("note", note)),
        ("note", (object?)note)));
      return (null, m.Finish(BuildGateOutcome.NotRun, BuildMeasurementClass.Unregistered,
        ConductorMessages.Text("build.note.unregistered", ("note", note))));
    }
    m.PlanSource = note;
    m.Plan = plan.Steps.Select(DispatchBuildGate.StepName).ToList();
    // Identification runs only after the step names and plan source are stored.
    await IdentifyAsync(m, ct);
    return (plan, null);
  }
}
