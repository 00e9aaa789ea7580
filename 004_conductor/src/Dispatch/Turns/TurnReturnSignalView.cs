namespace PriroTec.Conductor.Dispatch.Turns;

// One signal's row in a pending-signal view: id, kind, recorded timestamp.
public sealed record TurnReturnSignalView(long Id, string Kind, DateTimeOffset SignaledAt)
{
    public static TurnReturnSignalView Of(TurnReturnSignal signal) =>
        new(signal.Id, signal.Kind, signal.SignaledAt);
}

// The acknowledgement outcome for one signal id.
public sealed record TurnReturnSignalAck(long Id, string Status, string? DispatchId = null);
