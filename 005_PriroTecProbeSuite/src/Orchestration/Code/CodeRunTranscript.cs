/*
 * Parses a run's NDJSON stdout into the tool calls made and the assistant's visible text. Each
 * line is trimmed. Lines that do not start with '{' or that fail to parse are skipped. A top-level
 * string result and message.content are appended to the text, whether that content is a plain
 * string or text blocks. tool_use blocks become CodeToolCall entries in stdout order.
 */
using System.Text;
using System.Text.Json;

namespace PriroTec.ProbeSuite.Orchestration.Code;

/// <summary>Ham arac cagrisi: <c>tool_use</c> blogundaki ad + ham giris (JSON metni).</summary>
internal sealed record CodeToolCall(string Name, string Input);

/// <summary>
///     Kosumun NDJSON stdout'undan okunan transcript: arac cagrilari ve asistanin gorunur metni
///     (<c>result</c> zarfi + <c>message.content</c> metin bloklari).
/// </summary>
internal sealed record CodeRunTranscript(IReadOnlyList<CodeToolCall> ToolCalls, string Text)
{
    public static CodeRunTranscript Parse(string stdout)
    {
        var calls = new List<CodeToolCall>();
        var text = new StringBuilder();
        // CRLF is first normalised to LF so that splitting on '\n' handles both line endings.
        foreach (var raw in stdout.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            // Blank lines and non-object lines such as plain log output are dropped before
            // parsing.
            if (line.Length == 0 || line[0] != '{') continue;
            JsonElement obj;
            try
            {
                obj = JsonDocument.Parse(line).RootElement;
            }
            catch (JsonException)
            {
                continue; // gecersiz JSON satiri atlanir
            }

            if (obj.ValueKind != JsonValueKind.Object) continue;
            // One line can contribute both a result string and message content, and each goes on
            // its own line of text.
            if (obj.TryGetProperty("result", out var resultEl) && resultEl.ValueKind == JsonValueKind.String)
                text.AppendLine(resultEl.GetString());
            if (obj.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.Object
                                                           && msg.TryGetProperty("content", out var content))
            {
                if (content.ValueKind == JsonValueKind.String) text.AppendLine(content.GetString());
                else if (content.ValueKind == JsonValueKind.Array)
                {
                    foreach (var block in content.EnumerateArray())
                    {
                        if (block.ValueKind != JsonValueKind.Object) continue;
                        var type = block.TryGetProperty("type", out var t) ? t.GetString() : null;
                        if (type == "text" && block.TryGetProperty("text", out var bt))
                            text.AppendLine(bt.GetString());
                        // A missing name becomes "". The input is kept as raw JSON text, so
                        // {"path":"a.cs"} is stored verbatim and not parsed.
                        if (type == "tool_use")
                            calls.Add(new CodeToolCall(
                                block.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                                block.TryGetProperty("input", out var i) ? i.GetRawText() : ""));
                    }
                }
            }
        }

        // Every appended piece ends with a newline, and tool calls keep the order they appeared in
        // stdout.
        return new CodeRunTranscript(calls, text.ToString());
    }
}
