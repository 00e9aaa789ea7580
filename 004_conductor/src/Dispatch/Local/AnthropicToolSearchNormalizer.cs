/*
 * Edits a parsed request tree in place in two passes. The first strips "defer_loading" from each
 * tool object. The second, inside "tool_result" blocks of message content arrays, replaces every
 * "tool_reference" block with a plain text block. The returned counts report both kinds of edit,
 * and Changed is true if either is non-zero. A root that is not an object yields default, meaning
 * zero counts.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PriroTec.Conductor.Dispatch.Local;

public static class AnthropicToolSearchNormalizer
{
    public readonly record struct Result(int ConvertedReferences, int RemovedDeferLoading)
    {
        public bool Changed => ConvertedReferences > 0 || RemovedDeferLoading > 0;
    }

    public const string LoadedTextPrefix = "Tool loaded";

    public static Result Normalize(JsonNode? root)
    {
        if (root is not JsonObject top)
        {
            return default;
        }

        int removedDeferLoading = 0;
        if (top["tools"] is JsonArray tools)
        {
            // Only properties of each tool are removed, never array items, so enumerating the
            // tools array stays valid.
            foreach (JsonNode? node in tools)
            {
                if (node is JsonObject tool && tool.Remove("defer_loading"))
                {
                    removedDeferLoading++;
                }
            }
        }

        int convertedReferences = 0;
        if (top["messages"] is JsonArray messages)
        {
            foreach (JsonNode? message in messages)
            {
                if (message is not JsonObject { } wrapped ||
                    wrapped["content"] is not JsonArray content)
                {
                    continue;
                }

                foreach (JsonNode? node in content)
                {
                    if (node is JsonObject block && TypeOf(block) == "tool_result" &&
                        block["content"] is JsonArray inner)
                    {
                        convertedReferences += ConvertReferences(inner);
                    }
                }
            }
        }

        return new Result(convertedReferences, removedDeferLoading);
    }

    private static int ConvertReferences(JsonArray content)
    {
        int converted = 0;
        for (int index = 0; index < content.Count; index++)
        {
            if (content[index] is not JsonObject block || TypeOf(block) != "tool_reference")
            {
                continue;
            }

            // For example, a tool_name of "search" gives "Tool loaded: search"; a missing, empty
            // or non-string name gives just "Tool loaded".
            string text = block["tool_name"] is JsonValue value &&
                          value.TryGetValue(out string? name) && name.Length > 0
                ? $"{LoadedTextPrefix}: {name}"
                : LoadedTextPrefix;
            JsonObject replacement = new()
            {
                ["type"] = "text",
                ["text"] = text,
            };
            // cache_control is deep-cloned because the original node still belongs to the block
            // being replaced.
            if (block["cache_control"] is { } cacheControl)
            {
                replacement["cache_control"] = cacheControl.DeepClone();
            }

            // Replacing by index keeps the array length unchanged, so the loop continues over the
            // remaining blocks.
            content[index] = replacement;
            converted++;
        }

        return converted;
    }

    private static string? TypeOf(JsonObject block)
    {
        // Returns null when "type" is missing or not a string, so such blocks never match.
        return block["type"] is JsonValue value && value.TryGetValue(out string? type)
            ? type
            : null;
    }
}
