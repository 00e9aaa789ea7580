/*
 * Holds a daily quiet window that may wrap past midnight, with parsing and formatting for the
 * stored "H:mm-H:mm" text.
 */
namespace PriroTec.Conductor.Pending;

/// <summary>Sessiz saatler: makine ayarinda "pending.notify.quiet" anahtariyla "H:mm-H:mm" biciminde tutulur; aralik gece yarisini asabilir.</summary>
public readonly record struct QuietHours(TimeOnly Start, TimeOnly End)
{
    /// <summary>
    /// For 22:00-07:00, 23:30 and 06:59 are inside and 07:00 is not; the end is always exclusive.
    /// </summary>
    public bool Contains(TimeOnly at) => Start < End ? at >= Start && at < End : at >= Start || at < End;

    /// <summary>
    /// Writes hours with two digits, such as "07:00", which TryParse still accepts.
    /// </summary>
    public override string ToString() => Start.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "-" + End.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>"H:mm-H:mm" metnini okur; baslangic ile bitis ayni ise gecersiz sayilir.</summary>
    public static bool TryParse(string? value, out QuietHours quiet)
    {
        quiet = default;
        // Text with extra dashes or no dash gives a part count other than two and is rejected.
        var parts = (value ?? string.Empty).Split('-', System.StringSplitOptions.TrimEntries);
        if (parts.Length != 2
            || !TimeOnly.TryParseExact(parts[0], "H:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var start)
            || !TimeOnly.TryParseExact(parts[1], "H:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var end)
            || start == end)
            return false;
        quiet = new QuietHours(start, end);
        return true;
    }
}
