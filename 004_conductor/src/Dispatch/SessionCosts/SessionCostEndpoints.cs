/*
 * Serves the session-cost outbox over HTTP. The read endpoint returns the sender's status with the
 * scanner's sources merged in. The sweep endpoint scans transcripts, then sweeps the outbox, and
 * returns both results with the refreshed status.
 */
using PriroTec.Conductor.Dispatch.Turns;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Dispatch.SessionCosts;

/// <summary>Oturum maliyeti gönderim kuyruğunun HTTP uçları.</summary>
public static class SessionCostEndpoints
{
    /// <summary>Salt okuma: kuyruk durumunu tarayıcının kaynaklarıyla birlikte döndürür.</summary>
    public static IResult GetOutbox(SessionCostSender sender, SessionTranscriptScanner scanner)
        => Results.Ok(Status(sender, scanner));

    public static async Task<IResult> PostSweep(SessionTranscriptScanner scanner, SessionCostSender sender,
        CancellationToken ct)
    {
        // The scan is awaited before the sweep starts, and the status is read only after both have
        // finished.
        var scan = await scanner.ScanAsync(ct);
        var sweep = await sender.SweepAsync(ct);
        return Results.Ok(new { scan, sweep, outbox = Status(sender, scanner) });
    }

    /// <summary>Gönderici durumuna <see cref="SessionTranscriptScanner.Sources"/> eklenir.</summary>
    private static SessionCostOutboxStatus Status(SessionCostSender sender, SessionTranscriptScanner scanner)
        => sender.Status() with {Sources = scanner.Sources};
}
