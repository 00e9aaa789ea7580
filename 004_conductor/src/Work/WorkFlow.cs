using System.Collections.Generic;
using System.Linq;

namespace PriroTec.Conductor.Work;

public sealed record WorkFlowTurnRead(Dispatch.Turns.TurnLedgerEntry Entry, IReadOnlyList<Dispatch.Turns.TurnCloseRow> Closes);

public sealed record WorkPhaseFlowInputs(
    int TaskNumber, int PhaseNumber,
    WorkRead<IReadOnlyList<WorkFlowTurnRead>> Turns,
    WorkRead<IReadOnlyList<Dispatch.Builds.BuildJobRecord>> Builds,
    WorkRead<IReadOnlyList<Dispatch.Builds.BuildAcceptRecord>> Accepts,
    WorkRead<Dispatch.Clients.TaskTimeline> Timeline,
    System.DateTimeOffset ReadAt);

/// <summary>Bir fazin akis gecmisini okunmus olcumlerden kurar. Kaynak okunamazsa sus degil
/// kusur olur: olay eklenmez, eksiklik etiketlenir (bkz. Work.Absence.*).</summary>
public static class WorkPhaseFlowProjection
{
    public const string NoAcceptRecord = "kabul olcumu kaydi yok: faz kabul edilmedi ya da kabul olcumu kosmadi (ayar kapali / plan kayitsiz); merge bilinmiyor";
    public const string PhaseNotInTimeline = "agent-ops cizelgesinde bu faz yok: review gecmisi olculmedi";
    public const string UnrecordedCloses = "kapanis gecmisinden once kapanmis tur var: yalniz son kapanisi biliniyor";

    private static readonly Errors.CodedText NoAcceptRecordCoded =
        Errors.CodedText.Of("work.absence.accept.unrecorded",
            "kabul olcumu kaydi yok: faz kabul edilmedi ya da kabul olcumu kosmadi (ayar kapali / plan kayitsiz); merge bilinmiyor");

    private static readonly Errors.CodedText PhaseNotInTimelineCoded =
        Errors.CodedText.Of("work.absence.phase.untimelined",
            "agent-ops cizelgesinde bu faz yok: review gecmisi olculmedi");

    private static readonly Errors.CodedText UnrecordedClosesCoded =
        Errors.CodedText.Of("work.absence.closes.unrecorded",
            "kapanis gecmisinden once kapanmis tur var: yalniz son kapanisi biliniyor");

    public static WorkPhaseFlow Build(WorkPhaseFlowInputs inputs)
    {
        var dispatchEvents = (inputs.Turns.Value ?? [])
            .SelectMany(TurnEvents)
            .ToList();

        var buildEvents = (inputs.Builds.Value ?? [])
            .Select(BuildEvent)
            .ToList();

        var acceptEvents = (inputs.Accepts.Value ?? [])
            .Select(AcceptEvent)
            .ToList();

        var phase = inputs.Timeline.Value?.Phases.FirstOrDefault(p => p.Number == inputs.PhaseNumber);
        var reviewEvents = (phase?.Events ?? [])
            .Where(e => e.Action == "review_submitted")
            .Select(ReviewEvent)
            .ToList();

        var ordered = dispatchEvents
            .Concat(buildEvents).Concat(reviewEvents).Concat(acceptEvents)
            .OrderBy(e => e.At)
            .ThenBy(e => KindRank(e.Kind))
            .ToList();

        var unrecordedCloses = dispatchEvents.Any(e => e.Close is { Recorded: false });

        IReadOnlyList<WorkFlowSource> sources =
        [
            Source("turns", inputs.Turns, dispatchEvents.Count, unrecordedCloses ? UnrecordedClosesCoded : null),
            Source("builds", inputs.Builds, buildEvents.Count, null),
            Source("accepts", inputs.Accepts, acceptEvents.Count,
                acceptEvents.Count == 0 ? NoAcceptRecordCoded : null),
            Source("reviews", inputs.Timeline, reviewEvents.Count,
                phase is not null ? null : PhaseNotInTimelineCoded),
        ];

        return new WorkPhaseFlow(
            inputs.TaskNumber, TaskRefOf(inputs), inputs.PhaseNumber, ordered, sources, inputs.ReadAt);
    }

    private static IEnumerable<WorkFlowEvent> TurnEvents(WorkFlowTurnRead read)
    {
        var entry = read.Entry;
        var turn = new WorkFlowTurn(
            entry.DispatchId, entry.TurnId, entry.SessionName, entry.Intent,
            entry.Lane, entry.BirthOutcome, entry.Model, entry.ExecutionProfile);
        yield return new WorkFlowEvent("dispatch", entry.CreatedAt, turn, null, null, null, null);

        if (read.Closes.Count == 0)
        {
            if (entry.ClosedAt is { } legacyAt)
                yield return new WorkFlowEvent("close", legacyAt, turn,
                    new WorkFlowClose(entry.CloseReason, entry.ClosedBy, entry.CloseArm, Recorded: false),
                    null, null, null);
            yield break;
        }

        foreach (var close in read.Closes)
        {
            yield return new WorkFlowEvent("close", close.ClosedAt, turn,
                new WorkFlowClose(close.CloseReason, close.ClosedBy, close.CloseArm, Recorded: true),
                null, null, null);
            if (close.ReopenedAt is { } reopened)
                yield return new WorkFlowEvent("revive", reopened, turn, null, null, null, null);
        }
    }

    private static WorkFlowEvent BuildEvent(Dispatch.Builds.BuildJobRecord job)
    {
        var build = new WorkFlowBuild(
            job.Id, job.TreeKind, job.Request.Origin?.Trigger, job.Request.Accept?.Stage,
            job.Commit ?? job.Request.Commit, job.Status, job.Outcome, job.Class, job.Tests,
            job.QueuedAt, job.StartedAt, job.FinishedAt,
            string.IsNullOrWhiteSpace(job.Request.DispatchId) ? null : job.Request.DispatchId,
            job.Kind);
        return new WorkFlowEvent("build", job.QueuedAt, null, null, build, null, null);
    }

    private static WorkFlowEvent AcceptEvent(Dispatch.Builds.BuildAcceptRecord record)
    {
        var accept = new WorkFlowAccept(
            record.Id, record.Result.Commit, record.Producer.Commit, record.Baseline.Commit,
            record.Producer.JobId, record.Baseline.JobId, record.Result.JobId,
            record.Intent, record.RerunOf);
        return new WorkFlowEvent("accept", record.At, null, null, null, null, accept);
    }

    private static WorkFlowEvent ReviewEvent(Dispatch.Clients.TaskTimelineEvent timelineEvent)
    {
        var review = new WorkFlowReview(
            timelineEvent.ReviewId, timelineEvent.ReviewResult, timelineEvent.Actor,
            timelineEvent.IdentityKey,
            string.IsNullOrWhiteSpace(timelineEvent.Turn?.DispatchId) ? null : timelineEvent.Turn.DispatchId);
        return new WorkFlowEvent("review", timelineEvent.AtUtc(), null, null, null, review, null);
    }

    private static int KindRank(string kind)
    {
        for (var rank = 0; rank < WorkFlowEventKind.Order.Count; rank++)
        {
            if (WorkFlowEventKind.Order[rank] == kind)
                return rank;
        }
        return WorkFlowEventKind.Order.Count;
    }

    private static WorkFlowSource Source<T>(string source, WorkRead<T> read, int count, Errors.CodedText? absence)
        where T : class
    {
        if (read.Failure is { } failure)
        {
            var coded = Errors.CodedText.Of(
                "work.absence.source.unread",
                "okunamadi (" + failure.Code + "): olaylari olculmedi",
                ("source", source), ("code", failure.Code));
            return new WorkFlowSource(source, false, 0, failure, coded.Text, coded.Code, coded.Params);
        }
        return new WorkFlowSource(source, true, count, null, absence?.Text, absence?.Code, absence?.Params);
    }

    private static string? TaskRefOf(WorkPhaseFlowInputs inputs)
        => NullIfBlank(inputs.Timeline.Value?.TaskRef)
           ?? (inputs.Turns.Value?.Select(t => NullIfBlank(t.Entry.TaskRef))
               .FirstOrDefault(r => r is not null)
               ?? inputs.Accepts.Value?.Select(a => NullIfBlank(a.TaskRef))
               .FirstOrDefault(r => r is not null));

    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;
}
