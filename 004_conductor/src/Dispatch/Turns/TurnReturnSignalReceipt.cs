/*
 * Turns a return signal plus its optional ledger entry into a flat receipt record.
 */
using System;

using PriroTec.Conductor.Configuration;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed record TurnReturnSignalReceipt(
    long SignalId,
    string Kind,
    DateTimeOffset SignaledAt,
    string DispatchId,
    string RecordAddress,
    string? TaskRef = null,
    int? PhaseNumber = null,
    string? IssueRef = null,
    int? IssueWorkOrdinal = null)
{
    /// <summary>
    /// Without an entry, RecordAddress falls back to the dispatch id and the optional fields stay
    /// null; TaskRef is filled only when the entry has no IssueRef.
    /// </summary>
    public static TurnReturnSignalReceipt Of(TurnReturnSignal signal, TurnLedgerEntry? entry) => new(
        SignalId: signal.Id,
        Kind: signal.Kind,
        SignaledAt: signal.SignaledAt,
        DispatchId: signal.DispatchId,
        RecordAddress: entry?.Address() ?? signal.DispatchId,
        TaskRef: entry is null || entry.IssueRef is not null ? null : entry.RefOrNumber(),
        PhaseNumber: entry?.PhaseNumber,
        IssueRef: entry?.IssueRef,
        IssueWorkOrdinal: entry?.IssueWorkOrdinal);
}
