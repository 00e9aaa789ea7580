using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using PriroTec.Conductor.Settings;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Which Claude session called the conductor during the current request.
/// </summary>
/// <remarks>
/// Two reads only:
/// <list type="bullet">
///   <item>The <b>socket owner</b> — the process holding this request's TCP connection.</item>
///   <item>The <b>Claude session</b> — <c>sessions/&lt;pid&gt;.json</c> holds that pid and its session id.</item>
/// </list>
/// </remarks>
public interface ITurnCallerSessionProbe
{
    TurnCallerSession Measure();
}

/// <summary>
/// Measures against the current HTTP request's connection, so this must run while the request is in flight.
/// </summary>
public sealed class TurnCallerSessionProbe : ITurnCallerSessionProbe
{
    private readonly IHttpContextAccessor http;
    private readonly ITurnCallerSocketOwner sockets;
    private readonly TurnCallerSessionFiles files;

    public TurnCallerSessionProbe(IHttpContextAccessor http, ITurnCallerSocketOwner sockets,
        TurnCallerSessionFiles files)
    {
        this.http = http;
        this.sockets = sockets;
        this.files = files;
    }

    public TurnCallerSession Measure()
    {
        var connection = http.HttpContext?.Connection;
        if (connection?.RemoteIpAddress is not { } remote)
        {
            return TurnCallerSession.Unmeasured("context.absent");
        }

        return Resolve(new IPEndPoint(remote, connection.RemotePort), connection.LocalPort, sockets, files);
    }

    /// <summary>The read itself, free of the HTTP context.</summary>
    public static TurnCallerSession Resolve(IPEndPoint client, int serverPort, ITurnCallerSocketOwner sockets,
        TurnCallerSessionFiles files)
    {
        // The tables describe loop-back sockets, so any other client has no answer to be had.
        bool loopback = IPAddress.IsLoopback(client.Address.IsIPv4MappedToIPv6
            ? client.Address.MapToIPv4()
            : client.Address);
        if (!loopback)
        {
            return TurnCallerSession.Unmeasured("not.loopback");
        }

        if (!sockets.Supported)
        {
            return TurnCallerSession.Unmeasured("platform");
        }

        if (sockets.OwnerOf(client, serverPort) is not { } pid)
        {
            return TurnCallerSession.Unmeasured("socket.unresolved");
        }

        return files.Read(pid);
    }
}

/// <summary>
/// The <c>sessions/&lt;pid&gt;.json</c> files in Claude's config directory — one per running <c>claude</c>,
/// named after its pid. Read defensively as a file format, not a shared type.
/// </summary>
public sealed class TurnCallerSessionFiles
{
    public TurnCallerSessionFiles(string directory) => Directory = directory;

    public static TurnCallerSessionFiles ForCurrentUser() =>
        new(Path.Combine(ClaudeConfigDirectory.ForCurrentUser().Path, "sessions"));

    public string Directory { get; }

    public TurnCallerSession Read(int pid)
    {
        string path = Path.Combine(Directory, $"{pid}.json");
        if (!File.Exists(path))
        {
            return TurnCallerSession.Unmeasured("session.file.missing", pid);
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            int? written = root.TryGetProperty("pid", out var value) && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt32(out var n) ? n : null;
            string? sessionId = root.TryGetProperty("sessionId", out var id) && id.ValueKind == JsonValueKind.String
                ? id.GetString()
                : null;

            // A file whose contents do not name the pid it is filed under is stale or belongs to a recycled pid.
            return written == pid && !string.IsNullOrWhiteSpace(sessionId)
                ? TurnCallerSession.Measured(sessionId, pid)
                : TurnCallerSession.Unmeasured("session.file.unreadable", pid);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A file that is locked or still being written reads as unreadable rather than failing.
            return TurnCallerSession.Unmeasured("session.file.unreadable", pid);
        }
    }
}

/// <summary>
/// Which process owns this TCP connection, by local/remote endpoint.
/// </summary>
public interface ITurnCallerSocketOwner
{
    bool Supported { get; }

    int? OwnerOf(IPEndPoint client, int serverPort);
}

/// <summary>
/// IP Helper's owner-pid table (<c>iphlpapi.GetExtendedTcpTable</c> with class
/// <c>TCP_TABLE_OWNER_PID_CONNECTIONS</c>), searched for the client side of the connection.
/// </summary>
public sealed class WindowsTurnCallerSocketOwner : ITurnCallerSocketOwner
{
    private const int AfInet = 2;
    private const int AfInet6 = 23;
    private const int TcpTableOwnerPidConnections = 4;
    private const uint NoError = 0;
    private const uint InsufficientBuffer = 122;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, [MarshalAs(UnmanagedType.Bool)] bool order,
        int family, int tableClass, uint reserved);

    public bool Supported => OperatingSystem.IsWindows();

    public int? OwnerOf(IPEndPoint client, int serverPort)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // A dual-stack socket reports its loop-back peer as an IPv4-mapped-in-IPv6 address; the tables ask in
        // whichever family the socket is actually in.
        var address = client.Address.IsIPv4MappedToIPv6 ? client.Address.MapToIPv4() : client.Address;
        return address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
            ? Find(AfInet, 24, address, client.Port, serverPort, ReadV4)
            : Find(AfInet6, 56, address, client.Port, serverPort, ReadV6);
    }

    [SupportedOSPlatform("windows")]
    private static int? Find(int family, int rowSize, System.Net.IPAddress address, int clientPort, int serverPort,
        Func<IntPtr, Row> read)
    {
        // First call asks for the size; the table can grow between calls, so an InsufficientBuffer is retried
        // once with the new size.
        int size = 0;
        uint first = GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, TcpTableOwnerPidConnections, 0);
        if (first != InsufficientBuffer && first != NoError)
        {
            return null;
        }

        for (int attempt = 0; attempt < 2; attempt++)
        {
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                uint result = GetExtendedTcpTable(buffer, ref size, false, family, TcpTableOwnerPidConnections, 0);
                if (result == InsufficientBuffer)
                {
                    continue;
                }

                if (result != NoError)
                {
                    return null;
                }

                // Layout: dwNumEntries, then the rows directly after it.
                int count = Marshal.ReadInt32(buffer);
                for (int i = 0; i < count; i++)
                {
                    var row = read(IntPtr.Add(buffer, 4 + (i * rowSize)));
                    if (row.LocalPort == clientPort && row.RemotePort == serverPort && row.Local.Equals(address))
                    {
                        return row.Pid;
                    }
                }

                return null;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        return null;
    }

    // dwState(4) + dwLocalAddr(4) + dwLocalPort(4) + dwRemoteAddr(4) + dwRemotePort(4) + dwOwningPid(4).
    // Ports are stored network-order in the low 16 bits; addresses are the raw 4 bytes in network order.
    private static Row ReadV4(IntPtr row) =>
        new(new IPAddress((uint)Marshal.ReadInt32(row, 4)),
            Port(Marshal.ReadInt32(row, 8)),
            Port(Marshal.ReadInt32(row, 16)),
            Marshal.ReadInt32(row, 20));

    // ucLocalAddr(16) + dwLocalScopeId(4) + dwLocalPort(4) + ucRemoteAddr(16)
    // + dwRemoteScopeId(4) + dwRemotePort(4) + dwState(4) + dwOwningPid(4).
    private static Row ReadV6(IntPtr row)
    {
        var addr = new byte[16];
        Marshal.Copy(row, addr, 0, 16);
        return new Row(new IPAddress(addr),
            Port(Marshal.ReadInt32(row, 20)),
            Port(Marshal.ReadInt32(row, 44)),
            Marshal.ReadInt32(row, 52));
    }

    private static int Port(int raw) => ((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF);

    private readonly record struct Row(System.Net.IPAddress Local, int LocalPort, int RemotePort, int Pid);
}
