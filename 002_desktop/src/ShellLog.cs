using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace PriroTec.Conductor.Desktop;

// Kabugun logu o anki dosya loguna yazar: yeniden baslatmada dosya logu
// degisir (ayni gunluk dosyasina iki yazici yazmasin).
internal sealed class ShellLog(Func<ILoggerProvider?> current) : ILogger
{
    ILogger Target => current()?.CreateLogger("PriroTec.Conductor.Desktop")
        ?? NullLogger.Instance;

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        => Target.BeginScope(state);

    public bool IsEnabled(LogLevel logLevel) => Target.IsEnabled(logLevel);

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
        Exception? exception, Func<TState, Exception?, string> formatter)
        => Target.Log(logLevel, eventId, state, exception, formatter);
}
