using PriroTec.Conductor.Errors;
using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Diagnostics;

/// <summary>
/// One append-only log file per day; the oldest past <see cref="RetainedFiles"/> are deleted when
/// the provider is built.
/// </summary>
/// <remarks>
/// Files are written as UTF-8 without a BOM, and every entry runs through SecretRedaction first.
/// </remarks>
[ProviderAlias("File")]
public sealed class ConductorFileLog : ILoggerProvider
{
    /// <summary>The log directory's name.</summary>
    public const string DirectoryName = "logs";
    /// <summary>Files kept, counting the one being written today.</summary>
    public const int RetainedFiles = 14;
    private const string FilePrefix = "conductor-";
    private const string FileExtension = ".log";

    private readonly Lock gate = new();
    private readonly string directory;
    private readonly Func<DateTimeOffset> clock;
    private StreamWriter writer;
    private string openPath;
    private bool disposed;

    /// <summary>Creates the directory and prunes.</summary>
    internal ConductorFileLog(string directory, Func<DateTimeOffset> clock = null)
    {
        this.directory = directory;
        this.clock = clock ?? (() => DateTimeOffset.Now);
        Directory.CreateDirectory(directory);
        Prune(directory, RetainedFiles);
    }

    /// <summary>Name of the file an entry at this instant lands in; the day sorts as text.</summary>
    public static string PathFor(string directory, DateTimeOffset at) =>
        Path.Combine(directory, $"{FilePrefix}{at:yyyy-MM-dd}{FileExtension}");

    /// <inheritdoc />
    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    /// <summary>Flushes and closes; later writes vanish.</summary>
    public void Dispose()
    {
        using (gate.EnterScope()) {
            disposed = true;
            writer?.Dispose();
            writer = null;
        }
    }

    /// <summary>Deletes every log file past the newest <paramref name="keep"/>; a file that cannot be
    /// deleted is left in place.</summary>
    internal static void Prune(string directory, int keep)
    {
        var doomed = Directory.GetFiles(directory, $"{FilePrefix}*{FileExtension}")
            .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
            .Skip(keep);
        foreach (var path in doomed)
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void Write(string category, LogLevel level, string message, Exception exception)
    {
        var now = clock();
        var indented = new System.Text.StringBuilder()
            .Append(now.ToString("O", System.Globalization.CultureInfo.InvariantCulture))
            .Append('\t').Append(level).Append('\t').Append(category).Append('\t').Append(message);
        if (exception != null)
            indented.AppendLine().Append(exception);
        using (gate.EnterScope()) {
            if (disposed)
                return;
            try {
                var path = PathFor(directory, now);
                if (path != openPath) {
                    writer?.Dispose();
                    // shared read, write and delete, and AutoFlush so every line reaches the disk at once
                    writer = new StreamWriter(
                        new FileStream(path, FileMode.Append, FileAccess.Write,
                            FileShare.ReadWrite | FileShare.Delete),
                        new System.Text.UTF8Encoding(false))
                    { AutoFlush = true };
                    openPath = path;
                }
                writer.WriteLine(SecretRedaction.Apply(indented.ToString()));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                // the entry is dropped; the next one reopens the file
                writer?.Dispose();
                writer = null;
                openPath = null;
            }
        }
    }

    private sealed class FileLogger(ConductorFileLog owner, string category) : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;
            owner.Write(category, logLevel, formatter(state, exception), exception);
        }
    }
}
