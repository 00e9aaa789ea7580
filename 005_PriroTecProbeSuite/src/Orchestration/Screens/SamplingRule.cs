using System.Text.Json.Serialization;

namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>Tarifin ornekleyici sirasindaki bir adim (orn. "top_k").</summary>
public sealed record SamplingRule([property: JsonPropertyName("name")] string Name);
