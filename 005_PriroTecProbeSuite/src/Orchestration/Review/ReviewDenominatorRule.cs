using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PriroTec.ProbeSuite.Orchestration.Review;

/// <summary>The one denominator fact: which case outcomes count and which are excluded,
/// plus the coverage floor the score is held against.</summary>
public sealed record ReviewDenominatorRule(
    [property: JsonPropertyName("counted")] IReadOnlyList<string> Counted,
    [property: JsonPropertyName("excluded")] IReadOnlyList<string> Excluded,
    [property: JsonPropertyName("coverageFloor")] double CoverageFloor);
