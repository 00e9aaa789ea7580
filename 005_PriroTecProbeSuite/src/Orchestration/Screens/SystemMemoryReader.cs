/*
 * Reads total and available system memory in MiB, from the Linux meminfo file when it exists and
 * otherwise total only from the GC's view of physical memory; every failure becomes a reading with
 * a block note instead of an exception.
 */
using System.Globalization;

namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// Sistem bellegi: <c>/proc/meminfo</c> (MemTotal, MemAvailable). Baska platformda toplam bellek
/// GC'nin gordugu fiziksel bellekten; bos bellek orada okunamaz.
/// </summary>
public static class SystemMemoryReader
{
    public const string MemInfo = "/proc/meminfo";

    /// <summary>Toplam fiziksel bellek.</summary>
    public static SystemMemoryReading Read() =>
        File.Exists(MemInfo) ? FromMemInfo("MemTotal") : Of(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);

    /// <summary>Kullanilabilir (bos) bellek; <see cref="SystemMemoryReading.TotalMib"/> bos MiB'yi tasir.</summary>
    public static SystemMemoryReading ReadFree() =>
        File.Exists(MemInfo) ? FromMemInfo("MemAvailable") : new(null, ProbeBlockNotes.MemoryUnread("bos-bellek"));

    private static SystemMemoryReading FromMemInfo(string field)
    {
        try
        {
            var line = File.ReadLines(MemInfo).FirstOrDefault(l => l.StartsWith(field + ":", StringComparison.Ordinal));
            var kb = line?.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1];
            // NumberStyles.None accepts digits only; the kB value is scaled to bytes, so
            // "MemTotal: 16384256 kB" gives 16777478144 bytes and then 16000 MiB.
            return kb is not null && long.TryParse(kb, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
                ? Of(n * 1024)
                : new(null, ProbeBlockNotes.MemoryUnread(field));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only IO and access failures are caught, and the exception type name goes into the
            // note.
            return new(null, ProbeBlockNotes.MemoryUnread(e.GetType().Name));
        }
    }

    /// <summary>
    /// Integer division truncates to whole MiB; zero or negative byte counts become an
    /// invalid-memory note.
    /// </summary>
    private static SystemMemoryReading Of(long bytes) =>
        bytes > 0 ? new(bytes / (1024 * 1024), null) : new(null, ProbeBlockNotes.MemoryInvalid(bytes));
}
