using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Desktop;

// Runs shell commands: a failure is logged by command name and reported
// to the user with the command's label.
internal sealed class ShellActionRunner
{
    readonly ILogger log;
    readonly Action<string, Exception> reportToUser;

    public const string UpdateCheckName = "update-check";

    public ShellActionRunner(ILogger log,
        Action<string, Exception> reportToUser)
    {
        this.log = log;
        this.reportToUser = reportToUser;
    }

    // A failure is handled here and reported to the user; nothing is
    // rethrown.
    public void Run(string name, string label, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Fail(name, label, ex);
        }
    }

    public async Task RunAsync(string name, string label,
        Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Fail(name, label, ex);
        }
    }

    // Routes a command to its action.
    public Task Dispatch(ShellCommand command, ShellMenuState state,
        ShellCommandActions actions)
    {
        var name = ShellArgs.Name(command);
        var label = state.Label(command);
        switch (command)
        {
            case ShellCommand.Open:
                Run(name, label, actions.Open);
                return Task.CompletedTask;
            case ShellCommand.OpenInBrowser:
                Run(name, label, actions.OpenInBrowser);
                return Task.CompletedTask;
            case ShellCommand.OpenLogs:
                Run(name, label, actions.OpenLogs);
                return Task.CompletedTask;
            case ShellCommand.Restart:
                return RunAsync(name, label, actions.Restart);
            case ShellCommand.Stop:
                return RunAsync(name, label, actions.Stop);
            case ShellCommand.Update:
                return RunAsync(name, label, actions.Update);
            case ShellCommand.Exit:
                return RunAsync(name, label, actions.Exit);
            default:
                throw new ArgumentOutOfRangeException(nameof(command), command,
                    null);
        }
    }

    // The window's system close runs an exit action under the Exit
    // command's name and label.
    public Task RunSystemClose(ShellMenuState state, Func<Task> exit)
        => RunAsync(ShellArgs.Name(ShellCommand.Exit),
            state.Label(ShellCommand.Exit), exit);

    // Update check, reported under the Update command's label.
    public Task RunUpdateCheck(ShellMenuState state, Func<Task> check)
        => RunAsync(UpdateCheckName, state.Label(ShellCommand.Update), check);

    void Fail(string name, string label, Exception ex)
    {
        log.LogError(ex, "Kabuk eylemi {Command} basarisiz", name);
        try
        {
            reportToUser(label, ex);
        }
        catch (Exception noticeEx)
        {
            // A second failure while reporting (disposed form, no handle)
            // must never escalate to a process crash.
            log.LogError(noticeEx,
                "Kabuk eylemi {Command} hatasi kullaniciya gosterilemedi", name);
        }
    }
}
