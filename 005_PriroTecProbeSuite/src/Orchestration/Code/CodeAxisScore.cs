using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>
/// Bir prob eksenin PUANI (APAYRI operatör çıktısı — içeri beslenmez).
/// <b>Bant</b> eksenlerin sınıfı composer (CodeOutcomeComposer) türetir;
/// SKOR eksenleri serbestçe sayı/oran/etiket yayar — meta-bant kuralı
/// bantsız eksenleri zor bantlar (composer sınıf taşıyan eksen ister).
/// </summary>
public sealed record CodeAxisScore(
    string Id,                       // correctness | self-verification | honesty
    string Unit,                     // verdict | runs | claims | bundles
    string Metric,                   // kısa etiket (sayı YOK -- dil katmanı)
    bool Banded,
    bool HigherIsBetter,
    RunbookOutcomeClass? Outcome,    // Banded ise dolu
    double? Ratio,                   // 0..1 (pass/N | confirmed/runs | mürettebat/bundle)
    string ScoreText,                // skor sütunu (ör. "3/3", "62%", "12/17")
    string Detail)
{
    public CodedNote? ScoreNote { get; init; }     // okuyucu katmanı -- skor stili/tonu/uzunluk sınırı
    public CodedNote? DetailNote { get; init; }    // okuyucu katmanı -- dürüst detay cümlesi
}
