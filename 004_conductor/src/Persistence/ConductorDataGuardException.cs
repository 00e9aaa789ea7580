namespace PriroTec.Conductor.Persistence;

/// <summary>Veri dizinini korumak icin acilisi durduran kodlu hata (ornek: sema bu surumden yeni).</summary>
public sealed class ConductorDataGuardException(string code, string message, Exception? inner)
    : Exception(message, inner)
{
    public string Code { get; } = code;
}
