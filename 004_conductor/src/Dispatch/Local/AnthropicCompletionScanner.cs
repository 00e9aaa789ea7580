using System.Text;

namespace PriroTec.Conductor.Dispatch.Local;

/// <summary>Anthropic/LM Studio SSE akisinda message_stop terminal event'ini chunk sinirlarina dayanikli sekilde izler.
/// Akis degistirilmez; yalniz terminal olayin goruldugu isaretlenir.</summary>
public sealed class AnthropicStreamCompletionScanner
{
    private const string TerminalMarker = @"""type"":""message_stop""";   // Anthropic Messages API SSE payload anahtari

    private string tail = string.Empty;

    public bool SawTerminalEvent { get; private set; }

    /// <summary>Gelen ham baytlari (UTF-8) tarar; chunk sinirinda bolunen isaret icin son (isaret uzunlugu - 1) karakter
    /// saklanir. Isaret bulununca <see cref="SawTerminalEvent"/> kalici olarak true olur.</summary>
    public void Append(ReadOnlySpan<byte> chunk)
    {
        if (SawTerminalEvent || chunk.IsEmpty)
        {
            return;
        }
        var text = tail + Encoding.UTF8.GetString(chunk);
        if (text.Contains(TerminalMarker, StringComparison.Ordinal))
        {
            SawTerminalEvent = true;
            tail = string.Empty;
            return;
        }
        var keep = Math.Min(text.Length, TerminalMarker.Length - 1);
        tail = keep > 0 ? text[^keep..] : string.Empty;   // Yalniz isaret uzunlugu - 1 karakter tutulur.
    }
}
