namespace PriroTec.Conductor.Desktop;

// Pencere kapatilirken ne olacagi (MainWindow.DecideClose).
internal enum CloseDecision
{
    Hide,
    ExitShell,
    Close
}
