using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;

namespace PriroTec.Conductor.Hosting;

/// <summary>
/// Teşhis satırını kurar: hangi config dosyaları (yol + varlık bayrağı), hangi dağıtım
/// sınıfı (ve kararı veren kanıt), hangi <c>.env</c> yolu okundu ve <c>DataDir</c>
/// hangi kaynaktan geldi.
/// </summary>
public static class ConductorConfigSources
{
    /// <summary>
    /// <paramref name="configuration"/> kökündeki JsonConfigurationProvider'lar kayıt
    /// sırasıyla taranır.
    /// </summary>
    public static string Describe(
        IConfigurationRoot configuration,
        string environmentName,
        ConductorInstallLayout install,
        DataRootResolution dataRoot,
        EnvFileResult envFile)
    {
        IEnumerable<string> files = configuration.Providers
            .OfType<JsonConfigurationProvider>()
            .Select(p => p.Source.Path + " (" + (Exists(p) ? "okundu" : "yok") + ")");
        var installation = install.Root is not null
            ? $"{install.Evidence}, kok {install.Root}, Update.exe {(install.UpdaterPresent ? "var" : "yok")}"
            : install.Evidence;
        return $"Config kaynaklari: ortam={environmentName}; paketli={(install.Packaged ? "evet" : "hayir")} ({installation}); " +
               $"appsettings=[{string.Join(", ", files)}]; " +
               $".env={envFile.Path} ({(envFile.Loaded ? "okundu" : "yok")}); " +
               $"DataDir={dataRoot.Path} ({SourceLabel(dataRoot.Source)})";
    }

    private static bool Exists(JsonConfigurationProvider provider)
    {
        var dataFile = provider.Source.Path is { } path
            ? provider.Source.FileProvider?.GetFileInfo(path)
            : null;
        return dataFile?.Exists ?? false;
    }

    private static string SourceLabel(DataRootSource source) => source switch
    {
        DataRootSource.Configured => "config",
        _ => "varsayilan",
    };
}
