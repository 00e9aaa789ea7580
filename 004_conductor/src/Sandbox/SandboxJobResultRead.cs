using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace PriroTec.Conductor.Sandbox;

/// <summary>
/// A sandbox job's captured result, as the supervisor writes it — the summary plus the body persisted for expansion.
/// <see cref="Summary"/> is set when the file was parsed, and <see cref="Unreadable"/> when the file was over the
/// guardrail cap, was not valid JSON or could not be read; both are absent when the job has no result file.
/// </summary>
public sealed record SandboxJobResultRead(
    SandboxJobResultSummary Summary,
    string Body,
    long? Bytes,
    bool Truncated,
    string Unreadable);

/// <summary>
/// Reads a sandbox job's captured <c>result.json</c> into its expansion layers. The store is the source of truth, and
/// shaping a persisted outcome is Conductor's job — the supervisor only ever writes the file.
/// </summary>
public static class SandboxJobResultReader
{
    public const string ResultFile = "result.json";

    private const int OutputTailChars = 4000;
    private const int ErrorLineChars = 300;

    /// <summary>
    /// Reads the file at <paramref name="path"/>. The guardrail caps bound what is read off disk regardless of size:
    /// nothing over <paramref name="readCap"/> is parsed or loaded, and nothing over <paramref name="bodyCap"/> is
    /// surfaced as a body — the summary alone is returned for a capped-between body.
    /// </summary>
    public static SandboxJobResultRead Read(string path, long bodyCap, long readCap)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
                return new SandboxJobResultRead(null, null, null, false, null);

            if (info.Length > readCap)
                return new SandboxJobResultRead(
                    null,
                    null,
                    info.Length,
                    true,
                    PriroTec.Conductor.Messages.ConductorMessages.Text(
                        "sandbox.job.result.unreadable#cap",
                        ("bytes", info.Length),
                        ("cap", readCap)));

            var text = System.IO.File.ReadAllText(path);
            System.Text.Json.Nodes.JsonNode root;
            try
            {
                root = global::System.Text.Json.Nodes.JsonNode.Parse(text);
            }
            catch (System.Text.Json.JsonException)
            {
                return new SandboxJobResultRead(
                    null,
                    null,
                    info.Length,
                    false,
                    PriroTec.Conductor.Messages.ConductorMessages.Text("sandbox.job.result.unreadable#json"));
            }

            var truncated = info.Length > bodyCap;
            return new SandboxJobResultRead(
                Summarize(root),
                truncated ? null : text,
                info.Length,
                truncated,
                null);
        }
        catch (System.Exception error) when (error is System.IO.IOException or System.UnauthorizedAccessException)
        {
            return new SandboxJobResultRead(
                null,
                null,
                null,
                false,
                PriroTec.Conductor.Messages.ConductorMessages.Text(
                    "sandbox.job.result.unreadable#read",
                    ("error", error.Message)));
        }
    }

    /// <summary>The outcome summary carried on the normal tool-result surface; null when the body is not a sandbox result document.</summary>
    public static SandboxJobResultSummary Summarize(JsonNode root)
    {
        if (root is not JsonObject document)
            return null;

        var calls = document["audit"]?["mcp_calls"] as JsonArray;
        return new SandboxJobResultSummary(
            Bool(document["succeeded"]),
            Bool(document["final_succeeded"]),
            ErrorLine(document["error"]),
            calls?.Count,
            calls?.Count(call => Bool(call?["succeeded"]) == false),
            document["cred_source"] is JsonValue source && source.TryGetValue(out string credSource) ? credSource : null);
    }

    /// <summary>
    /// The bounded output tail surfaced on the tool-result surface: the raw <c>output.log</c> is not Conductor's to
    /// shape, so only a trailing window of it is surfaced (with a truncation marker), and it is redacted on the way out.
    /// </summary>
    public static string Tail(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
            return null;

        var shown = trimmed.Length <= OutputTailChars
            ? trimmed
            : PriroTec.Conductor.Messages.ConductorMessages.Text("sandbox.job.output.truncated")
                + trimmed[^OutputTailChars..];
        return PriroTec.Conductor.Diagnostics.SecretRedaction.Apply(shown);
    }

    private static bool? Bool(JsonNode node)
        => node is JsonValue value && value.TryGetValue(out bool parsed) ? parsed : null;

    /// <summary>
    /// A document-native error rendered by the error-envelope rule: a plain string is itself, an object presents its
    /// message, and anything else is its compact JSON — then reduced to one bounded line like every surfaced error.
    /// </summary>
    private static string ErrorLine(JsonNode node)
    {
        var raw = node switch
        {
            null => null,
            JsonValue value when value.TryGetValue(out string text) => text,
            JsonObject obj => obj["message"]?.ToString() ?? obj.ToJsonString(),
            _ => node.ToJsonString(),
        };
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        var firstLine = PriroTec.Conductor.Diagnostics.SecretRedaction.Apply(raw.Trim().Split('\n')[0].Trim());
        return firstLine.Length <= ErrorLineChars ? firstLine : firstLine[..ErrorLineChars] + "...";
    }
}
