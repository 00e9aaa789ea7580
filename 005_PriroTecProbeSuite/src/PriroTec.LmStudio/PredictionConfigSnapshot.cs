/*
 * Sampling settings read from a model's disk config. Unrecognised fields stay as strings in Other,
 * and Empty has every value null.
 */
namespace PriroTec.LmStudio;

/// <summary>Diskteki ornekleme ayarlari (<c>operation.fields</c>); taninmayan alanlar <see cref="Other"/>'da.</summary>
public sealed record PredictionConfigSnapshot(
    double? Temperature,
    int? TopK,
    double? TopP,
    double? MinP,
    double? RepeatPenalty,
    IReadOnlyDictionary<string, string>? Other = null)
{
    public static PredictionConfigSnapshot Empty { get; } = new(null, null, null, null, null);
}
