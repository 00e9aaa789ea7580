/*
 * Holds the settings for the code-task ground-truth run as an immutable record, and checks them
 * with Problems. Problems gathers every configuration fault as a message instead of throwing, so
 * one call reports all of them at once.
 */
namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>
/// Kod-görev yer-gerçeği kuyruğu ayarı.
///
/// <para>
/// SDK yolu açıkça verilmelidir; dotnetPath WSL interop yolundaysa (<c>/mnt/c</c>)
/// <see cref="Problems"/> bunu hata sayar.
/// </para>
/// </summary>
public sealed record CodeGroundTruthOptions(
    string WorktreeDir,
    string BaselineSha,
    string DotnetPath,
    string BuildProject,
    string TestProject,
    string AcceptanceStageDir,
    string ScenarioDir,
    TimeSpan LayerTimeout,
    string GitPath = "git")
{
    /// <summary>WSL'de Windows sürücüsünün bağlandığı yol öneki.</summary>
    public const string InteropPrefix = "/mnt/c";

    /// <summary>
    /// Each check runs on its own and appends its message, so one call lists every fault; an empty
    /// list means no check failed.
    /// </summary>
    public IReadOnlyList<string> Problems()
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(WorktreeDir)) problems.Add("worktreeDir bos");
        if (string.IsNullOrWhiteSpace(BaselineSha)) problems.Add("baselineSha bos -- degisiklik kumesi neye karsi olculecek");
        if (string.IsNullOrWhiteSpace(BuildProject)) problems.Add("buildProject bos");
        if (string.IsNullOrWhiteSpace(TestProject)) problems.Add("testProject bos");
        if (string.IsNullOrWhiteSpace(AcceptanceStageDir)) problems.Add("acceptanceStageDir bos");
        if (string.IsNullOrWhiteSpace(ScenarioDir)) problems.Add("scenarioDir bos");
        // Zero fails along with negative spans, so TimeSpan.Zero is reported.
        if (LayerTimeout <= TimeSpan.Zero) problems.Add("layerTimeout pozitif olmali");
        // The interop test runs only for a non-blank path, so an empty path produces just one
        // message.
        if (string.IsNullOrWhiteSpace(DotnetPath))
        {
            problems.Add("dotnetPath bos -- SDK yolu acikca verilmeli; PATH'e dusmek olculmus bir sessiz degradasyon yoludur (T#886 F2)");
        }
        else if (DotnetPath.Replace('\\', '/').StartsWith(InteropPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // Backslashes become slashes and case is ignored before the prefix test, so both
            // "\MNT\C\sdk" and "/mnt/c/sdk" land here.
            problems.Add(
                $"dotnetPath '{DotnetPath}' WSL interop yolunda ({InteropPrefix}) -- " +
                "olculdu: ayni is ~15 sn yerine 10 dk+ suruyor ve kosum enstruman engeline duser");
        }
        return problems;
    }
}
