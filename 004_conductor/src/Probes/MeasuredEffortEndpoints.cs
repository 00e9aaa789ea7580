using PriroTec.LmStudio;
using PriroTec.ProbeSuite.Orchestration.Screens;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Probes;

/// <summary>Ölçülmüş etki değerlendirmesini model anahtarıyla yayınlar; fiziksel config parmak izi
/// (<see cref="LoadConfigProbe.ContentHash"/>) ölçümle karşılaştırılıp tazelik olarak da döner.</summary>
public static class MeasuredEffortEndpoints
{
    /// <summary>Model anahtarı zorunludur; en son ölçüm, aynı config geçmişi, diskteki config
    /// parmak izine göre tazelik ve son kabul denemesi döner.</summary>
    public static IResult GetEffort(string? model, MeasuredEffortReader reader)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            throw ProbeErrors.ModelRequired().ToException();
        }

        var modelKey = model.Trim();
        var history = reader.History(modelKey);
        var measured = history.Latest;
        var diskHash = LoadConfigProbe.Locate(modelKey).ContentHash;
        var freshness = MeasuredEffortReading.StalenessOf(measured, diskHash);

        return Results.Ok(new MeasuredEffortView(
            ModelKey: measured.ModelKey,
            State: measured.State,
            Classes: measured.Classes,
            Selectable: measured.Selectable,
            Overlapping: measured.Detail?.Judgment.Overlapping ?? Array.Empty<string>(),
            Excluded: measured.Detail?.Judgment.Excluded ?? Array.Empty<string>(),
            RunId: measured.RunId,
            MeasuredAt: measured.MeasuredAt,
            DiskConfigHash: measured.DiskConfigHash,
            Staleness: freshness,
            CurrentConfigHash: diskHash,
            Hardware: measured.Hardware,
            Arms: measured.Detail?.Arms ?? Array.Empty<EffortArm>(),
            Setup: measured.Detail?.Setup,
            SameConfigHistory: [.. history.SameConfig.Select(e => new EffortHistoryEntry(e.State, e.Classes, e.RunId, e.MeasuredAt))],
            OtherConfigCount: history.OtherCount,
            LastBlockedAttempt: reader.LastBlocked(modelKey)) { Acceptance = measured.Detail?.Acceptance });
    }
}

/// <summary>Etki geçmişi şeridinin bir satırı — karar, sınıflar, koşu kimliği ve ölçüm anı.</summary>
public sealed record EffortHistoryEntry(
    string State,
    IReadOnlyList<IReadOnlyList<string>> Classes,
    string? RunId,
    DateTimeOffset? MeasuredAt);
