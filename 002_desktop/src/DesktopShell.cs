/*
 * Runs the tray side of one hosted web service. It builds a tray menu with one item per
 * ShellCommand value and sends menu clicks, tray double-clicks and commands forwarded from a
 * second launch through one admission gate to the start, stop, open, update and exit actions. The
 * running WebApplication is held in app. Attach wires in its listening address, its pending-notice
 * subscription and the window, and StopHost clears all of these before it stops the host. The
 * shell logger looks up logFile on every call, so after a restart it writes to the new host's file
 * log.
 */
using System.Diagnostics;
using PriroTec.Conductor.Auth;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Pending;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Desktop;

// Tepsi kabugu: simge ve menu, dashboard penceresi, barindirilan servisin
// baslatilip durdurulmasi, ikinci acilistan gelen komutlar, bekleyen
// bildirimleri ve guncelleme.
internal sealed class DesktopShell : ApplicationContext
{
    const string Title = "Conductor";

    readonly string dataRoot;
    readonly SingleInstance single;
    readonly ShellArgs args;
    readonly ILogger log;
    /// <summary>
    /// Shared by admission, the busy scope in RunAsync, Update and CheckUpdate, so one gate decides
    /// whether a command runs, is dropped as Busy, or is refused as Updating.
    /// </summary>
    readonly ShellActionGate gate = new();
    readonly ShellActionAdmission admission;
    readonly ShellActionRunner runner;
    readonly ShellCommandActions actions;
    readonly ShellUpdater updater;
    readonly MainWindow window;
    readonly NotifyIcon tray;
    /// <summary>
    /// Refresh rewrites every item's label from this map and sets the Enabled flag of the Stop and
    /// Update items only.
    /// </summary>
    readonly Dictionary<ShellCommand, ToolStripMenuItem> items = [];
    /// <summary>
    /// Assigned in the constructor once the controls exist. Callbacks from the instance listener,
    /// the notice hub, window close and update progress are posted through it to reach the UI
    /// thread.
    /// </summary>
    readonly SynchronizationContext ui;
    /// <summary>
    /// Null means the service is stopped. State() and Admit both read app != null.
    /// </summary>
    WebApplication? app;
    WebApplication? linked; // pencerenin oturum linkini aldigi servis
    /// <summary>
    /// Null while the service is stopped, or when the server exposes no address feature. ShowHost
    /// then shows a notice instead of the dashboard.
    /// </summary>
    Uri? dashboard;
    EnvFileResult? envFile;
    ConductorFileLog? logFile; // tek yazici: en son baslatilan servisin logu
    IDisposable? notices;
    UpdateOffer? offer;
    /// <summary>
    /// Target path of the last pending notice. Balloon() clears it, so clicking a plain status
    /// balloon does nothing.
    /// </summary>
    string? noticeTarget;

    public DesktopShell(WebApplication app, string dataRoot,
        ConductorInstallLayout installation, EnvFileResult? envFile,
        ConductorFileLog? fileLog, SingleInstance single, ShellArgs args)
    {
        this.dataRoot = dataRoot;
        this.envFile = envFile;
        logFile = fileLog;
        this.single = single;
        this.args = args;
        // The lambda is evaluated on each log call, so the same logger follows logFile after
        // StartHost replaces it.
        log = new ShellLog(() => logFile);
        admission = new ShellActionAdmission(gate, log);
        runner = new ShellActionRunner(log, ReportFailure);
        actions = new ShellCommandActions(Open, OpenInBrowser, OpenLogs,
            Restart, StopHost, Update, Exit);
        updater = ShellUpdater.Create(installation,
            app.Configuration[ShellUpdater.FeedUrlKey]);
        // Sistem kapatmasi form kapandiktan sonra islenir.
        window = new MainWindow(Path.Combine(dataRoot, "webview2"),
            () => ui.Post(_ => _ = runner.RunSystemClose(State(), Exit), null),
            reason => log.LogWarning("Dashboard penceresi: {Reason}", reason));
        var menu = new ContextMenuStrip();
        // Labels are left empty here and filled in by Refresh, which Attach calls at the end of
        // the constructor.
        foreach (var command in Enum.GetValues<ShellCommand>())
        {
            var item = new ToolStripMenuItem();
            item.Click += (_, _) => OnCommand(command);
            items[command] = item;
            menu.Items.Add(item);
        }
        tray = new NotifyIcon
        {
            Icon = AppIcon.Load(), ContextMenuStrip = menu, Visible = true
        };
        tray.DoubleClick += (_, _) => OnCommand(ShellCommand.Open);
        tray.BalloonTipClicked += (_, _) => OpenPending();
        // Kontroller kuruldu: WinForms senkron baglami bu thread'de.
        ui = SynchronizationContext.Current!;
        // Forwarded commands arrive on the listener's thread and are posted to the UI thread
        // before OnCommand runs.
        single.Listen(command => ui.Post(_ => OnCommand(command), null));
        // Attach must come after ui is set, because it subscribes to notices through ui.Post and
        // calls Refresh.
        Attach(app);
        // Example: starting in the tray with no command keeps the window hidden; starting in the
        // tray with Open shows it.
        if (!args.StartInTray || args.Command == ShellCommand.Open)
            OnCommand(ShellCommand.Open);
        // The startup check runs with report false, so a balloon appears only when an update is
        // available.
        if (updater.Enabled)
            _ = runner.RunUpdateCheck(State(), () => CheckUpdate(false));
    }

    ShellMenuState State() => ShellMenuState.From(app != null,
        gate.Updating, offer?.Version, dashboard);

    void Refresh()
    {
        var state = State();
        foreach (var (command, item) in items)
            item.Text = state.Label(command);
        items[ShellCommand.Stop].Enabled = state.StopEnabled;
        items[ShellCommand.Update].Enabled = state.UpdateEnabled;
        tray.Text = state.TrayText;
    }

    // Menu, cift tik ve ikinci acilis buradan gecer (UI thread'inde).
    void OnCommand(ShellCommand command)
    {
        var state = State();
        // A Busy verdict drops the command silently, Updating shows a balloon, and Allowed falls
        // through to run.
        switch (admission.Admit(command, app != null))
        {
            case GateVerdict.Busy:
                return;
            case GateVerdict.Updating:
                Balloon(state.UpdatingNotice(command));
                return;
        }
        // The state is captured at click time, and the action is started without awaiting it.
        _ = RunAsync(command, state);
    }

    async Task RunAsync(ShellCommand command, ShellMenuState state)
    {
        // Guncelleme kendi kapisini tutar; digerleri bitene dek mesguldur.
        using (command == ShellCommand.Update ? null : gate.BeginBusy())
            await runner.Dispatch(command, state, actions);
        // Runs after the busy scope is released, so the menu shows the state after the action.
        Refresh();
    }

    /// <summary>
    /// linked records which host the window last loaded. Showing the window again for the same host
    /// only brings it forward and keeps the existing session cookie.
    /// </summary>
    void Open()
    {
        // Her servis icin oturum linki bir kez acilir; cerez sonra gecerli.
        if (app != linked)
            ShowHost(null);
        window.Show();
        if (window.WindowState == FormWindowState.Minimized)
            window.WindowState = FormWindowState.Normal;
        window.Activate();
    }

    void ShowHost(string? target)
    {
        // Set even when app is null, so a later Open does not repeat the stopped notice until a
        // new host is attached.
        linked = app;
        if (app == null)
            window.ShowNotice(Title, "Servis durduruldu. Tepsi menusunden '"
                + ShellLabels.Start + "' ile baslatin.");
        else if (dashboard == null)
            window.ShowNotice(Title, "Servisin dinledigi adres okunamadi; "
                + "servisi yeniden baslatin.");
        else
            window.ShowDashboard(SessionLink(target));
    }

    /// <summary>
    /// Issues a fresh session link on each call. Every caller checks first that app and dashboard
    /// are not null.
    /// </summary>
    Uri SessionLink(string? target) => app!.Services
        .GetRequiredService<DashboardSessions>().IssueLinkUri(dashboard!, target);

    void OpenInBrowser()
    {
        var link = app == null || dashboard == null
            ? throw new InvalidOperationException("Servis calismiyor ya da adresi okunamadi.")
            : SessionLink(null);
        // Only the returned process handle is released; the browser keeps running.
        Process.Start(new ProcessStartInfo(link.ToString()) { UseShellExecute = true })?.Dispose();
    }

    void OpenLogs() => ShellFolder.Open(Path.Combine(dataRoot, ConductorFileLog.DirectoryName));

    void OpenPending()
    {
        if (noticeTarget == null)
            return;
        // Runs under Open's name and label, so a failure here is reported the same way as a menu
        // Open.
        runner.Run(ShellArgs.Name(ShellCommand.Open), ShellLabels.Open, () =>
        {
            // Calling this before Open makes linked equal app, so Open does not replace the target
            // link with a plain one.
            ShowHost(noticeTarget);
            Open();
        });
    }

    async Task Restart()
    {
        // If StartHost throws, app stays null from StopHost and the exception propagates.
        await StopHost();
        await StartHost();
    }

    async Task StartHost()
    {
        // Yeni servis ayni gunluk dosyasina yazacak: eski log once kapanir.
        logFile?.Dispose();
        // The old file log was disposed just above, because the new host writes to the same daily
        // file.
        var host = ConductorHost.Prepare(
            ConductorHost.WithDataRootArgument(args.HostArgs, dataRoot),
            AppContext.BaseDirectory);
        // next stays null if Build throws, which selects RecordStartFailure over AbandonStartAsync
        // below.
        WebApplication? next = null;
        try
        {
            next = host.Build();
            await next.StartAsync();
        }
        catch (Exception ex)
        {
            if (next == null)
                host.RecordStartFailure(ex);
            else
                await host.AbandonStartAsync(next, ex);
            // Even after a failure, the shell logs to the file log of the failed host.
            logFile = host.FileLog;
            // Withdraws the .env values that the failed host loaded into the process.
            host.EnvFile?.WithdrawFromProcess();
            window.ShowNotice("Conductor baslatilamadi", ex.Message);
            throw;
        }
        // The env file and file log are replaced only after StartAsync succeeds.
        envFile = host.EnvFile;
        logFile = host.FileLog;
        Attach(next);
    }

    void Attach(WebApplication next)
    {
        app = next;
        var addresses = next.Services.GetRequiredService<IServer>()
            .Features.Get<IServerAddressesFeature>()?.Addresses;
        // Example: with no address feature, addresses is null and dashboard becomes null.
        dashboard = addresses == null ? null : ConductorDashboard.LocalBrowseUri(addresses);
        notices = next.Services.GetRequiredService<PendingNoticeHub>()
            .Listen(notice => ui.Post(_ => ShowPending(notice), null));
        // A hidden window is loaded later by Open, because linked no longer equals app.
        if (window.Visible)
            ShowHost(null);
        Refresh();
    }

    async Task StopHost()
    {
        if (app == null)
            return;
        // app and dashboard are cleared before StopAsync is awaited, so the menu, admission and
        // window already show the stopped state during shutdown.
        var running = app;
        app = null;
        dashboard = null;
        notices?.Dispose();
        notices = null;
        ShowHost(null);
        Refresh();
        try
        {
            await running.StopAsync();
        }
        finally
        {
            // Runs in finally, so a failing StopAsync still disposes the host and withdraws its
            // env values.
            await running.DisposeAsync();
            // .env degerleri geri alinir; sonraki baslatma dosyayi yeniden okur.
            envFile?.WithdrawFromProcess();
            envFile = null;
        }
    }

    void ShowPending(PendingNotice notice)
    {
        noticeTarget = notice.TargetPath;
        // Pending notices stay up for 10 s; plain balloons stay up for 5 s.
        tray.ShowBalloonTip(10000, notice.Title, notice.Text, ToolTipIcon.Info);
    }

    void Balloon(string text)
    {
        noticeTarget = null;
        tray.ShowBalloonTip(5000, Title, text, ToolTipIcon.Info);
    }

    // Teklif yoksa denetler; varsa indirir, servisi durdurur ve cikar:
    // kurulum ve yeniden acilis Update.exe'dedir.
    async Task Update()
    {
        // With no offer, a click only checks and reports the result. A later click, once an offer
        // exists, applies the update.
        if (offer == null)
        {
            await CheckUpdate(true);
            return;
        }
        // Null while another update or check holds the gate. The using statement accepts null.
        using var flow = gate.BeginUpdate();
        if (flow == null)
            return;
        Refresh();
        // The relaunch arguments record whether the window was hidden. Progress is posted to the
        // UI thread as tray text, e.g. 40 gives "Conductor - guncelleniyor %40".
        await updater.ApplyAsync(offer,
            [.. args.RelaunchArguments(dataRoot, !window.Visible)],
            StopHost, single.Dispose,
            percent => ui.Post(_ => tray.Text = Title + " - guncelleniyor %" + percent, null));
        Quit();
    }

    async Task CheckUpdate(bool report)
    {
        // Null when an update or check already holds the gate.
        using var check = gate.BeginUpdateCheck();
        if (check == null)
            return;
        var result = await updater.CheckAsync();
        // The offer is replaced by each result and may become null.
        offer = result.Offer;
        Refresh();
        log.LogInformation("Guncelleme denetimi: {Outcome} {Detail}",
            result.Outcome, result.Detail);
        // An unrequested check shows a balloon only for Available. A requested check shows a
        // balloon for every outcome.
        if (report || result.Outcome == UpdateOutcome.Available)
            Balloon(result.Outcome switch
            {
                UpdateOutcome.Available => "Yeni surum var: " + result.Detail,
                UpdateOutcome.UpToDate => "Conductor guncel.",
                UpdateOutcome.Failed => "Guncelleme denetimi basarisiz: " + result.Detail,
                _ => result.Detail ?? "",
            });
    }

    async Task Exit()
    {
        await StopHost();
        Quit();
    }

    void Quit()
    {
        // AllowClose is called before Close so that the Close that follows goes through.
        window.AllowClose();
        window.Close();
        tray.Visible = false;
        // Ends the message loop that Application.Run started for this context.
        ExitThread();
    }

    /// <summary>
    /// The message box names the log directory under dataRoot.
    /// </summary>
    void ReportFailure(string label, Exception failure) => MessageBox.Show(
        ShellMenuState.FailureNotice(label, failure,
            Path.Combine(dataRoot, ConductorFileLog.DirectoryName)),
        Title, MessageBoxButtons.OK, MessageBoxIcon.Error);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            notices?.Dispose();
            tray.Dispose();
            window.Dispose();
            logFile?.Dispose();
        }
        base.Dispose(disposing);
    }
}
