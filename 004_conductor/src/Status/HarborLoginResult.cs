namespace PriroTec.Conductor.Status;

// Kabuk basina sonuc ve yeniden olculen Harbor durum kalemleri.
public sealed record HarborLoginResult(IReadOnlyList<HarborShellLogin> Shells, IReadOnlyList<StatusItem> Items);
