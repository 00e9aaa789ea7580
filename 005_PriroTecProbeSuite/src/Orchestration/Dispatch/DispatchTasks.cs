using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.ProbeSuite.Orchestration.Dispatch;

/// <summary>Task-to-agent dispatch item.</summary>
public sealed record P1Task
{
    [JsonPropertyName("id")] public required string Id { get; init; }
    [JsonPropertyName("note")] public string Note { get; init; }

    /// <summary>The task description as the model reads it.</summary>
    [JsonPropertyName("prompt")] public required string Prompt { get; init; }

    [JsonPropertyName("expected")] public required P1Expected Expected { get; init; }
}

/// <summary>The expected outcome of one dispatch item: a named pattern and its parameters.</summary>
public sealed record P1Expected
{
    [JsonPropertyName("pattern")] public required string Pattern { get; init; }
    [JsonPropertyName("params")] public Dictionary<string, string> Params { get; init; }
}
