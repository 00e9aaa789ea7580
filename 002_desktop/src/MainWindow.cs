using System.Diagnostics;
using System.Net;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PriroTec.Conductor.Desktop;

// The dashboard's own window: an embedded Microsoft Edge WebView2 that
// shows the dashboard origin and opens external links in the default
// browser.
//
// WebView2 absence or init failure must not degrade the installed
// experience: the service keeps running, the window shows a
// runtime-missing page with a download link and a direct link to the
// dashboard in the fallback browser.
internal sealed class MainWindow : Form
{
    // WebView2 evergreen runtime bootstrapper download URL.
    public const string RuntimeDownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    readonly string userDataFolder;
    readonly Action onSystemClose;
    readonly Action<string> reportFailure;
    WebView2? webView;
    Task<string?>? initialization;
    Uri? pendingUri;
    string? pendingHtml;

    public MainWindow(string userDataFolder, Action onSystemClose,
        Action<string> reportFailure)
    {
        this.userDataFolder = userDataFolder;
        this.onSystemClose = onSystemClose;
        this.reportFailure = reportFailure;
        Text = "Conductor";
        Icon = AppIcon.Load();
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1400, 900);
        MinimumSize = new Size(800, 500);
    }

    // Non-null when WebView2 initialization failed; the window then shows
    // the runtime-missing page instead of the dashboard.
    public string? RuntimeFailure { get; private set; }

    // Lets the next close go through instead of hiding (OnFormClosing).
    public void AllowClose() => allowClose = true;
    bool allowClose;

    public void ShowDashboard(Uri uri)
    {
        pendingUri = uri;
        pendingHtml = null;
        Apply();
    }

    public void ShowNotice(string title, string body)
    {
        pendingHtml = NoticePage.Compose(title, body);
        Apply();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        initialization ??= InitializeAsync();
        _ = ApplyWhenReadyAsync();
    }

    async Task<string?> InitializeAsync()
    {
        // Probe first, synchronously: detect runtime absence up front.
        string? failure = ProbeRuntime();
        if (failure != null)
            return Fail(failure);

        try
        {
            var environment = await CoreWebView2Environment
                .CreateAsync(userDataFolder: userDataFolder);
            webView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(webView);
            await webView.EnsureCoreWebView2Async(environment);
            // New-window requests for http/https targets open in the system
            // browser; the webview does not gain windows of its own.
            webView.CoreWebView2.NewWindowRequested += (_, args) =>
            {
                args.Handled = true;
                if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var target)
                    && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
                    OpenExternal(args.Uri);
            };
            // Theme chrome messages are honored only from the dashboard's
            // own origin.
            webView.CoreWebView2.WebMessageReceived += (_, args) =>
            {
                if (!IsDashboardOrigin(args.Source, pendingUri))
                    return;
                var parsed = ThemeChrome.Parse(args.WebMessageAsJson);
                if (parsed != null)
                    ApplyChrome(parsed);
            };
            return null;
        }
        catch (Exception ex)
        {
            return Fail($"WebView2 baslatilamadi ({ex.GetType().Name}: {ex.Message})");
        }
    }

    void ApplyChrome(ThemeChrome chrome)
    {
        if (webView != null)
            webView.DefaultBackgroundColor = chrome.Caption;
        if (IsHandleCreated)
            chrome.ApplyTo(Handle);
    }

    // True when `source` (a message's origin string) matches the
    // dashboard's own scheme+host+port.
    internal static bool IsDashboardOrigin(string? source, Uri? dashboard)
        => dashboard is not null
            && Uri.TryCreate(source, UriKind.Absolute, out var origin)
            && Uri.Compare(origin, dashboard, UriComponents.SchemeAndServer,
                UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;

    // The environment probe, callable without any window.
    internal static string? ProbeRuntime(string? browserExecutableFolder = null)
    {
        try
        {
            var version = CoreWebView2Environment
                .GetAvailableBrowserVersionString(browserExecutableFolder);
            return string.IsNullOrEmpty(version)
                ? "WebView2 runtime bulunamadi (surum bilgisi bos)"
                : null;
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException
            or FileNotFoundException or DirectoryNotFoundException)
        {
            return $"WebView2 runtime bulunamadi ({ex.GetType().Name}: {ex.Message})";
        }
    }

    string Fail(string reason)
    {
        RuntimeFailure = reason;
        reportFailure(reason);
        ShowRuntimeMissing();
        return reason;
    }

    async Task ApplyWhenReadyAsync()
    {
        if (initialization == null)
            return;
        await initialization;
        Apply();
    }

    void Apply()
    {
        var core = webView?.CoreWebView2;
        if (core == null)
        {
            if (RuntimeFailure != null)
                ShowRuntimeMissing();
            return;
        }
        // A notice (state page / configuration error) wins over the
        // dashboard: a failed start must never show a stale or dead page.
        if (pendingHtml != null)
            core.NavigateToString(pendingHtml);
        else if (pendingUri != null)
            core.Navigate(pendingUri.ToString());
    }

    // The degraded window: the service keeps running regardless; say what
    // is wrong and give a way out (runtime install link, or the dashboard
    // in the fallback browser when the server is up).
    void ShowRuntimeMissing()
    {
        Controls.Clear();
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            Padding = new Padding(32),
            WrapContents = false
        };
        panel.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(900, 0),
            Font = new Font(Font.FontFamily, 11f),
            Text = "Dashboard penceresi icin Microsoft Edge WebView2 " +
                "Runtime gerekli ve kullanilamadi. Servis calismaya devam " +
                "ediyor; koordinator oturumlari /mcp'ye bagli kalir. Runtime'i " +
                "kurup Conductor'i tepsiden yeniden baslatin ya da dashboard'u " +
                "tarayicida acin."
        });
        panel.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(900, 0),
            Margin = new Padding(0, 12, 0, 0),
            ForeColor = SystemColors.GrayText,
            Text = RuntimeFailure
        });
        panel.Controls.Add(Link("WebView2 Runtime'i indir", RuntimeDownloadUrl));
        if (pendingUri != null && pendingHtml == null)
            panel.Controls.Add(Link($"Dashboard'u tarayicida ac ({pendingUri})",
                pendingUri.ToString()));
        Controls.Add(panel);
    }

    static LinkLabel Link(string text, string target)
    {
        var link = new LinkLabel
        {
            AutoSize = true,
            Text = text,
            Margin = new Padding(0, 16, 0, 0)
        };
        link.LinkClicked += (_, _) => OpenExternal(target);
        return link;
    }

    static void OpenExternal(string target)
        => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();

    // Close is not exit: a user close hides the window and the service
    // keeps running. Other close reasons (such as Windows shutdown or
    // logoff) exit the shell.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        switch (DecideClose(e.CloseReason, allowClose))
        {
            case CloseDecision.Hide:
                e.Cancel = true;
                Hide();
                return;
            case CloseDecision.ExitShell:
                onSystemClose();
                break;
        }
        base.OnFormClosing(e);
    }

    internal static CloseDecision DecideClose(CloseReason reason, bool allowClose)
    {
        if (allowClose)
            return CloseDecision.Close;
        return reason == CloseReason.UserClosing
            ? CloseDecision.Hide
            : CloseDecision.ExitShell;
    }
}

// Static notice page for states that have no dashboard URL to show: the
// start failed (configuration errors), or the service is not running yet.
internal static class NoticePage
{
    internal sealed record Palette(string Background, string Text);
    public static readonly Palette Light = new("#fafafa", "#18181b");
    public static readonly Palette Dark = new("#101012", "#f4f4f5");

    // Light palette by default; prefers-color-scheme switches to the dark
    // palette.
    public static string Compose(string title, string body)
        => "<!doctype html><meta charset=\"utf-8\">" +
           "<meta name=\"color-scheme\" content=\"light dark\">" +
           "<style>" +
            $"body{{font-family:Segoe UI,sans-serif;margin:3em;" +
            $"background:{Light.Background};color:{Light.Text}}}" +
            $"@media (prefers-color-scheme: dark){{body{{" +
            $"background:{Dark.Background};color:{Dark.Text}}}}}" +
           "</style>" +
           $"<body><h2>{WebUtility.HtmlEncode(title)}</h2>" +
           $"<p>{WebUtility.HtmlEncode(body)}</p></body>";
}
