/*
 * Lets one process per data directory act as the owner. A named mutex decides ownership, and one
 * named auto-reset event per ShellCommand forms a channel that later processes signal through
 * Send. The owner calls Listen to react to signals and Dispose to unregister, close the events and
 * release the mutex. Names come from a hash of the normalized data path, so different directories
 * run independently.
 */
namespace PriroTec.Conductor.Desktop;

using System.Security.Cryptography;
using System.Text;

// Ayni veri dizini icin tek ornek; sonraki acilislar komutlarini ilk ornege iletir.
internal sealed class SingleInstance : IDisposable
{
    private readonly Mutex mutex;
    private readonly Dictionary<ShellCommand, EventWaitHandle> channels;
    private readonly List<RegisteredWaitHandle> registrations = [];
    private bool disposed;

    private SingleInstance(Mutex mutex, Dictionary<ShellCommand, EventWaitHandle> channels)
    {
        this.mutex = mutex;
        this.channels = channels;
    }

    // Ilk ornek degilse null doner.
    public static SingleInstance? TryAcquire(string dataRoot)
    {
        // The mutex is created already owned. isFirst is false when another process created it
        // first, and then only the local handle is closed.
        var mutex = new Mutex(initiallyOwned: true, MutexName(dataRoot), out var isFirst);
        if (!isFirst)
        {
            mutex.Dispose();

            return null;
        }

        var channels = Enum.GetValues<ShellCommand>()
            .ToDictionary(c => c, c => new EventWaitHandle(false, EventResetMode.AutoReset, ChannelName(dataRoot, c)));
        return new SingleInstance(mutex, channels);
    }

    public static bool IsHeld(string dataRoot)
    {
        if (!Mutex.TryOpenExisting(MutexName(dataRoot), out var mutex))

            return false;
        mutex.Dispose();
        return true;
    }

    public static bool Send(string dataRoot, ShellCommand command)
    {
        // Send returns false when no owner has created the channel. An auto-reset event wakes one
        // waiting registration per Set.
        if (!EventWaitHandle.TryOpenExisting(ChannelName(dataRoot, command), out var channel))

            return false;
        using (channel)
            channel.Set();
        return true;
    }

    // Her komut kanali ThreadPool uzerinden dinlenir; geri cagri thread havuzunda calisir.
    public void Listen(Action<ShellCommand> onCommand)
    {
        // executeOnlyOnce false re-arms each wait after every signal. onCommand runs on a pool
        // thread, so it has to handle its own thread switching.
        foreach (var (command, channel) in channels)
            registrations.Add(ThreadPool.RegisterWaitForSingleObject(
                channel,
                (_, _) => onCommand(command),
                state: null,
                millisecondsTimeOutInterval: Timeout.Infinite,
                executeOnlyOnce: false));
    }

    public void Dispose()
    {
        if (disposed)

            return;
        disposed = true;
        foreach (var registration in registrations)

            registration.Unregister(null);
        foreach (var channel in channels.Values)

            channel.Dispose();
        mutex.ReleaseMutex();
        mutex.Dispose();
    }

    /// <summary>
    /// Local\ places the names in the current session's namespace.
    /// </summary>
    private static string MutexName(string dataRoot) => @"Local\PriroTec.Conductor.Desktop." + Key(dataRoot);

    private static string ChannelName(string dataRoot, ShellCommand command) => MutexName(dataRoot) + "." + ShellArgs.Name(command);

    // Tam yol, sondaki ayirici atilip buyuk harfe cevrilerek ozetlenir: ayni dizin ayni anahtari verir.
    private static string Key(string dataRoot)
    {
        // Example: C:\Data\ and c:\data both normalize to C:\DATA. The key is the first 16 hex
        // characters of that string's SHA-256 hash.
        var normalized = Path.GetFullPath(dataRoot).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).Substring(0, 16);
    }
}
