/*
 * Holds a read-only list of TurnReturnSignalAck entries as one report.
 */
using System.Collections.Generic;

using PriroTec.Conductor.Configuration;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed record TurnSignalAckReport(
    IReadOnlyList<TurnReturnSignalAck> Signals);
