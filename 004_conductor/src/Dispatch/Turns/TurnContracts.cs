/*
 * Sorts the outcome of a turn's return mail to its coordinator address into one of five statuses:
 * "unmeasured", "delivered", "journaled", "dropped" or "not-sent". Measure uses a phase's closing
 * tail and a ledger entry. It checks the address, then the tail, then successful sends, then the
 * latest failed send, and finally a later blocker journal that WritesTurnPhase ties to the same
 * phase or issue work. The request bodies below carry dispatch input from JSON, and ToRequest adds
 * a resolved task number.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

/// <summary>
/// Line points an operator at the tail line to inspect: the journal's line for "journaled", the
/// failed send's line for "dropped", and null for every other status.
/// </summary>
public sealed record TurnReturnDelivery(string Status, string Detail, int? Line = default)
{
    private const string BlockerKind = "blocker";

    /// <summary>
    /// True only when the entry exists and has a non-empty coordinator address, which is the same
    /// test Measure applies first.
    /// </summary>
    public static bool HasAddress(TurnLedgerEntry entry) =>
        entry?.CoordinatorAddress is { Length: > 0 };

    /// <summary>
    /// Turns a transcript that could not be read into "unmeasured", with the reading's status and
    /// failure kept in the detail text.
    /// </summary>
    public static TurnReturnDelivery Unread(TurnTranscriptReading reading)
        => new(
            "unmeasured",
            ConductorMessages.Text("turn.return.delivery#unread", ("status", reading.Status), ("failure", reading.Failure)),
            null);

    /// <summary>Reads what a phase's closing tail recorded against the turn's return address. Inconclusive reads answer "unmeasured" and never a verdict: this evidence supports a recovery mail and nothing stronger.</summary>
    public static TurnReturnDelivery Measure(TurnMainTail tail, TurnLedgerEntry entry)
    {
        var address = entry?.CoordinatorAddress;
        if (address is not { Length: > 0 })
            return new TurnReturnDelivery("unmeasured", ConductorMessages.Text("turn.return.delivery#no.address"), null);
        if (tail is null)
            return new TurnReturnDelivery("unmeasured", ConductorMessages.Text("turn.return.delivery#tail.unmeasured"), null);
        // A matching delivery wins outright, so any failed sends to the same address are not
        // considered.
        if (tail.DeliveredTo.Any(to => SameAddress(to, address)))
            return new TurnReturnDelivery("delivered", ConductorMessages.Text("turn.return.delivery#delivered"), null);
        var dropped = (tail.FailedTo ?? Array.Empty<TurnFailedSend>()).LastOrDefault(f => SameAddress(f.To, address));
        if (dropped is not null)
        {
            // The drop is a pair: a later blocker journal written for the same phase is what proves the phase knew. journalLine tells an operator exactly where to look.
            var journal = (tail.Journals ?? Array.Empty<TurnJournalWrite>()).FirstOrDefault(j => j.Line > dropped.Line && j.Kinds.Contains(BlockerKind) && WritesTurnPhase(j, entry));
            return journal is not null
                ? new("journaled", ConductorMessages.Text("turn.return.delivery#journaled", ("address", address), ("line", dropped.Line), ("phase", PhaseAddress(entry)), ("kind", BlockerKind), ("journalLine", journal.Line)), journal.Line)
                : new("dropped", ConductorMessages.Text("turn.return.delivery#dropped", ("address", address), ("line", dropped.Line), ("phase", PhaseAddress(entry)), ("kind", BlockerKind)), dropped.Line);
        }
        // Reached when the address had no successful and no failed send. If other targets were
        // reached, the detail lists them, with null targets shown as a fixed placeholder text.
        return new(
            "not-sent",
            tail.DeliveredTo.Count > 0 ? ConductorMessages.Text("turn.return.delivery#sent.elsewhere", ("targets", string.Join("', '", tail.DeliveredTo.Select(t => t ?? "olculemedi"))), ("address", address)) : ConductorMessages.Text("turn.return.delivery#not.sent", ("address", address)),
            null);
    }

    /// <summary>Whether this journal record was written on behalf of the same phase the ledger entry records — the match that makes a closing journal a possible proof of a dropped return.</summary>
    internal static bool WritesTurnPhase(TurnJournalWrite journal, TurnLedgerEntry entry)
        => entry?.Bound() switch
        {
            TurnRecordBinding.Phase p => journal.IssueRef is null && journal.PhaseNumber == p.PhaseNumber && string.Equals(journal.TaskRef?.Trim(), PhaseTaskContext.RefOrNumber(entry.TaskRef, p.TaskNumber), StringComparison.OrdinalIgnoreCase),
            TurnRecordBinding.IssueWork w => journal.WorkOrdinal == w.Ordinal && string.Equals(journal.IssueRef?.Trim(), w.IssueRef, StringComparison.OrdinalIgnoreCase),
            _ => false
        };

    /// <summary>
    /// Returns a fixed placeholder text when the entry or its address is null, so message
    /// formatting never receives null.
    /// </summary>
    internal static string PhaseAddress(TurnLedgerEntry entry) => entry?.Address() ?? "olculemedi";

    /// <summary>
    /// Both sides are reduced to their bare form and compared ordinally, so case differences count
    /// and a null target never matches.
    /// </summary>
    private static bool SameAddress(string to, string address)
        => to is not null && string.Equals(TurnCoordinatorGate.BareAddress(to), TurnCoordinatorGate.BareAddress(address), StringComparison.Ordinal);
}

public sealed record DispatchTurnBody(
    string TaskRef,
    int PhaseNumber,
    string Intent,
    IReadOnlyList<string>? Delta = null,
    string? Environment = null,
    string? ReturnAddress = null,
    bool Refresh = true,
    bool DisjointTopology = false,
    string? Area = null,
    string? TakeOverReason = null)
{
    /// <summary>
    /// Gathers JSON properties that match no constructor parameter, so that unknown fields survive
    /// deserialization instead of being dropped silently.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownFields { get; init; }

    /// <summary>
    /// TaskRef is not forwarded; the caller passes the task number resolved from it. The two nulls
    /// and the false fill fixed positions before TakeOverReason.
    /// </summary>
    public DispatchTurnRequest ToRequest(int taskNumber) => new(
        taskNumber,
        PhaseNumber,
        Intent,
        Delta,
        Environment,
        ReturnAddress,
        Refresh,
        DisjointTopology,
        Area,
        null,
        null,
        false,
        TakeOverReason);
}

/// <summary>
/// Names a phase by task reference and phase number only.
/// </summary>
public sealed record TurnPhaseAddressBody(string TaskRef, int PhaseNumber);
