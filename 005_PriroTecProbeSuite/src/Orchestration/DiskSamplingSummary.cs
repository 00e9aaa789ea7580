using System.Linq;
using System.Collections.Generic;
using PriroTec.LmStudio;

namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>
/// Diske yazilan model config'inin ornekleme ozeti: durum, kaynak, icerik ozeti ve her ornekleme anahtari
/// (temperature, topK, topP, minP, repeatPenalty) icin durum ile deger.
/// </summary>
public sealed record DiskSamplingSummary(
    string State,
    string Source,
    string ContentHash,
    IReadOnlyList<DiskSamplingKey> Keys)
{
    /// <summary>
    /// Okuma sonucunu ozete esler: bulunan config'te degeri olan anahtar "file", olmayan "no-override";
    /// config yoksa tum anahtarlar "no-override", okunamadiysa "unread".
    /// </summary>
    public static DiskSamplingSummary From(LoadConfigSnapshot snapshot)
    {
        var prediction = snapshot.State != LoadConfigState.Found ? null : snapshot.Prediction ?? PredictionConfigSnapshot.Empty;

        // Anahtarlar sabit sirada uretilir.
        var keys = DiskSamplingKeys.All.Select(key =>
        {
            switch (snapshot.State)
            {
                case LoadConfigState.Found:
                    var value = ValueOf(prediction!, key);
                    return new DiskSamplingKey(key, value is null ? DiskSamplingStatuses.NoOverride : DiskSamplingStatuses.File, value);
                case LoadConfigState.None:
                    return new DiskSamplingKey(key, DiskSamplingStatuses.NoOverride, null);
                default:
                    // Config okunamadi: anahtar degerleri bilinmiyor.
                    return new DiskSamplingKey(key, DiskSamplingStatuses.Unread, null);
            }
        }).ToList();

        return new DiskSamplingSummary(snapshot.State.ToString(), snapshot.Source, snapshot.ContentHash, keys);
    }

    private static double? ValueOf(PredictionConfigSnapshot p, string key) => key switch
    {
        DiskSamplingKeys.Temperature => p.Temperature,
        DiskSamplingKeys.TopK => p.TopK is { } t ? t : null,
        DiskSamplingKeys.TopP => p.TopP,
        DiskSamplingKeys.MinP => p.MinP,
        DiskSamplingKeys.RepeatPenalty => p.RepeatPenalty,
        _ => throw new System.ArgumentOutOfRangeException(nameof(key), key, "tanimsiz ornekleme anahtari"),
    };
}

public sealed record DiskSamplingKey(string Key, string Status, double? Value);

public static class DiskSamplingKeys
{
    public const string Temperature = "temperature";
    public const string TopK = "topK";
    public const string TopP = "topP";
    public const string MinP = "minP";
    public const string RepeatPenalty = "repeatPenalty";

    public static readonly System.Collections.Generic.IReadOnlyList<string> All =
        [Temperature, TopK, TopP, MinP, RepeatPenalty];
}

public static class DiskSamplingStatuses
{
    public const string File = "file";
    public const string NoOverride = "no-override";
    public const string Unread = "unread";

    public static readonly System.Collections.Generic.IReadOnlyList<string> All = [File, NoOverride, Unread];
}
