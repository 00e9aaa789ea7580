namespace PriroTec.LmStudio;

/// <summary>LM Studio sunucusunun adresi ve HTTP zaman siniri (dakika; 0 = HttpClient varsayilani).</summary>
public sealed class LmStudioOptions
{
    public string? BaseUrl { get; set; }

    public int TimeoutMinutes { get; set; } = 30;
}
