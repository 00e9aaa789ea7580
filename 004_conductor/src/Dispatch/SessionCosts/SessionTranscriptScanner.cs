using System.IO;
using System.Linq;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch.SessionCosts;

/// <summary>
/// Oturum transcript'lerinin artımlı taranması. Her dosya için saklı imza (uzunluk + son değişim
/// zamanı) denetlenir; değişmeyen dosya atlanır, değişen dosya saklı durum önyüklenerek kaldığı
/// yerden okunur. Saklı durum dosyayla uyuşmazsa dosya sıfırdan okunur.
/// </summary>
public sealed class SessionTranscriptScanner
{
    private readonly ISessionCostStore store;
    private readonly ITurnSessionDriver driver;
    private readonly ILogger<SessionTranscriptScanner> logger;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly TimeProvider clock;
    private readonly IReadOnlyList<ISessionTranscriptSource> sourceList;

    /// <summary>Sonuncu taramanın kaynak başına durumu. Yazma yalnız gate altında olur; okuma kilitsizdir.</summary>
    private IReadOnlyList<SessionTranscriptSourceScan>? lastSources;

    /// <summary>Taranan kaynaklar. Henüz taranmamışsa tümü <c>pending</c>.</summary>
    public IReadOnlyList<SessionTranscriptSourceScan> Sources =>
        System.Threading.Volatile.Read(ref lastSources)
        ?? sourceList.Select(s => new SessionTranscriptSourceScan(s.Name, "pending", 0, 0, null, null)).ToList();

    public SessionTranscriptScanner(
        IEnumerable<ISessionTranscriptSource> sources,
        ISessionCostStore store,
        ITurnSessionDriver driver,
        ILogger<SessionTranscriptScanner> logger,
        TimeProvider? timeProvider = null)
    {
        this.store = store;
        this.driver = driver;
        this.logger = logger;
        this.clock = timeProvider ?? TimeProvider.System;
        sourceList = sources.ToList();
    }

    /// <summary>Bir geçiş: her kaynaktan transcript listesi, değişmeyenleri atla, gerisini saklı durumdan sonra oku.</summary>
    public async Task<SessionTranscriptScanReport> ScanAsync(CancellationToken ct = default)
    {
        // Dizin gezme + dosya okuma + saklı yazma tek geçiş boyunca sürer; paralel geçiş aynı dosyayı iki kez işlerdi.
        await gate.WaitAsync(ct);
        try
        {
            var known = store.ListTranscripts();
            var scans = new List<SessionTranscriptSourceScan>(sourceList.Count);
            int total = 0, parsed = 0, unchanged = 0, failed = 0, enqueued = 0, lines = 0;
            foreach (var source in sourceList)
            {
                var listing = await ListAsync(source, ct);
                var sourceFailed = 0;
                string? lastError = null;
                foreach (var file in listing.Files)
                {
                    ct.ThrowIfCancellationRequested();
                    known.TryGetValue(file.Path, out var prior);
                    if (prior is not null
                        && prior.Length == file.Length && prior.ModifiedAt == file.ModifiedAt
                        && prior.SessionId == file.SessionId && prior.Kind == file.Kind)
                    { unchanged++; continue; }
                    try
                    {
                        var (state, changed, parsedLines) = await ReadAsync(source, file, prior, ct);
                        store.SaveTranscript(state, changed, clock.GetUtcNow());
                        parsed++; lines += parsedLines;
                        if (changed) enqueued++;
                    }
                    // dosya listelemeden sonra silinmiş/gitmiş olabilir; diğerleri yine de taranır
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        sourceFailed++;
                        lastError = ex.Message;
                        logger.LogWarning("Oturum transcript'i okunamadi ({Source}, {Path}): {Error}", source.Name, file.Path, ex.Message);
                    }
                }
                // açıklama önce kaynağın kendi raporundan, yoksa son okuma hatasından gelir
                total += listing.Files.Count; failed += sourceFailed;
                scans.Add(new SessionTranscriptSourceScan(source.Name, listing.Status, listing.Files.Count,
                    sourceFailed, listing.Reason ?? lastError, clock.GetUtcNow()));
            }
            System.Threading.Volatile.Write(ref lastSources, scans);
            return new SessionTranscriptScanReport(total, parsed, unchanged, failed, enqueued, lines){Sources = scans};
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Bir kaynağın transcript listesi. Kaynağın kendi değerlendirmesi olduğu gibi geçer; listelemenin
    /// başarısız olması ise fırlatmayla değil, ayırdedilir bir <c>unmeasured</c> sonucuyla bildirilir.
    /// İptal durdurma anlamına gelir ve yutulmaz.
    /// </summary>
    private async Task<SessionTranscriptListing> ListAsync(ISessionTranscriptSource source, CancellationToken ct)
    {
        try { return await source.ListAsync(ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning("Oturum transcript kaynagi listelenemedi ({Source}): {Error}", source.Name, ex.Message);
            return SessionTranscriptListing.Unmeasured(ex.GetType().Name + ": " + ex.Message);
        }
    }

    private async Task<(SessionTranscriptState State, bool Changed, int ParsedLines)> ReadAsync(
        ISessionTranscriptSource source, SessionTranscriptFile file, SessionTranscriptState? prior, CancellationToken ct)
    {
        var digest = new TurnTranscriptDigest(() => driver.SessionUsageRecords(file.SessionId));
        if (prior is not null && prior.SessionId == file.SessionId && prior.Kind == file.Kind)
        {
            var records = driver.SessionUsageRecords(file.SessionId);
            records.Restore(prior.Usage, prior.Undated, prior.RecentIds, prior.Cwd,
                prior.FirstActivityAt, prior.LastActivityAt);
            digest.Restore(prior.Position, records);
        }
        using var stream = await source.OpenAsync(file.Path, ct);
        if (!digest.Matches(stream.Length,
            (at, count) => ReadAt(stream, at, count)))
            digest.Reset();
        stream.Seek(digest.Offset, SeekOrigin.Begin);
        digest.Consume(stream);
        var usageRecords = (ITurnSessionUsageRecords)digest.Records;
        var state = new SessionTranscriptState(file.Path, file.SessionId, file.Kind, stream.Length, file.ModifiedAt,
            digest.Position, usageRecords.Usage, usageRecords.RecentIds, usageRecords.Cwd,
            usageRecords.FirstActivityAt, usageRecords.LastActivityAt){Undated = usageRecords.Undated};
        return (state, prior is null || !SameMeasure(prior, state), digest.ParsedLines);
    }

    /// <summary>Günlüğün ölçtükleri saklı durumuyla aynı mı. Dosyanın uzunluğu ve değişim anı listeden gelir, bu yüzden karşılaştırılmaz.</summary>
    private static bool SameMeasure(SessionTranscriptState a, SessionTranscriptState b) =>
        a.SessionId == b.SessionId && a.Kind == b.Kind && a.Cwd == b.Cwd
        && a.FirstActivityAt == b.FirstActivityAt && a.LastActivityAt == b.LastActivityAt
        && a.Usage.SequenceEqual(b.Usage);

    private static byte[] ReadAt(Stream stream, long at, int count)
    {
        var buffer = new byte[count];
        stream.Seek(at, SeekOrigin.Begin);
        stream.ReadExactly(buffer);
        return buffer;
    }
}
