using PriroTec.ProbeSuite.Orchestration.Cli;

namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>
/// Kosumun kendi olcumlerini gecersiz kilan nedeni TEK yerden belirler: once setup-cokusu,
/// sonra zaman asimi, surec-drain, protokol kirigi, kacak dongu, akis hatasi ve en son
/// temiz kapanisin kanitlanip kanitlanamadigi.
/// </summary>
public static class RunInstrumentBlock
{
  /// <param name="setupBlock">Kosumun kendi setup-cokusu nedeni — varsa her olcumden onde gelir.</param>
  /// <param name="timedOut">Sure asimi kendi blogu.</param>
  /// <param name="malformed">Protokol-kirigi bloga baglanir.</param>
  /// <param name="loopCut">Kacak-dongu kesimi bloga baglanir.</param>
  /// <param name="terminalError">Akisin kendi raporladigi kapanis hatasi.</param>
  /// <param name="cleanExit">Kapanis olayi goruldu mu; gorulmediyse temiz kapanis kanitlanamaz.</param>
  public static string? Resolve(
    string? setupBlock, bool timedOut, TimeSpan duration, bool malformed, bool loopCut,
    int loopRepeatCount, string? loopTool, string? terminalError, CliApiRetrySummary? apiRetries, bool cleanExit,
    CliProcessDrain? drain)
  {
    if (setupBlock is not null) { return setupBlock; }

    if (timedOut) { return $"kosum {duration.TotalSeconds:0} sn'de zaman asimina dustu"; }

    if (CliProcessDrain.BlockReason(drain) is { } poisoned) { return poisoned; }

    if (malformed) { return "tool protokolu bozuldu (malformed)"; }

    if (loopCut) { return $"kacak dongu kesildi ({loopRepeatCount}x {loopTool})"; }

    if (terminalError is not null)
    {
      var retry = apiRetries is { Count: > 0 } r ? $" -- {r.Count} retry, {r.TotalDelayMs / 1000} sn backoff" : "";
      return $"kosum akisi hatayla kapandi ({terminalError}){retry}";
    }

    return cleanExit ? null : "kosumun temiz kapandigi KANITLANAMADI (kapanis olayi gorulmedi)";
  }
}
