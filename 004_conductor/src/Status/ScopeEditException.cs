/*
 * Carries a scope-edit failure as a machine-readable code and named parameters alongside the human
 * message.
 */
namespace PriroTec.Conductor.Status;

public sealed class ScopeEditException : InvalidOperationException
{
    public string Code { get; }
    public IReadOnlyDictionary<string, object?> Params { get; }
    public ScopeEditException(string code, string message, params (string Name, object? Value)[] parameters) : base(message)
    {
        Code = code;
        // Names compare ordinally, and a repeated name makes ToDictionary throw.
        Params = parameters.ToDictionary(p => p.Name, p => p.Value, StringComparer.Ordinal);
    }
}
