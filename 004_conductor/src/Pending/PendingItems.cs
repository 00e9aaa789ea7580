namespace PriroTec.Conductor.Pending;

using Json = System.Text.Json.JsonSerializer;

/// <summary>Kullaniciya dokunan bekleyen is kaynaklari, HER BIRI ALTI KAYNAK: yazilimcinin sordugu soru, gorev onayi, review, bekleyen issue cevaplari, KB terfi adaylari, kriter onayi.</summary>
public static class PendingKinds
{
    /// <summary>Artik beklemeyen satirlarin tutulma suresi.</summary>
    public static readonly System.TimeSpan GoneRetention = System.TimeSpan.FromDays(30);
    public const string Checkpoint = "checkpoint", Question = "question", Review = "review", IssueAnswer = "issue-answer",
        KbCandidates = "kb-candidates", CriterionApproval = "criterion-approval";
    public static readonly System.Collections.Generic.IReadOnlyList<string> All =
        new[] { Checkpoint, Question, Review, IssueAnswer, KbCandidates, CriterionApproval };
    /// <summary>Kaybolunca da tutulan kaynak: sadece KB adaylari.</summary>
    public static bool KeptWhenGone(string kind) => kind == KbCandidates;
    /// <summary>Bekleme baslangici yeniden giris sayilan kaynaklar: checkpoint ve review.</summary>
    public static bool WaitStartMarksReentry(string kind) => kind is Checkpoint or Review;
}
