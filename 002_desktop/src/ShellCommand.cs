namespace PriroTec.Conductor.Desktop;

// Kabuk eylemleri; ilki (Open) duz acilisin varsayilanidir.
internal enum ShellCommand
{
    Open,
    OpenInBrowser,
    Restart,
    Stop,
    OpenLogs,
    Update,
    Exit,
}
