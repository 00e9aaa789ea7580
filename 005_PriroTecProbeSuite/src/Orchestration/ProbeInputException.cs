namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>
/// Geçersiz girdi kontratı; usage çıkışı bununla.
/// </summary>
public sealed class ProbeInputException : InvalidOperationException
{
    public ProbeInputException(string message, Exception? inner = null) : base(message, inner) { }
}
