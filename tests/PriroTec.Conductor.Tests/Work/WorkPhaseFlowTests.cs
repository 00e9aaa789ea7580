/*
 * Builds a phase flow for task 7, phase 3 from a turn ledger entry with two close rows, a failed
 * build read, an empty accept list and an empty timeline. It checks event order and that each
 * source reports a distinct absence code for its situation.
 */
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Pending;
using PriroTec.Conductor.Work;

namespace PriroTec.Conductor.Tests.Work;

public sealed class WorkPhaseFlowTests
{
    private static readonly DateTimeOffset At = new(2025, 1, 10, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public void PhaseFlow_OrdersTurnHistoryAndLabelsWhatWasNotMeasured()
    {
        var entry = new TurnLedgerEntry("D1", "T1", "faz-3", "S1", "demo", 7, 3, "lane-a", "wsl", "Phase: 3 - Giris",
            "/w/lane-a", "", "", At, TaskRef: "T0007");
        // The first close carries a later time (+2h) in its last field, and the expected events
        // show it as a revive before the second close. The second close has null there, so nothing
        // follows it.
        var closes = new[]
        {
            new TurnCloseRow(At.AddHours(1), "bitti", "operator", "flow_close", At.AddHours(2)),
            new TurnCloseRow(At.AddHours(3), "bitti", "operator", "flow_close", null),
        };
        // No HTTP status is attached, as for a failure before any response.
        var down = new PendingSourceFailure("upstream.request.failed", "baglanti yok", null, null);

        // The reference time is a day after every event.
        var flow = WorkPhaseFlowProjection.Build(new WorkPhaseFlowInputs(7, 3,
            new WorkRead<IReadOnlyList<WorkFlowTurnRead>>([new WorkFlowTurnRead(entry, closes)], null),
            new WorkRead<IReadOnlyList<BuildJobRecord>>(null, down),
            new WorkRead<IReadOnlyList<BuildAcceptRecord>>([], null),
            new WorkRead<TaskTimeline>(new TaskTimeline("T0007", "demo", []), null), At.AddDays(1)));

        Assert.Equal(["dispatch", "close", "revive", "close"], flow.Events.Select(e => e.Kind));
        Assert.All(flow.Events.Where(e => e.Close is not null), e => Assert.True(e.Close!.Recorded));
        Assert.Equal("T0007", flow.TaskRef);
        var sources = flow.Sources.ToDictionary(s => s.Source);
        Assert.False(sources["builds"].Read);
        // A failed read yields "unread", while an empty but successful accept read yields
        // "unrecorded", and an empty timeline yields "untimelined" for reviews.
        Assert.Equal("work.absence.source.unread", sources["builds"].AbsenceCode);
        Assert.Equal("work.absence.accept.unrecorded", sources["accepts"].AbsenceCode);
        Assert.Equal("work.absence.phase.untimelined", sources["reviews"].AbsenceCode);
    }
}
