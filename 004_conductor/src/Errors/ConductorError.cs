/*
 * An error value made of a code, a kind and a message, with optional extension data.
 */
namespace PriroTec.Conductor.Errors;

/// <summary>
/// Conductor hata sözleşmesinin değer karşılığı; <see cref="ToException"/> ile
/// <see cref="ConductorException"/>'a çevrilir.
/// </summary>
public sealed record ConductorError(string Code, ConductorErrorKind Kind, string Message)
{
    /// <summary>
    /// Extensions is init-only and stays null unless it is set; none of the factories below set it.
    /// </summary>
    public IReadOnlyDictionary<string, object?>? Extensions { get; init; }

    public ConductorException ToException() => new(this, null);

    /// <summary>
    /// Renders as the code, a colon and the message; for example, Rejected("a.b", "bad") prints
    /// "a.b: bad".
    /// </summary>
    public override string ToString() => Code + ": " + Message;

    /// <summary>
    /// Each factory fixes the kind and takes only a code and a message.
    /// </summary>
    public static ConductorError Rejected(string code, string message)
        => new(code, ConductorErrorKind.Rejected, message);

    public static ConductorError NotFound(string code, string message)
        => new(code, ConductorErrorKind.NotFound, message);

    public static ConductorError Conflict(string code, string message)
        => new(code, ConductorErrorKind.Conflict, message);

    public static ConductorError Instrument(string code, string message)
        => new(code, ConductorErrorKind.Instrument, message);
}
