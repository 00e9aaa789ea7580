/*
 * A rejection that carries a machine-readable code beside its message.
 */
namespace PriroTec.ProbeSuite.Suite;

/// <summary>Suite'in kodlu reddi.</summary>
public sealed class SuiteException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
