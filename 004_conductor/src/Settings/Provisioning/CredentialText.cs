using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Settings.Provisioning;

/// <summary>
/// The English render of a coded credential line. <see cref="Code"/> is a dotted namespace key
/// (<c>credential.*</c>, <c>workfolder.step.*</c>); <see cref="Params"/> are the {token} inputs. A multilingual consumer renders from those instead of <see cref="Text"/>; the CLI renders this one. Structured,
/// not a bare string. Pure data, no I/O.
/// </summary>
public sealed record CredentialText(
    string Code,
    IReadOnlyDictionary<string, object> Params,
    string Text)
{
    public static CredentialText Of(string code, string text, params (string Key, object Value)[] parameters) =>
        new(code, parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal), text);

    /// <summary>
    /// A refused request as one coded line: its own code plus every scalar-string or numeric
    /// extension it carries, so a consumer assembles the sentence from <c>Params</c> (no versus
    /// join, no prose parsing).
    /// </summary>
    public static CredentialText Exception(ConductorException ex)
    {
        var p = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["errorCode"] = ex.Code,
            ["message"] = ex.Message,
        };
        if (ex.Extensions is { } ext)
        {
            foreach (var (key, value) in ext)
            {
                if (ErrorParams.IsContractValue(value)) p.TryAdd(key, value);
            }
        }
        return new CredentialText("credential.exception", p, ex.Message);
    }

    public static string Join(IEnumerable<CredentialText> parts, string separator) =>
        string.Join(separator, parts.Select(p => p.Text));
}
