/*
 * Accumulates the mutable state of a running measurement, seeded from the job record it starts
 * from; step code fills the lists and reports. Finish turns it into a Done record through a
 * with-expression, copying every list so later changes to the measurement do not reach the
 * returned record.
 */
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Kosan bir olcumun biriken durumu; <see cref="Finish"/> onu bitmis is kaydina cevirir.</summary>
public sealed class Measurement(BuildJobRecord job, int sizeThreshold)
{
    public BuildJobRecord Job { get; } = job;
    /// <summary>
    /// Seeded from the job, so values never reassigned carry through Finish unchanged.
    /// </summary>
    public string? Commit { get; set; } = job.Commit;
    public bool? Dirty { get; set; } = job.Dirty;
    public string? Platform { get; set; }
    public IReadOnlyList<string>? Plan { get; set; }
    public string? PlanSource { get; set; }
    public List<BuildStepResult> Steps { get; } = [];
    /// <summary>
    /// A new list spread from the job's progress (empty when null), so appending here leaves the
    /// job's list untouched.
    /// </summary>
    public List<BuildStepProgress> Progress { get; } = [.. job.Progress ?? []];
    public List<BuildLockHash> Locks { get; } = [];
    /// <summary>Kosulamayan adimlar (nedenleriyle).</summary>
    public List<string> NotRun { get; } = [];
    /// <summary>Prob olcumunde kirmizi donen adimlar.</summary>
    public List<string> ProbeRed { get; } = [];
    public TestCounts? Tests { get; set; }
    /// <summary>Bir adim kosulamadiysa toplam sayi eksiktir.</summary>
    public bool CountsIncomplete => NotRun.Count > 0;
    public BuildSizeReport? SizeReport { get; set; }
    public BuildTestPowerReport? TestPowerReport { get; set; }
    public BuildSubjectItemReport? SubjectItemReport { get; set; }
    public BuildSequenceReport? SequenceReport { get; set; }
    public BuildUncoveredTests? UncoveredTests { get; set; }
    /// <summary>
    /// Starts from the job's identity; Unidentified can clear it.
    /// </summary>
    public BuildMeasurementIdentity? Identity { get; set; } = job.Identity;
    /// <summary>
    /// Set only through Unidentified.
    /// </summary>
    public CodedText? IdentityAbsence { get; private set; }
    public BuildOldCodeRun? OldCode { get; set; }
    public string? OldCodeUnresolved { get; set; }
    /// <summary>WSL yoklamasinin hafizasi: dotnet yolu ya da neden.</summary>
    public (string? Dotnet, string? Reason)? WslProbe { get; set; }

    /// <summary>Olcumun kimligi yok; nedeni kayda gecer.</summary>
    public void Unidentified(CodedText absence)
    {
        // Clearing the identity and storing the reason together means Finish writes a null
        // identity with a matching absence text, code and params.
        Identity = null;
        IdentityAbsence = absence;
    }

    /// <summary>
    /// Note gets "; " plus PlanSource when one is set, e.g. "x" becomes "x; y". Missing size and
    /// test-power reports become Unmeasured placeholders with the not-reached absence, identity
    /// absence falls back to the job's own fields, and QueuePosition is cleared.
    /// </summary>
    public BuildJobRecord Finish(BuildGateOutcome outcome, BuildMeasurementClass? measurementClass, string note, CodedError? code = null) =>
        Job with
        {
            Status = BuildJobStatus.Done,
            FinishedAt = DateTimeOffset.UtcNow,
            QueuePosition = null,
            Outcome = outcome,
            Class = measurementClass,
            Note = PlanSource is null ? note : note + "; " + PlanSource,
            NoteCode = code?.Code,
            NoteParams = code?.Params,
            Commit = Commit,
            Dirty = Dirty,
            Platform = Platform,
            Plan = Plan,
            Steps = [.. Steps],
            Tests = Tests,
            Locks = [.. Locks],
            Progress = [.. Progress],
            Identity = Identity,
            IdentityAbsence = IdentityAbsence?.Text ?? Job.IdentityAbsence,
            IdentityAbsenceCode = IdentityAbsence?.Code ?? Job.IdentityAbsenceCode,
            IdentityAbsenceParams = IdentityAbsence?.Params ?? Job.IdentityAbsenceParams,
            SizeReport = SizeReport ?? BuildSizeReport.Unmeasured(sizeThreshold, BuildSizeReport.NotReachedAbsence),
            TestPowerReport = TestPowerReport ?? BuildTestPowerReport.Unmeasured(BuildTestPowerReport.NotReachedAbsence),
            SubjectItemReport = SubjectItemReport,
            SequenceReport = SequenceReport,
            UncoveredTests = UncoveredTests,
            OldCode = OldCode?.Report(OldCodeUnresolved),
        };
}
