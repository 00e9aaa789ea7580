using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Status;

/// <summary>
/// Durum tetikleyicisi: etkin mi, nedeni ve varsa kodlu hata.
/// </summary>
public sealed record StatusTrigger(bool Active, string Reason)
{
	public CodedError? Coded { get; init; }
}
