/*
 * Splits the process arguments into shell options and pass-through host arguments, maps action
 * names to ShellCommand values and back, and builds the argument list for a relaunch. Parse and
 * the error text both go through Name, so each command's spelling lives in one switch.
 */
namespace PriroTec.Conductor.Desktop;

using PriroTec.Conductor.Hosting;

// Komut satiri dili: kabuk bayraklari (--tray, --shell <eylem>) ayiklanir,
// kalan argumanlar oldugu gibi host'a iletilir.
internal sealed record ShellArgs(ShellCommand? Command, bool StartInTray, string[] HostArgs)
{
    public const string TrayFlag = "--tray";
    public const string CommandFlag = "--shell";

    /// <summary>
    /// Flags match case-insensitively and all other arguments keep their order in HostArgs.
    /// Example: [--tray, --SHELL, Stop, --port, 5] gives Command Stop, StartInTray true and
    /// HostArgs [--port, 5]. A repeated --shell keeps the last action.
    /// </summary>
    public static ShellArgs Parse(string[] args)
    {
        ShellCommand? command = null;
        var inTray = false;
        var host = new System.Collections.Generic.List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            if (string.Equals(args[i], TrayFlag, StringComparison.OrdinalIgnoreCase))
                inTray = true;
            else if (string.Equals(args[i], CommandFlag, StringComparison.OrdinalIgnoreCase))
            {
                // A trailing --shell with no value is an error rather than a silently ignored
                // flag.
                if (i + 1 >= args.Length)
                    throw Unknown("(bos)");
                // The pre-increment consumes the action value, so it is not also copied into
                // HostArgs.
                command = ParseCommand(args[++i]);
            }
            else
                host.Add(args[i]);
        }

        return new ShellArgs(command, inTray, host.ToArray());
    }

    // Veri dizini tek argumanla (`--data-root=<yol>`) eklenir; istenirse tepsi bayragi sona eklenir.
    public IReadOnlyList<string> RelaunchArguments(string dataRoot, bool startInTray)
    {
        var back = ConductorHost.WithDataRootArgument(HostArgs, dataRoot);
        return startInTray ? [.. back, TrayFlag] : back;
    }

    public static string Name(ShellCommand command) => command switch
    {
        ShellCommand.Open => "open",
        ShellCommand.OpenInBrowser => "browser",
        ShellCommand.Restart => "restart",
        ShellCommand.Stop => "stop",
        ShellCommand.OpenLogs => "logs",
        ShellCommand.Update => "update",
        ShellCommand.Exit => "exit",
        _ => throw new ArgumentOutOfRangeException(nameof(command), command, null),
    };

    private static ShellCommand ParseCommand(string value)
    {
        foreach (var candidate in Enum.GetValues<ShellCommand>())
            if (string.Equals(Name(candidate), value, StringComparison.OrdinalIgnoreCase))
                return candidate;

        throw Unknown(value);
    }

    private static ArgumentException Unknown(string value) => new(
        $"Bilinmeyen kabuk eylemi '{value}'. Gecerli: {string.Join(" | ", Enum.GetValues<ShellCommand>().Select(Name))}.");
}
