/*
 * Holds the fixed menu texts and turns the shell's runtime state (host running, update in
 * progress, offered version, dashboard address) into labels, enabled flags and tray text, plus the
 * messages for blocked and failed actions. Label reads the state-dependent texts from the record,
 * so those texts change only through a new state built by From.
 */
namespace PriroTec.Conductor.Desktop;

// Menu etiketleri.
internal static class ShellLabels
{
    public const string Open = "Aç";
    public const string OpenInBrowser = "Tarayıcıda aç";
    public const string Restart = "Yeniden başlat";
    public const string Start = "Başlat";
    public const string Stop = "Durdur";
    public const string OpenLogs = "Log klasörünü aç";
    public const string Exit = "Çıkış";
    public const string CheckUpdate = "Güncellemeleri denetle";

    // Bulunan surum etikette gosterilir.
    public static string ApplyUpdate(string version) => "Güncelle ve yeniden başlat (" + version + ")";
}

// Menunun durumu veri olarak: hangi baslat etiketi gorunur, hangi ogeler etkin, tepsi metni ne.
internal sealed record ShellMenuState(string StartText, bool StopEnabled, string UpdateText, bool UpdateEnabled, string TrayText)
{
    private const string Title = "Conductor";

    /// <summary>
    /// Example: host stopped, no offer, not updating gives StartText Başlat, Stop disabled, the
    /// check-for-updates text enabled and a tray text ending in durduruldu. A running host with a
    /// null address still gets a tray text, with adres yok in place of the URI.
    /// </summary>
    public static ShellMenuState From(
        bool hostRunning,
        bool updating,
        string? offerVersion,
        Uri? dashboardUri) => new(
        StartText: hostRunning ? ShellLabels.Restart : ShellLabels.Start,
        StopEnabled: hostRunning,
        UpdateText: offerVersion is null ? ShellLabels.CheckUpdate : ShellLabels.ApplyUpdate(offerVersion),
        UpdateEnabled: !updating,
        TrayText: hostRunning
            ? $"{Title} - {dashboardUri?.ToString() ?? "adres yok"}"
            : $"{Title} - durduruldu");

    /// <summary>
    /// Restart has no fixed label. It shows Start or Restart from StartText, depending on whether
    /// the host was running when the state was built.
    /// </summary>
    public string Label(ShellCommand command) => command switch
    {
        ShellCommand.Open => ShellLabels.Open,
        ShellCommand.OpenInBrowser => ShellLabels.OpenInBrowser,
        ShellCommand.Restart => StartText,
        ShellCommand.Stop => ShellLabels.Stop,
        ShellCommand.OpenLogs => ShellLabels.OpenLogs,
        ShellCommand.Update => UpdateText,
        ShellCommand.Exit => ShellLabels.Exit,
        _ => throw new ArgumentOutOfRangeException(nameof(command), command, null),
    };

    // Guncelleme suruyorken eylemin neden beklemede oldugu.
    public string UpdatingNotice(ShellCommand command) =>
        "Guncelleme suruyor; '" + Label(command) + "' eylemi guncelleme bitince tekrar deneyin.";

    // Basarisiz eylem sessiz yutulmaz.
    public static string FailureNotice(string label, Exception failure, string logDirectory) =>
        $"'{label}' eylemi basarisiz oldu.\n\n{failure.Message}\n\nAyrinti log klasorunde ({logDirectory}).";
}
