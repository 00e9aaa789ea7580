namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// One build job's row in the list view (<c>ai-conductor builds</c>, NDJSON):
/// what happened without opening the job. Deliberately omits <see cref="BuildJobRecord.Log"/> —
/// that is the detail view's job (<c>ai-conductor build &lt;id&gt;</c>;
/// <c>build_execution_redesign.md §4 Q4</c>).
/// </summary>
/// <param name="Kind"><c>build_measurement_class_model.md §3/§5</c> — the measurement
/// discriminator of the job; <see cref="BuildMeasurementKind.Normal"/> for an ordinary job.</param>
/// <param name="ProbeSha256">probe rows only: the staged executable's SHA256 (one clickable lookup, §3.5).</param>
/// <param name="ProbeSourceJobId">probe rows only; <see langword="null"/> = direct
/// <c>conductor publish</c> (§4.3).</param>
/// <param name="ProbeTreeResidue">probe rows only (r2 §3.2/§6.2 — NOT index-class vocabulary):
/// <c>unknown</c> (pre-migration probe row) / <c>untiedExplicit</c> (explicit unproven provenance) /
/// <c>untiedClassification</c> (the tree class itself stayed unknown) /
/// <c>untiedSourceMissing</c> (the referenced build job is gone). NULL = currently tied.</param>
/// <param name="TreeClass">r2 §3.4 — the source/tree origin of any measurement's build,
/// independent of <see cref="Class"/>. NULL on every pre-axis row.</param>
/// <param name="IdentityAbsenceCode">build_job_identity.md §4.1 — the stable MACHINE KEY behind
/// the absence prose of <see cref="IdentityAbsence"/> (e.g.
/// <c>identityAbsence.gitUnavailable</c>), catalogued in
/// <c>Resources/Strings/catalog.en.json</c>. Consumers detect absence by THIS key, never by the
/// prose.</param>
/// <param name="IdentityAbsenceParams">the catalog parameters of ONE concrete absence, stored per
/// job and rendered at display time. <see langword="null"/> on rows written before this leaf.</param>
/// <param name="DispatchAbsenceCode">the machine-key sibling of
/// <see cref="DispatchAbsence"/>.</param>
/// <param name="DispatchAbsenceParams">the same parameter leaf as
/// <see cref="IdentityAbsenceParams"/>, for the dispatch absence.</param>
/// <param name="CoordinatorAbsenceCode">the machine-key sibling of
/// <see cref="CoordinatorAbsence"/>.</param>
/// <param name="CoordinatorAbsenceParams">the same parameter leaf, for the
/// coordinator absence (a row without --coordinator-address and without --caller).</param>
/// <param name="NoteCode">build_ux_redesign.md §8 O15 — the stable MACHINE KEY behind the
/// fixed finish notes (<c>build.note.conductorShutdown</c>/<c>build.note.jobTimeout</c>,
/// catalogued in <c>Resources/Strings/catalog.en.json</c>): consumers detect "conductor
/// stopped this job" by THIS key — never by matching the prose, which is presentation only.</param>
/// <param name="NoteParams">the <c>{name,value}</c> leaf of
/// <see cref="BuildJobRecord.NoteParams"/>, stored per job and rendered at list read time.</param>
/// <param name="Role">build_harness_awareness.md §3 — the job's OWN
/// <c>--role development|check</c>.</param>
/// <param name="Lane">build_harness_awareness.md §3.1 — the origin LANE ID
/// (<c>DEVELOPMENT</c>/<c>CHECK</c>/<c>LEGACY</c>, plus <c>CLI</c> for direct conductor
/// clients).</param>
/// <param name="LaneTreePath">build_harness_awareness.md §4.8 — the source-lane tree PATH:
/// <c>/host/projects/&lt;p&gt;/.tasks/&lt;a&gt;/&lt;NN&gt;</c>
/// on a DEVELOPMENT task lane, absent when no path was reported.</param>
/// <param name="Trigger">the caller's own answer for why it started this build.</param>
/// <param name="Coordinator">what the caller wants the conductor to do AFTER the build lands —
/// for agents the docker-run line that resumes their task run; falls back to the caller.</param>
/// <param name="DispatchId">build_harness_awareness.md §3.2 — the <c>[AIDSP/-n/hash]</c> token
/// of the request.</param>
/// <param name="DispatchAbsence">r2 §2.5/§6.2 — the fixed «cannot be shown» prose, mutually
/// exclusive with <see cref="DispatchId"/>.</param>
/// <param name="Commit">source commit read from the caller's workspace (nullable).</param>
/// <param name="Dirty"><see langword="true"/> when the source tree had uncommitted changes:
/// the commit then names a committed-but-untested state (nullable).</param>
/// <param name="Tests">canonical test result of the job.</param>
/// <param name="Steps">per-step detail rows.</param>
public sealed record BuildJobListItem(
    string Id,
    string Project,
    string App,
    int TaskNumber,
    int PhaseNumber,
    BuildTreeKind TreeKind,
    BuildJobStatus Status,
    DateTimeOffset QueuedAt,
    bool Evidence,
    string? TaskRef = null,
    int? QueuePosition = null,
    DateTimeOffset? StartedAt = null,
    DateTimeOffset? FinishedAt = null,
    long? QueueWaitMs = null,
    BuildGateOutcome? Outcome = null,
    BuildMeasurementClass? Class = null,
    string? Note = null,
    string? Commit = null,
    bool? Dirty = null,
    TestCounts? Tests = null,
    IReadOnlyList<BuildStepView>? Steps = null,
    BuildMeasurementIdentity? Identity = null,
    string? IdentityAbsence = null,
    string? Platform = null,
    string? DispatchId = null,
    string? DispatchAbsence = null,
    string? Role = null,
    string? Lane = null,
    string? LaneTreePath = null,
    string? Trigger = null,
    string? Coordinator = null,
    string? CoordinatorAbsence = null,
    BuildQueueAdmission? Admission = null,
    string? InterruptedStep = null,
    DateTimeOffset? ServiceRestartedAt = null,
    string? AcceptStage = null,
    string? NoteCode = null,
    IReadOnlyDictionary<string, object?>? NoteParams = null,
    string? IdentityAbsenceCode = null,
    IReadOnlyDictionary<string, object?>? IdentityAbsenceParams = null,
    string? DispatchAbsenceCode = null,
    IReadOnlyDictionary<string, object?>? DispatchAbsenceParams = null,
    string? CoordinatorAbsenceCode = null,
    IReadOnlyDictionary<string, object?>? CoordinatorAbsenceParams = null,
    BuildMeasurementKind Kind = BuildMeasurementKind.Normal,
    string? ProbeSha256 = null,
    string? ProbeSourceJobId = null,
    string? ProbeTreeResidue = null,
    BuildTreeClass? TreeClass = null)
{
    public static BuildJobListItem From(BuildJobRecord job) => new(
        Id: job.Id,
        Project: job.Request.Project,
        App: job.Request.App,
        TaskNumber: job.Request.TaskNumber,
        PhaseNumber: job.Request.PhaseNumber,
        TreeKind: job.TreeKind,
        Status: job.Status,
        QueuedAt: job.QueuedAt,
        Evidence: job.Evidence,
        TaskRef: job.Request.TaskRef,
        QueuePosition: job.QueuePosition,
        StartedAt: job.StartedAt,
        FinishedAt: job.FinishedAt,
        QueueWaitMs: job.QueueWaitMs,
        Outcome: job.Outcome,
        Class: job.Class,
        Note: job.Note,
        Commit: job.Commit,
        Dirty: job.Dirty,
        Tests: job.Tests,
        Steps: job.Steps?.Select(s => new BuildStepView(s.Name, s.DurationMs, s.Run.ExitCode, s.Tests, s.Note,
            NoteParts: s.NoteParts)).ToList(),
        Identity: job.Identity,
        IdentityAbsence: job.IdentityAbsence,
        Platform: job.Platform,
        DispatchId: job.Request.DispatchId,
        DispatchAbsence: job.Request.DispatchAbsence,
        Role: job.Request.Role,
        Lane: job.Request.Origin?.Lane,
        LaneTreePath: job.Request.Origin?.LaneTreePath,
        Trigger: job.Request.Origin?.Trigger,
        Coordinator: job.Request.Origin?.CoordinatorAddress ?? job.Request.Origin?.Caller,
        CoordinatorAbsence: job.Request.Origin is { CoordinatorAddress: null, Caller: null }
            ? job.Request.Origin.CoordinatorAbsence
            : null,
        Admission: job.Admission,
        // build_job_identity.md §5.1: «Interrupted at: <step>» — the last progress step of a job
        // the store classifies as interrupted; null otherwise or without progress.
        InterruptedStep: SqliteBuildJobStore.WasInterrupted(job) is true
            ? job.Progress?.LastOrDefault()?.Name
            : null,
        // build_ux_redesign.md §8 O11 — the takeover stamp reads from the SAME job record the
        // detail route uses — one source, no second clock.
        ServiceRestartedAt: job.ServiceRestartedAt,
        // Accepted ADOPTION identity atom: the job's own request.accept leaf.
        // NULL for every other request family.
        AcceptStage: job.Request.Accept?.Stage,
        NoteCode: job.NoteCode,
        NoteParams: job.NoteParams,
        IdentityAbsenceCode: job.IdentityAbsenceCode,
        IdentityAbsenceParams: job.IdentityAbsenceParams,
        DispatchAbsenceCode: job.Request.DispatchAbsenceCode,
        DispatchAbsenceParams: job.Request.DispatchAbsenceParams,
        // r2 §2.6: coordinator-side absence — parts ride ONLY the `.caller` sub-case
        // (both origin addresses absent).
        CoordinatorAbsenceCode: job.Request.Origin is { CoordinatorAddress: null, Caller: null }
            ? job.Request.Origin.CoordinatorAbsenceCode
            : null,
        CoordinatorAbsenceParams: job.Request.Origin is { CoordinatorAddress: null, Caller: null }
            ? job.Request.Origin.CoordinatorAbsenceParams
            : null,
        Kind: job.Kind,
        ProbeSha256: job.Request.Probe?.Sha256,
        ProbeSourceJobId: job.Request.Probe?.SourceJobId,
        ProbeTreeResidue: job.ProbeTreeResidue,
        TreeClass: job.TreeClass);
}
