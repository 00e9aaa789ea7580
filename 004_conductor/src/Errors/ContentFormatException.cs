namespace PriroTec.Conductor.Errors;

/// <summary>
/// İçerik geçerli biçimde olmadığında fırlatılır.
/// </summary>
public sealed class ContentFormatException(string message, System.Exception? inner = null) : System.InvalidOperationException(message, inner);
