using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Installation;
using Microsoft.AspNetCore.Builder;
using Velopack;
using WinForms = System.Windows.Forms;

namespace PriroTec.Conductor.Desktop;

// A normal tray application with its own window. A second activation while
// one is already running forwards its command to the running instance and
// exits — no second copy is ever started.
static class Program
{
    const string Title = "Conductor";

    [STAThread]
    static int Main(string[] args)
    {
        // Velopack install hooks run here and exit inside Run().
        VelopackApp.Build().Run();
        ApplicationConfiguration.Initialize();
        ShellArgs shell;
        ConductorHost host;
        try
        {
            shell = ShellArgs.Parse(args);
            host = ConductorHost.Prepare(shell.HostArgs, AppContext.BaseDirectory);
        }
        catch (Exception ex)
        {
            return Fatal("Conductor hazirlanamadi.", ex);
        }
        // One instance, decided before any servicing.
        using var single = SingleInstance.TryAcquire(host.DataRoot);
        if (single == null)
        {
            // Any invocation while another instance runs forwards its
            // command (a plain launch forwards the default command).
            return Forward(host.DataRoot, shell.Command.GetValueOrDefault());
        }
        // A command other than Open needs a running instance to act on.
        if (shell.Command is not (null or ShellCommand.Open))
            return 3;

        WebApplication app;
        try
        {
            app = host.Build();
        }
        catch (Exception ex)
        {
            host.RecordStartFailure(ex);
            return StartFailed(host.DataRoot, ex);
        }
        try
        {
            app.StartAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            host.AbandonStartAsync(app, ex).GetAwaiter().GetResult();
            return StartFailed(host.DataRoot, ex);
        }
        using var desktopShell = new DesktopShell(app, host.DataRoot,
            host.Installation, host.EnvFile, host.FileLog, single, shell);
        WinForms.Application.Run(desktopShell);
        return 0;
    }

    // A winning forward/acquire race can close between two polls; bounded.
    static int Forward(string dataRoot, ShellCommand command)
    {
        for (var attempt = 0; attempt < 20; attempt++)
        {
            if (SingleInstance.Send(dataRoot, command))
                return 0;
            if (!SingleInstance.IsHeld(dataRoot))
                return 3; // a racing instance exited before it listened
            Thread.Sleep(100);
        }
        return 3;
    }

    static int StartFailed(string dataRoot, Exception ex)
    {
        var answer = WinForms.MessageBox.Show(
            StartupFailureNotice.Compose(ex, dataRoot), Title,
            WinForms.MessageBoxButtons.YesNo,
            WinForms.MessageBoxIcon.Error,
            WinForms.MessageBoxDefaultButton.Button1);
        if (answer == WinForms.DialogResult.Yes)
        {
            try { ShellFolder.Open(dataRoot); }
            catch (Exception openEx)
            {
                // Never let a failed best-effort open mask the exit below.
                WinForms.MessageBox.Show(
                    "Veri dizini acilamadi: " + dataRoot + "\n\n" + openEx.Message,
                    Title, WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Warning);
            }
        }
        return 1;
    }

    static int Fatal(string what, Exception ex)
    {
        WinForms.MessageBox.Show(
            what + "\n\n" + ex.Message,
            Title, WinForms.MessageBoxButtons.OK,
            WinForms.MessageBoxIcon.Error);
        return 1;
    }
}
