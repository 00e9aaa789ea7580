/*
 * Builds the text shown when the service fails to start. Configuration failures list the settings
 * file and each problem's key and code, and any other failure shows its message. Every text ends
 * with the log folder path and the question of whether to open the data directory.
 */
namespace PriroTec.Conductor.Desktop;

using System.Linq;
using System.Text;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Hosting;

// Servis baslatilamadiginda kullaniciya gosterilen aciklama.
internal static class StartupFailureNotice
{
    public const string OpenDataQuestion = "Veri dizini acilsin mi?";

    // Ayar hatasinda ayar dosyasinin yolu ve eksik/gecersiz anahtarlar listelenir.
    public static string Compose(Exception failure, string dataRoot)
    {
        var builder = new StringBuilder("Conductor servisi baslatilamadi.\n\n");
        if (failure is ConductorConfigurationException configuration)
        {
            var path = ConductorEnvFile.PathIn(dataRoot);
            builder.Append("Zorunlu ayarlar eksik ya da gecersiz. Ayar dosyasi:\n  ")
                .Append(path)
                .Append(File.Exists(path) ? "" : "  (dosya yok)")
                .Append("\n\nDosyaya yazilacak anahtarlar (ANAHTAR=deger):\n");
            foreach (var problem in configuration.Problems)
                builder.Append("  ").Append(problem.EnvName).Append("  (").Append(problem.Code).Append(")\n");
            builder.Append("\nDosyayi duzenleyip Conductor'i yeniden acin.");
        }
        else
        {
            builder.Append(failure.Message);
        }

        // The log path shown is the logs folder under the data root.
        return builder.Append("\n\nAyrinti: ").Append(Path.Combine(dataRoot, "logs"))
            .Append("\n\n").Append(OpenDataQuestion)
            .ToString();
    }
}
