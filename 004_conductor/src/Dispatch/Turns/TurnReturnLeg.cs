using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

// The reverse leg of a turn: the resolved return address, the source spelling ("explicit" or
// "disjoint"), the returns journal channel, and the advisory warning for a disjoint leg.
public sealed record TurnReturnResolution(TurnReturn Return, string Source, string JournalChannel,
    string Warning);

public static class TurnReturnLeg
{
    public static TurnReturnResolution Resolve(DispatchTurnRequest request, string project,
        string taskRef)
    {
        var (address, source, warning) = ResolveLeg(request.ReturnAddress,
            request.DisjointTopology);
        return new TurnReturnResolution(address, source,
            JournalChannel(source, project, taskRef, request.PhaseNumber), warning);
    }

    /// <summary>
    /// The resolution ladder: a disjoint declaration together with an explicit address is a
    /// contradiction; a disjoint declaration alone resolves to no address with the advisory
    /// warning; an explicit address resolves to that address; a request with neither fails.
    /// Returns the resolved address, the source spelling, and the warning.
    /// </summary>
    public static (TurnReturn Return, string Source, string Warning) ResolveLeg(
        string? returnAddress, bool disjointTopology)
    {
        if (disjointTopology)
        {
            if (!string.IsNullOrWhiteSpace(returnAddress))
                throw ConductorException.Rejected("turn.return.contradictory.declaration",
                    ConductorMessages.Text("turn.return.contradictory.declaration"));
            return (TurnReturn.None, "disjoint",
                ConductorMessages.Text("turn.warning.return.disjoint"));
        }

        if (!string.IsNullOrWhiteSpace(returnAddress))
            return (TurnReturn.To(returnAddress), "explicit", null);
        throw ConductorException.Rejected("turn.return.address.unresolved",
            ConductorMessages.Text("turn.return.address.unresolved"));
    }

    /// <summary>
    /// The turn's phase returns journal channel, built from the phase address and the
    /// source qualifier.
    /// </summary>
    public static string JournalChannel(string source, string project, string taskRef,
        int phaseNumber)
    {
        var address = TurnMessageComposer.PhaseAddress(project, taskRef, phaseNumber);
        return source == "disjoint"
            ? ConductorMessages.Text("turn.journal.channel.phase#disjoint",
                ("address", address))
            : ConductorMessages.Text("turn.journal.channel.phase#return", ("address", address));
    }

    /// <summary>
    /// Issue-work journal channel, built from the issue work address and the source qualifier.
    /// </summary>
    public static string IssueJournalChannel(string source, string project, string issueRef,
        int workOrdinal)
    {
        var address = TurnMessageComposer.IssueWorkAddress(project, issueRef, workOrdinal);
        return source == "disjoint"
            ? ConductorMessages.Text("turn.journal.channel.issue#disjoint", ("address", address))
            : ConductorMessages.Text("turn.journal.channel.issue#return", ("address", address));
    }
}
