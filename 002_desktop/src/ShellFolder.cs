namespace PriroTec.Conductor.Desktop;

using System.Diagnostics;

// Klasoru Windows kabugu ile acar.
internal static class ShellFolder
{
    public static void Open(string path)
    {
        // Ilk tepsi baslatmasi log klasorunden once calisabilir (host yine de kurulur).
        Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
    }
}
