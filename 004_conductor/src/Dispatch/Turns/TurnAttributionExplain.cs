/*
 * Passes the original text through TurnPromptEscaping.Escape. When
 * TurnLaneAttribution.WriterHeader gives a non-empty header for the attribution, that header and a
 * newline go in front; otherwise only the escaped text is returned.
 */
using System.Security.Cryptography;
using Ledger.Cli.Services;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnLaneAttributionExplain
{
    public static string Compose(string original, string? attribution)
    {
        var header = TurnLaneAttribution.WriterHeader(attribution);
        var escaped = TurnPromptEscaping.Escape(original);
        return string.IsNullOrEmpty(header) ? escaped : header + "\n" + escaped;
    }
}
