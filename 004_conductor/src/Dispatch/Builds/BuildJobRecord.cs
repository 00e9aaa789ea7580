using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>One submitted build and, as it advances, one measured result: the request as
/// accepted, the copy of the tree under test, every step in order with its output
/// attached, and the observed identity.</summary>
public sealed record BuildJobRecord(
    string Id,
    BuildRequest Request,
    BuildJobStatus Status,
    string TreePath,
    DateTimeOffset QueuedAt,
    string? Commit = null,
    bool? Dirty = null,
    DateTimeOffset? StartedAt = null,
    DateTimeOffset? FinishedAt = null,
    BuildGateOutcome? Outcome = null,
    BuildMeasurementClass? Class = null,
    string? Note = null,
    IReadOnlyList<BuildStepResult>? Steps = null,
    TestCounts? Tests = null,
    // Every keyed lock value seen at measuring time, in request order. Null on a job
    // that measured nothing (rejection, cancellation, a tree probe).
    IReadOnlyList<BuildLockHash>? Locks = null,
    // The build's platform as measured before the first step ran. Null on a job that
    // measured nothing.
    string? Platform = null,
    // Where this job stands among the jobs waiting right now — 1 next to start; null
    // once the job is no longer queued (running or terminal).
    int? QueuePosition = null,
    // The ordered step plan — step names the build will measure, in plan order.
    IReadOnlyList<string>? Plan = null,
    // The measurement's identity. Null on a job that measured nothing — its absence is
    // recorded alongside, in IdentityAbsence.
    BuildMeasurementIdentity? Identity = null,
    string? IdentityAbsence = null,
    BuildRepeat? Repeat = null,
    // The id of the job that superseded this one; null while undisturbed.
    string? SupersededBy = null,
    // The measured subject's byte-size report (BuildSizeReport). Null while not measured.
    BuildSizeReport? SizeReport = null,
    // Set when the bounded admission limited the records returned, or null when they
    // are complete.
    BuildQueueAdmission? Admission = null,
    IReadOnlyList<BuildStepProgress>? Progress = null,
    // Stamped when a running job is requeued because the service restarted — null
    // normally.
    DateTimeOffset? ServiceRestartedAt = null,
    // The job's test projects that no plan item names as covering; null when every test
    // project is covered or there are no test projects.
    BuildUncoveredTests? UncoveredTests = null,
    // The per-type and per-project report for discovered test projects. Null for records
    // that never saw a test project.
    BuildTestPowerReport? TestPowerReport = null,
    // `note` is diagnostic text; `noteCode` is the opaque failure key with its params.
    string? NoteCode = null,
    IReadOnlyDictionary<string, object>? NoteParams = null,
    string? IdentityAbsenceCode = null,
    IReadOnlyDictionary<string, object>? IdentityAbsenceParams = null,
    // The subject's item-level measurement report. Null on a job with no item scope.
    BuildSubjectItemReport? SubjectItemReport = null,
    // One-line hints; omitted from JSON when null.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<string>? Hints = null,
    // The sequence/state report — null on a job that measured nothing.
    BuildSequenceReport? SequenceReport = null,
    // Tree residue left behind, stamped by the service start sweep; null otherwise.
    string? ProbeTreeResidue = null,
    // The old-code report — null on a job that measured nothing.
    BuildOldCodeReport? OldCode = null,
    BuildTreeClass? TreeClass = null)
{
    /// <summary>Tree kind is observational only — not an identity input.</summary>
    public BuildTreeKind TreeKind => Request.TreeKind;

    /// <summary>The measurement kind — same observational-only rule as TreeKind above.</summary>
    public BuildMeasurementKind Kind => Request.Kind;

    /// <summary>Gate evidence: a measured verify job on an identified tree is evidence,
    /// regardless of whether its declared gate steps passed. Other tree kinds are never
    /// evidence.</summary>
    public bool Evidence => TreeKind == BuildTreeKind.Verify && Identity is not null && Measured;

    /// <summary>A finished measurement with a verdict — a passed run, or a failed run whose
    /// failure is classed on the subject. False on any job that is not done.</summary>
    public bool Measured => Status == BuildJobStatus.Done
        && (Outcome == BuildGateOutcome.Passed
            || (Outcome == BuildGateOutcome.Failed && Class == BuildMeasurementClass.Subject));

    /// <summary>Queue wait in milliseconds — StartedAt - QueuedAt; null until the job runs.</summary>
    public long? QueueWaitMs => StartedAt is { } s ? (long)(s - QueuedAt).TotalMilliseconds : null;

    public BuildWaitCommand? WaitCommand { get; init; }
}
