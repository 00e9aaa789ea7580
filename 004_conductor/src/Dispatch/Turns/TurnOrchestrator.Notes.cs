/*
 * Builds the one-line notes stamped on turns. These are a build job's verify summary with its test
 * observations, birth stamps, and revive size notes. The file also declares the records carrying a
 * launch to watch and the outcome of one launch attempt. VerifySummary assembles fixed parts
 * joined by " · " and appends the optional observation parts, each already prefixed with its own
 * separator. All wording comes from ConductorMessages keys.
 */
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Messages;
using System.Text.Json;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed partial class TurnOrchestrator
{
    internal static string VerifySummary(BuildJobRecord job)
    {
        // A job not Done shows only its status. A Done job shows Outcome, plus "/" and its class
        // serialized as JSON with surrounding quotes trimmed; a class that serializes to "\"x\""
        // yields Outcome/x.
        var status = job.Status != BuildJobStatus.Done ? ConductorMessages.Text("turn.verify.summary#part.status", [("status", job.Status)]) : $"{job.Outcome}{(job.Class is { } cls ? "/" + JsonSerializer.Serialize(cls).Trim('"') : string.Empty)}";
        // Without an identity, the part names IdentityAbsence, or a default "none" text when that
        // is null too.
        string identity = job.Identity is { } ? ConductorMessages.Text("turn.verify.summary#part.identity", [("identity", job.Identity.Describe())]) : ConductorMessages.Text("turn.verify.summary#part.identity.absent", [("absence", job.IdentityAbsence ?? ConductorMessages.Text("turn.verify.summary#part.identity.none"))]);
        // The divergence part appears only when Repeat exists and Diverged is true, and it names
        // the prior job.
        string diverged = job.Repeat is { Diverged: true } ? ConductorMessages.Text("turn.verify.summary#part.diverged", [("prior", job.Repeat.PriorJobId)]) : string.Empty;
        string tests = job.Tests is null
            ? ConductorMessages.Text("turn.verify.summary#part.tests.none")
            : ConductorMessages.Text("turn.verify.summary#part.tests", [("passed", job.Tests.Passed), ("total", job.Tests.Total), ("failed", job.Tests.Failed), ("skipped", job.Tests.Skipped)]);
        string superseded = job.SupersededBy is { } next ? ConductorMessages.Text("turn.verify.summary#part.superseded", [("next", next)]) : string.Empty;
        string size = job.SizeReport?.Describe() ?? ConductorMessages.Text("turn.verify.summary#part.size.none");
        string power = job.TestPowerReport?.Describe() ?? ConductorMessages.Text("turn.verify.summary#part.power.none");
        string subject = job.SubjectItemReport?.Describe() ?? ConductorMessages.Text("turn.verify.summary#part.subject.none");
        // The sequence part is omitted when the report is null or touched zero items. Otherwise it
        // carries its own " · " prefix, because it is appended straight after the subject part.
        string sequence = job.SequenceReport is null or { Touched: 0 } ? string.Empty : $" · {job.SequenceReport.Describe()}";
        string commit = job.Commit ?? ConductorMessages.Text("turn.verify.summary#part.commit.unread");
        // NotMeasuredMark sits directly before the status. The observations and the superseded
        // part are appended with no separator of their own in this line.
        return
            $"{job.Id} · {NotMeasuredMark(job)}{status} · " +
            $"{identity}{diverged} · {tests} · commit {commit} · {size} · {power} · {subject}{sequence}" +
            $"{TestPowerObservations(job)}{superseded}";
    }

    private static string NotMeasuredMark(BuildJobRecord job)
    {
        // The mark appears only for a Done job that was not measured. A blank note falls back to a
        // default text, and the trailing space parts the mark from the status.
        return job.Status != BuildJobStatus.Done || job.Measured
            ? string.Empty
            : ConductorMessages.Text("turn.verify.summary#part.not.measured", [("note", string.IsNullOrWhiteSpace(job.Note) ? ConductorMessages.Text("turn.verify.summary#part.note.none") : job.Note)]) + " ";
    }

    /// <summary>Names with counts, never a silent cap: each list shows at most five names and says so
    /// when it holds more.</summary>
    private static string TestPowerObservations(BuildJobRecord job)
    {
        // Takes the first five names and adds a capped note when total exceeds the number shown.
        // With eight skipped tests, five names appear, followed by the capped text reporting five
        // shown. The capped note also appears when the name list is shorter than the total.
        string Names(IEnumerable<string> names, int total)
        {
            var shown = names.Take(5).ToList();
            var capped = total > shown.Count
                ? ConductorMessages.Text("turn.verify.summary#part.names.capped", [("shown", shown.Count)])
                : string.Empty;

            return string.Join(", ", shown) + capped;
        }

        var observations = new List<string>();
        // A null step list counts as empty, so every observation is then skipped except the
        // uncovered one.
        var steps = job.Steps ?? Array.Empty<BuildStepResult>();

        // Skipped tests from every step are merged into one report before counting.
        var skipped = SkippedTestReport.Merge(steps.Select(s => s.SkippedTests));
        if (skipped is { Total: > 0 })
        {
            observations.Add(ConductorMessages.Text(
                "turn.verify.summary#part.skipped",
                [("total", skipped.Total), ("names", Names(skipped.Tests.Select(t => t.Name), skipped.Total))]));
        }

        // Lists the names of the steps that ran no tests at all.
        var emptied = steps.Where(s => s.RanNoTests).Select(s => s.Name).ToList();
        if (emptied.Count > 0)
        {
            observations.Add(ConductorMessages.Text("turn.verify.summary#part.empty.steps", [("steps", string.Join(", ", emptied))]));
        }

        var uncovered = job.UncoveredTests;
        if (uncovered is { Total: > 0 })
        {
            // The upper-bound text is filled in only when the uncovered total is an upper bound;
            // otherwise it is empty.
            observations.Add(ConductorMessages.Text(
                "turn.verify.summary#part.uncovered",
                [
                    ("total", uncovered.Total),
                    ("bound", uncovered.UpperBound ? ConductorMessages.Text("turn.verify.summary#part.upper.bound") : string.Empty),
                    ("names", Names(uncovered.Projects, uncovered.Total)),
                ]));
        }

        // Each observation gets a " · " prefix; with no observations the result is the empty
        // string.
        return string.Concat(observations.Select(p => " · " + p));
    }

    /// <summary>
    /// readAt is the read attempt on which the birth was seen, out of attempts in total.
    /// </summary>
    private (TurnBirthStamp Birth, TurnView? Turn) StampBorn(TurnView turn, string via, int readAt, string delivery, int attempts)
    {
        return StampBirth(
            outcome: "born",
            note: ConductorMessages.Text(
                "turn.note.birth.born",
                [
                    ("evidence", turn.Evidence),
                    ("attempt", readAt),
                    ("attempts", attempts),
                    ("via", via),
                    ("delivery", delivery),
                ]),
            turn: turn);
    }

    private (TurnBirthStamp Birth, TurnView? Turn) StampBirth(string outcome, string note, TurnView? turn = null)
    {
        // The stamp time comes from the injected clock. The turn and session ids are null when no
        // turn is given.
        var birth = new TurnBirthStamp(
            outcome,
            note,
            _clock.GetUtcNow(),
            turn?.Id,
            turn?.SessionId);
        return (birth, turn);
    }

    /// <summary>
    /// A null size reads as unmeasured and -1 as missing; any other value, 0 included, is reported
    /// as that many bytes.
    /// </summary>
    internal static string ReviveSizeNote(long? size)
        => size is null
            ? ConductorMessages.Text("turn.note.revive.size#unmeasured")
            : size == -1
                ? ConductorMessages.Text("turn.note.revive.size#missing")
                : ConductorMessages.Text("turn.note.revive.size", [("bytes", size)]);

    /// <summary>Everything one launch to watch needs, worn as one value.</summary>
    private sealed record TurnBirthWatch(string DispatchId, string SessionName, IReadOnlySet<string> PreLaunchIds, ProcessResult Launch, TurnExecutionProfile Profile, LaneLaunch LaneLaunch, string WorktreePath, string? NotePrefix = null);

    /// <summary>
    /// One launch attempt's mechanism outcome. Exactly one member is meaningful: the process that
    /// ran (<see cref="Result"/>), the refusal to launch at all (<see cref="Failure"/>), or the
    /// throw (<see cref="Thrown"/>).
    /// </summary>
    private sealed record LaunchAttempt(ProcessResult? Result, string? Failure, Exception? Thrown);
}
