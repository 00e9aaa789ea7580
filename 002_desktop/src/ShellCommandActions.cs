namespace PriroTec.Conductor.Desktop;

// The actions behind the shell commands, dispatched by ShellActionRunner.
internal sealed record ShellCommandActions(
    Action Open,
    Action OpenInBrowser,
    Action OpenLogs,
    Func<Task> Restart,
    Func<Task> Stop,
    Func<Task> Update,
    Func<Task> Exit);
