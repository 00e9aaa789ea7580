using System.Text.Json.Serialization;

namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary><c>setup-recipes.json</c> kok nesnesi.</summary>
internal sealed record SetupRecipeFile([property: JsonPropertyName("recipes")] IReadOnlyList<SetupRecipe>? Recipes);
