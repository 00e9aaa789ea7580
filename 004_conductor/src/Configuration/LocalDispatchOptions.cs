using PriroTec.LmStudio;

namespace PriroTec.Conductor.Configuration;

/// <summary>Yerel dispatch: LM Studio cagrisi icin baglanti ayarlari.</summary>
public sealed class LocalDispatchOptions
{
	/// <summary>Tek kaynak PriroTec.LmStudio.LmStudioOptions.</summary>
	public PriroTec.LmStudio.LmStudioOptions LmStudio { get; set; } = new();
}
