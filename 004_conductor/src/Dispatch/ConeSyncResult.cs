/*
 * Immutable record grouping a sync's strings and path lists; Area defaults to null when omitted.
 */
using System.Collections.Generic;

namespace PriroTec.Conductor.Dispatch;

public sealed record ConeSyncResult(
    string Tree,
    string App,
    string ConeScope,
    IReadOnlyList<string> Added,
    IReadOnlyList<string> SparsePaths,
    string NoOp,
    string? Area = null);
