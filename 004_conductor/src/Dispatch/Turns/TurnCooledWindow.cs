/*
 * Immutable record holding an optional Hours count, an optional Since timestamp and a Hidden
 * count.
 */
using System;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed record TurnCooledWindow(int? Hours, DateTimeOffset? Since, int Hidden);
