using PriroTec.LmStudio;

namespace PriroTec.Conductor.Configuration;

/// <summary>Yerel dispatch (AIT-911): LM Studio cagrisi icin baglanti ayarlari.</summary>
public sealed class LocalDispatchOptions
{
	/// <summary>AIT-1887: tek kaynak PriroTec.LmStudio.LmStudioOptions.</summary>
	public PriroTec.LmStudio.LmStudioOptions LmStudio { get; set; } = new();
}
