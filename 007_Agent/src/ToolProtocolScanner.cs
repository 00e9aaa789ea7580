using System.Linq;

namespace PriroTec.AgentCli;

/// <summary>
/// Scans a streamed model response for tool-call evidence: structured
/// <c>tool_use</c> events versus raw tool-call protocol text
/// (<c>&lt;function=...&gt;</c>, <c>&lt;tool_call&gt;</c>,
/// <c>&lt;/tool_call&gt;</c>) that a model emitted as plain output instead
/// of making a real tool call.
/// </summary>
public sealed class ToolProtocolScanner
{
    private const string ToolUseMarker = "\"type\":\"tool_use\"";

    private static readonly string[] RawCallMarkers =
    [
        "<function=",
        "</tool_call>",
        "<tool_call>",
    ];

    /// <summary>
    /// Longest marker length across <see cref="ToolUseMarker"/> and
    /// <see cref="RawCallMarkers"/> -- the trailing carry window's width.
    /// </summary>
    private static readonly int MaxMarkerLength = Math.Max(
        ToolUseMarker.Length,
        RawCallMarkers.Max(m => m.Length));

    /// <summary>
    /// Trailing characters of the previous chunk, carried so a marker straddling
    /// a chunk boundary (the common case: a small SSE read loop window) is
    /// caught once it completes, even if neither half alone matches any
    /// marker.
    /// </summary>
    private string _tail = string.Empty;

    /// <summary>
    /// <c>true</c> once <c>"type":"tool_use"</c> has been seen
    /// anywhere in the stream (wherever it appears -- an inline <c>data:</c>
    /// SSE payload or a standalone NDJSON line; the marker has no word
    /// boundaries, so a plain substring match covers both).
    /// </summary>
    public bool SawToolUse { get; private set; }

    /// <summary>
    /// <c>true</c> once a raw <c>&lt;function=...&gt;</c>/<c>&lt;/tool_call&gt;</c>/
    /// <c>&lt;tool_call&gt;</c> marker has been seen anywhere in
    /// the stream. The <c>&lt;function=</c> marker carries no assumption
    /// about the actual function name itself -- a model is free to name
    /// its own tools however it wants; any of these forms, with whatever
    /// function name follows, is the same raw tool-call-protocol failure.
    /// </summary>
    public bool SawRawToolCallText { get; private set; }

    /// <summary>
    /// <c>true</c> if raw tool-call text appeared but a real
    /// structured <c>tool_use</c> event never did. A degenerate
    /// mix of both (raw text AND a real <c>tool_use</c>) is not treated
    /// as malformed; the real tool call at least landed.
    /// </summary>
    public bool IsMalformed => SawRawToolCallText && !SawToolUse;

    /// <summary>
    /// Feed the next chunk of raw response bytes. Safe to call repeatedly
    /// across a streamed response's whole lifetime; flags are sticky.
    /// </summary>
    public void Append(ReadOnlySpan<byte> chunk)
    {
        if (chunk.IsEmpty)
        {
            return;
        }

        var window = _tail + System.Text.Encoding.UTF8.GetString(chunk);

        if (!SawToolUse && window.Contains(ToolUseMarker, StringComparison.Ordinal))
        {
            SawToolUse = true;
        }

        if (!SawRawToolCallText)
        {
            foreach (var marker in RawCallMarkers)
            {
                if (window.Contains(marker, StringComparison.Ordinal))
                {
                    SawRawToolCallText = true;
                    break;
                }
            }
        }

        // Cap the carried tail at (longest marker - 1): enough to catch any
        // marker straddling this boundary on the next Append, without
        // unbounded growth across a long stream.
        var keep = Math.Min(window.Length, MaxMarkerLength - 1);
        _tail = keep > 0 ? window[^keep..] : string.Empty;
    }
}
