using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;

using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Hosting;

/// <summary>
/// Acilista olusan hatalari kaydeder. Host log'u verilmemisse veri dizinindeki
/// logs klasorune kendi dosya log'unu acar; sebep ayrica surec omru kaydina
/// gizli degerleri ayiklanmis olarak yazilir.
/// </summary>
public static class ConductorStartupFailure
{
    public const string Category = "PriroTec.Conductor.Startup";

    /// <param name="hostLog">Host'un dosya log'u varsa kayit onunla yapilir; null ise ayri bir log acilir.</param>
    public static void Record(string dataRoot, Exception failure, ConductorFileLog? hostLog = null)
    {
        var reason = ConductorException.Describe(failure);
        try
        {
            using var own = hostLog is null ? new ConductorFileLog(Path.Combine(dataRoot, "logs")) : null;
            var logger = (hostLog ?? own)!.CreateLogger(Category);
            logger.LogCritical(failure, "Conductor servisi baslatilamadi: {Reason}", reason);
            ProcessLifetimeLog.RecordStartFailure(dataRoot, SecretRedaction.Apply(reason), logger);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Log yazilamadi; kayit atlanir.
        }
    }
}
