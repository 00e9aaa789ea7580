namespace PriroTec.Conductor.Tests;

// Depo koku: derleme klasorunden yukari, cozum dosyasinin durdugu klasor
internal static class TestRepo
{
    public static readonly string Root = Find(AppContext.BaseDirectory);

    private static string Find(string dir) => File.Exists(Path.Combine(dir, "PriroTec.Conductor.sln")) ? dir : Find(Path.GetDirectoryName(dir)!);
}
