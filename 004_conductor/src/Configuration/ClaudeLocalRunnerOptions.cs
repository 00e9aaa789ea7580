namespace PriroTec.Conductor.Configuration;

/// <summary>Yerel (lokal LLM) dagitim icin yönlendirme ayarlari; Conductor:ClaudeLocal appsettings bolumunden okunur.</summary>
public sealed class ClaudeLocalRunnerOptions
{
	/// <summary>LM Studio'nun Anthropic-uyumlu uc noktasi.</summary>
	public string BaseUrl { get; set; } = "";

	/// <summary>Yerel turun arkasindan gittigi normalizer uc noktasi; bos = kullanilmaz.</summary>
	public string NormalizerBaseUrl { get; set; } = "";

	/// <summary>Normalizer debug dumplarinin yazilacagi dizin; bos = dump yok.</summary>
	public string NormalizerDumpDir { get; set; } = "";

	/// <summary>Yuklu model penceresi icin alt sinir (token).</summary>
	public long LoadedWindowGuardTokens { get; set; } = 9536;

	public string AuthToken { get; set; } = "lmstudio";

	public long MaxOutputTokens { get; set; }
}
