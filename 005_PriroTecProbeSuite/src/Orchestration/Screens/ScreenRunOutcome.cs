namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// Bir modelin bir ekran türü için sonucu. <see cref="Blocked"/> ölçümün hiç
/// başlamadığı durumu kaydeder.
/// </summary>
public sealed record ScreenRunOutcome (
    string ModelKey,
    string Kind,
    string Verdict,
    string? SetupBlock,       // kurulum engeli — null ise verdict anlamlı
    string? AllocObservation,
    string? DetailJson,       // türe özgü ayrıntı
    IReadOnlyList<string> Warnings,
    string? EvidencePath) {
    /// <summary>Ölçüm hiç başlamadı: hüküm KOSULAMADI, engel notu saklanır.</summary>
    public static ScreenRunOutcome Blocked (string modelKey, string kind, CodedNote reason,
        string? evidencePath = null)
        => new(modelKey, kind, "KOSULAMADI", reason.Text, null, null, [], evidencePath) {
            SetupBlockNote = reason,
        };

    /// <summary>Kurulum engelinin kodlu notu.</summary>
    public CodedNote? SetupBlockNote { get; init; }

    /// <summary>
    /// Sonuç bir hüküm mü: kurulum engeli yok ve hüküm
    /// <see cref="ScreenVerdicts.Kosulamadi"/> değil.
    /// </summary>
    public bool IsJudgment => SetupBlock is null && Verdict != ScreenVerdicts.Kosulamadi;
}
