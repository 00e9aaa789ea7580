using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Turns;

// Records a turn's terminal signal (finished|blocked) for the caller's turn key: the key
// resolves to exactly one open turn, and the signal is recorded against that dispatch.
public sealed class TurnReturnSignals
{
    private readonly ITurnLedger _ledger;
    private readonly TimeProvider _clock;

    public TurnReturnSignals(ITurnLedger ledger, TimeProvider clock)
    {
        _ledger = ledger;
        _clock = clock;
    }

    public TurnReturnSignalReceipt Signal(string? keyId, string? kind)
    {
        var canonicalKind = TurnReturnSignalKind.Normalize(kind)
            ?? throw TurnErrors.SignalKindInvalid(kind);
        var key = (keyId ?? "").Trim();
        var candidates = _ledger.ListOpenTurnKeys()
            .Where(k => k.RevokedAt is null
                && string.Equals(k.KeyId, key, StringComparison.Ordinal))
            .Select(k => k.DispatchId).Distinct(StringComparer.Ordinal).ToList();
        if (candidates.Count == 0)
            throw TurnErrors.SignalTurnNotOpen(key);
        if (candidates.Count > 1)
            throw TurnErrors.SignalTurnAmbiguous(key, candidates);
        var dispatchId = candidates[0];
        var signal = _ledger.RecordReturnSignal(dispatchId, canonicalKind, key,
            _clock.GetUtcNow()) ?? throw TurnErrors.SignalTurnNotOpen(key);
        return TurnReturnSignalReceipt.Of(signal, _ledger.Find(dispatchId));
    }

    /// <summary>
    /// Batch-acks read signal rows for one reader. Duplicate ids are collapsed; an empty id
    /// list is rejected. The ledger's result is returned in the report.
    /// </summary>
    public TurnSignalAckReport Ack(IReadOnlyList<long> signalIds, string? readBy)
    {
        var ids = (signalIds ?? Array.Empty<long>()).Distinct().ToList();
        if (ids.Count == 0)
            throw TurnErrors.SignalIdsRequired();
        return new TurnSignalAckReport(
            _ledger.AckReturnSignals(ids, readBy, _clock.GetUtcNow()));
    }
}
