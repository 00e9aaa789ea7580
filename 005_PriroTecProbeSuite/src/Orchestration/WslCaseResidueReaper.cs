using PriroTec.AgentCli;
using PriroTec.ProbeSuite.Process;

namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>
/// Hucre sonunda KOSUM-SONRASI-ARTIGI temizler: argv'inda kosumun kendi hucre klasorunu
/// tasiyan ve hala yasayan surecler once TERM, gerekirse KILL ile sonlandirilir.
/// Yalniz WSL koprusuyle calisan kosumlarda yapilir.
/// </summary>
public static class WslCaseResidueReaper
{
  /// <summary>Kisa olsun diye: runner bu kanali parse eder, beklenmeyen satiri atlar.</summary>
  public const string ReportPrefix = "REAP";

  /// <summary>TERM->KILL arasi en fazla bekleme (sn).</summary>
  public const int GraceSeconds = 5;

  /// <summary>
  /// Hucre klasorunu (base64 ile tasinan WSL yolu) argv'inda tasiyan surecleri bulur;
  /// betigin kendisi ve ebeveyni haric tutulur. Bulunanlara TERM, bekleme penceresinden
  /// sonra kalanlara KILL gonderilir; her adim <see cref="ReportPrefix"/> satiriyla raporlanir.
  /// </summary>
  public static string BuildScript(string caseDir)
  {
    var b64 = WslBridge.ToBase64(WslBridge.ToWslPath(caseDir));
    return $$"""
      set -u
      t="$(echo {{b64}} | base64 -d)"
      mine="$$|$PPID"
      list() { pgrep -f -- "$t" 2>/dev/null | grep -vwE "$mine" || true; }
      p="$(list)"
      if [ -z "$p" ]; then echo "{{ReportPrefix}} none"; exit 0; fi
      echo "{{ReportPrefix}} term $(echo $p | tr '\n' ' ')"
      echo "$p" | xargs -r kill -TERM 2>/dev/null || true
      n=0
      while [ "$n" -lt {{GraceSeconds}} ] && [ -n "$(list)" ]; do sleep 1; n=$((n+1)); done
      p="$(list)"
      if [ -n "$p" ]; then
      echo "{{ReportPrefix}} kill $(echo $p | tr '\n' ' ')"
      echo "$p" | xargs -r kill -KILL 2>/dev/null || true
      sleep 1
      fi
      echo "{{ReportPrefix}} left $(list | tr '\n' ' ')"
      """;
  }

  /// <summary>Hata/zaman asimi sessiz yutulur: temizlik kosumun sonucunu DEGISTIRMEZ.</summary>
  public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

  public static async Task<IReadOnlyList<string>> ReapAsync(
    IProcessRunner runner,
    ClaudeCliLauncher launcher,
    string caseDir,
    CancellationToken ct = default,
    TimeSpan? timeout = null)
  {
    if (launcher.Target != LaunchTarget.Wsl || string.IsNullOrWhiteSpace(caseDir))
    {
      return [];
    }

    var committedBridge = launcher.BridgeCommand;
    using var bound = CancellationTokenSource.CreateLinkedTokenSource(ct);
    bound.CancelAfter(timeout ?? DefaultTimeout);
    try
    {
      var args = WslBridge.BashLc(BuildScript(caseDir));
      var result = await runner
        .RunAsync(committedBridge, args, cancellationToken: bound.Token)
        .WaitAsync(bound.Token);
      return result.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Where(line => line.StartsWith(ReportPrefix, StringComparison.Ordinal))
        .ToList();
    }
    catch (Exception)
    {
      return [];
    }
  }
}
