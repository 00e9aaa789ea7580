using System.Drawing.Drawing2D;

namespace PriroTec.Conductor.Desktop;

// Uygulama simgesi. Gercek cizim yok: kodla cizilen duz bir yer tutucu.
internal static class AppIcon
{
    static Icon? icon;

    public static Icon Load()
    {
        if (icon != null)
            return icon;
        using var bitmap = new Bitmap(32, 32);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.FillEllipse(Brushes.SteelBlue, 2, 2, 28, 28);
        }
        return icon = Icon.FromHandle(bitmap.GetHicon());
    }
}
