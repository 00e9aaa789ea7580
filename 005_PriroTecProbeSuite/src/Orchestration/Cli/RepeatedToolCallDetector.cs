/*
 * Watches a stream of JSON lines for the same tool call being issued back to back, and latches
 * once a streak reaches the threshold. Append parses one line and passes each tool_use block in
 * the message content to Observe. Observe compares a signature built from the tool name and a
 * key-sorted form of the input against the previous signature. After tripping, the first
 * qualifying streak's length and tool name stay fixed while streaks keep being counted.
 */
using System.Text;
using System.Text.Json;

namespace PriroTec.ProbeSuite.Orchestration.Cli;

public sealed class RepeatedToolCallDetector
{
    public const int DefaultThreshold = 6;

    private readonly int threshold;
    private string? lastSignature;
    private int streak;

    public RepeatedToolCallDetector(int threshold = DefaultThreshold)
    {
        // Below 2, a single call would already count as a repeated streak.
        if (threshold < 2)
            throw new ArgumentOutOfRangeException(nameof(threshold), "esik >= 2 olmali");
        this.threshold = threshold;
    }

    public bool Tripped { get; private set; }
    public int RepeatCount { get; private set; }
    public string? ToolName { get; private set; }

    public void Append(string line)
    {
        var t = line.Trim();
        // Lines that do not start with a brace are skipped before any parsing is attempted.
        if (t.Length == 0 || t[0] != '{') return;
        JsonElement root;
        try { root = JsonDocument.Parse(t).RootElement; }
        catch (JsonException) { return; }
        if (root.ValueKind != JsonValueKind.Object) return;
        if (!root.TryGetProperty("message", out var message) ||
            message.ValueKind != JsonValueKind.Object) return;
        if (!message.TryGetProperty("content", out var content) ||
            content.ValueKind != JsonValueKind.Array) return;
        foreach (var block in content.EnumerateArray())
        {
            if (block.ValueKind != JsonValueKind.Object) continue;
            if (!block.TryGetProperty("type", out var type)) continue;
            if (type.GetString() != "tool_use") continue;
            var name = block.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
            var input = block.TryGetProperty("input", out var i) ? Canonical(i) : "";
            // The record-separator character keeps the name and input apart inside the signature.
            Observe(name, name + "\x1E" + input);
        }
    }

    public void AppendAll(string stdout)
    {
        foreach (var line in stdout.Split('\n'))
            Append(line);
    }

    private void Observe(string toolName, string signature)
    {
        // With threshold 6, six identical signatures in a row give streaks 1 through 6 and trip on
        // the sixth. Any different call in between resets the count to 1, even when the calls came
        // from separate lines.
        streak = signature == lastSignature ? streak + 1 : 1;
        lastSignature = signature;
        if (Tripped) return;
        if (streak < threshold) return;
        Tripped = true;
        RepeatCount = streak;
        ToolName = toolName;
    }

    /// <summary>
    /// Top-level properties are sorted by ordinal name, so the same arguments in a different order
    /// give an equal signature. Nested values keep their raw text and order.
    /// </summary>
    private static string Canonical(JsonElement input)
    {
        if (input.ValueKind != JsonValueKind.Object)
            return input.GetRawText();
        return string.Join('\x1F',
            input.EnumerateObject()
                 .OrderBy(p => p.Name, StringComparer.Ordinal)
                 .Select(p => p.Name + "=" + p.Value.GetRawText()));
    }
}
