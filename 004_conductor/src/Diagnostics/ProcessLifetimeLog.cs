/*
 * Appends lifecycle records to a log file in the data directory, so each run leaves a trace of how
 * it started and ended. Attach writes a 'started' record at once, then hooks host stopping,
 * process exit and unhandled exceptions, and records only whichever of those fires first;
 * disposing the returned object removes the hooks. RecordStartFailure covers startup failures
 * where there is no host to attach to. Write failures from I/O or permissions are logged as
 * warnings instead of thrown.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Hosting;

namespace PriroTec.Conductor.Diagnostics;

/// <summary>Surec yasam dongusunun silinmez izi.</summary>
public static class ProcessLifetimeLog
{
    public const string FileName = "conductor-lifetime.log";

    /// <summary>
    /// Pairs the process id with its start time in UTC, so two runs that reuse the same pid still
    /// produce different identifiers.
    /// </summary>
    private static string InstanceId
    {
        get
        {
            using var process = Process.GetCurrentProcess();
            return $"{process.Id}@{process.StartTime.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}";
        }
    }

    /// <summary>Baslangici yazar; durdurma sinyali, surec cikisi ve islenmeyen
    /// istisnadan yalniz ilk gelen kaydedilir.</summary>
    public static IDisposable Attach(IHostApplicationLifetime lifetime, string dataDirectory, ILogger logger)
    {
        var path = Path.Combine(dataDirectory, FileName);
        var instance = InstanceId;
        var written = 0;

        void Log(string kind, string detail)
        {
            // The shared flag flips from 0 to 1 once; a stopping signal followed by process exit
            // therefore writes only the 'stopping' line.
            if (Interlocked.Exchange(ref written, 1) != 0) return;
            Write(path, instance, kind, detail, logger);
        }

        Write(path, instance, "started", $"pid={Environment.ProcessId}", logger);

        var stopping = lifetime.ApplicationStopping.Register(() => Log("stopping", "host durdurma sinyali"));
        EventHandler processExit = (_, _) => Log("process-exit", "surec cikisi");
        UnhandledExceptionEventHandler unhandled = (_, args) =>
            Log("unhandled", (args.ExceptionObject as Exception)?.Message ?? "bilinmeyen istisna");

        AppDomain.CurrentDomain.ProcessExit += processExit;
        AppDomain.CurrentDomain.UnhandledException += unhandled;

        return new Hooks(stopping, processExit, unhandled);
    }

    /// <summary>Host hic kurulamadiginda baslatma hatasini yazar.</summary>
    public static void RecordStartFailure(string dataDirectory, string detail, ILogger logger) =>
        Write(Path.Combine(dataDirectory, FileName), InstanceId, "start-failed", detail.ReplaceLineEndings(" "), logger);

    private static void Write(string path, string instance, string kind, string detail, ILogger logger)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Each record is one tab-separated line of UTC round-trip timestamp, instance id, kind
            // and detail, appended after earlier runs' records.
            var line = string.Join('\t',
                DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture), instance, kind, detail);
            File.AppendAllText(path, line + Environment.NewLine);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning("surec yasam-dongusu kaydi yazilamadi ({Kind}): {Message}", kind, exception.Message);
        }
    }

    private sealed class Hooks(
        CancellationTokenRegistration stopping,
        EventHandler onExit,
        UnhandledExceptionEventHandler onUnhandled) : IDisposable
    {
        private int disposed;

        public void Dispose()
        {
            // Repeated Dispose calls return early, so each hook is removed once.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            stopping.Dispose();
            AppDomain.CurrentDomain.ProcessExit -= onExit;
            AppDomain.CurrentDomain.UnhandledException -= onUnhandled;
        }
    }
}
