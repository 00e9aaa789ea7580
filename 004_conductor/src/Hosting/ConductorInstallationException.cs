namespace PriroTec.Conductor.Hosting;

/// <summary>Kurulum duzeni veri dizinine izin vermediginde acilisi durduran kodlu hata.</summary>
public sealed class ConductorInstallationException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
