using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace PriroTec.Conductor.Desktop;

// Dashboard'un web mesajiyla bildirdigi tema ({"caption":"#rrggbb"}):
// pencere basliginin rengi.
internal sealed record ThemeChrome(Color Caption)
{
    const int UseImmersiveDarkMode = 20;
    const int CaptionColor = 35;

    // Taninmayan mesajda null.
    public static ThemeChrome? Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("caption", out var caption)
                && caption.ValueKind == JsonValueKind.String
                && caption.GetString() is ['#', .. var hex] && hex.Length == 6
                && int.TryParse(hex, NumberStyles.HexNumber, null, out var rgb)
                ? new ThemeChrome(Color.FromArgb(unchecked((int)0xff000000) | rgb))
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // Koyu baslikta yazi acik olsun diye karanlik kip de acilir; eski
    // Windows'ta oznitelik desteklenmez ve baslik oldugu gibi kalir.
    public void ApplyTo(IntPtr window)
    {
        var dark = Caption.GetBrightness() < 0.5f ? 1 : 0;
        DwmSetWindowAttribute(window, UseImmersiveDarkMode, ref dark, sizeof(int));
        var colorRef = Caption.R | Caption.G << 8 | Caption.B << 16;
        DwmSetWindowAttribute(window, CaptionColor, ref colorRef, sizeof(int));
    }

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
}
