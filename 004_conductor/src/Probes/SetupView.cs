using System.Collections.Generic;

namespace PriroTec.Conductor.Probes;

/// <summary>Response body for one model's resolved setup.</summary>
public sealed record SetupView(
    string ModelKey,
    string State,
    string Summary,
    string? Source,
    string? Origin,
    string? PinReason,
    string? ContentHash,
    SetupLoadView Load,
    PriroTec.LmStudio.PredictionConfigSnapshot? Prediction,
    IReadOnlyList<string> Warnings,
    string? OriginCode = null);
