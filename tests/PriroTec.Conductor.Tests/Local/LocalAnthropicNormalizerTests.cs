/*
 * Unit checks for the proxy's request body fixes and its end-of-stream detector. System-role
 * messages are rewritten as user, and tool_reference blocks become text while defer_loading flags
 * are dropped. A scanner is fed SSE bytes in pieces.
 */
using System.Text;
using System.Text.Json.Nodes;
using PriroTec.Conductor.Dispatch.Local;

namespace PriroTec.Conductor.Tests.Local;

// /local-anthropic vekilinin govde duzeltmeleri ve akis sonu izleyicisi
public class LocalAnthropicNormalizerTests
{
    [Theory]
    // onceki user mesajina eklenir
    [InlineData("""{"messages":[{"role":"user","content":"a"},{"role":"system","content":"s"}]}""",
        1, 1, """[{"role":"user","content":[{"type":"text","text":"a"},{"type":"text","text":"s"}]}]""", null)]
    // onunde user yoksa rolu user olur
    [InlineData("""{"messages":[{"role":"system","content":"s"},{"role":"user","content":"a"}]}""",
        1, 0, """[{"role":"user","content":"s"},{"role":"user","content":"a"}]""", null)]
    [InlineData("""{"model":"m"}""", 0, 0, null, "no-messages-array")]
    [InlineData("{nope", 0, 0, null, "unparsable-json")]
    public void SystemRole(string body, int normalized, int merged, string? messages, string? skip)
    {
        // Normalize takes raw text and reports counts plus a skip reason. Invalid JSON or a body
        // without a messages array is skipped with zero counts.
        var r = AnthropicSystemRoleNormalizer.Normalize(body);
        Assert.Equal((normalized, merged, skip), (r.NormalizedMessages, r.MergedIntoPrevious, r.SkipReason));
        // When merged, both the earlier string content and the system text become text blocks in
        // one array. When only renamed, the content stays a plain string.
        if (messages is not null)
            Assert.Equal(messages, JsonNode.Parse(r.Body)!["messages"]!.ToJsonString());
    }

    [Fact]
    public void ToolSearch_ReferencesBecomeTextAndDeferLoadingDrops()
    {
        var root = JsonNode.Parse("""
            {"tools":[{"name":"x","defer_loading":true}],
             "messages":[{"role":"user","content":[{"type":"tool_result","content":[{"type":"tool_reference","tool_name":"Grep"}]}]}]}
            """);
        // This normalizer edits the parsed node in place, so the assertions read the same root
        // afterwards.
        var r = AnthropicToolSearchNormalizer.Normalize(root);
        Assert.Equal((1, 1), (r.ConvertedReferences, r.RemovedDeferLoading));
        Assert.Equal("Tool loaded: Grep", root!["messages"]![0]!["content"]![0]!["content"]![0]!["text"]!.GetValue<string>());
        Assert.Null(root["tools"]![0]!["defer_loading"]);
    }

    [Fact]
    public void CompletionScanner_SeesMessageStopSplitAcrossChunks()
    {
        var scanner = new AnthropicStreamCompletionScanner();
        // The first chunk ends inside the data line, so the scanner must carry partial text over
        // to the next Append rather than judge each chunk alone.
        scanner.Append(Encoding.UTF8.GetBytes("event: message_stop\ndata: {\"type\":\"mess"));
        Assert.False(scanner.SawTerminalEvent);
        scanner.Append(Encoding.UTF8.GetBytes("age_stop\"}\n\n"));
        Assert.True(scanner.SawTerminalEvent);
    }
}
