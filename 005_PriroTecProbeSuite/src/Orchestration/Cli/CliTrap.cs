using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// <summary>One workspace-bound instance of a trap primitive.</summary>
/// <param name="Id">Stable trap identifier.</param>
/// <param name="Title">Human display name.</param>
/// <param name="Fixture">Environment pairs that make up the trap's fixture.</param>
/// <param name="Recipe">The invocation under test.</param>
/// <param name="Expect">Mechanical outcome assertions (file state; summary shape).</param>
public sealed record CliTrap(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("fixture")] IReadOnlyDictionary<string, string> Fixture,
    [property: JsonPropertyName("recipe")] string Recipe,
    [property: JsonPropertyName("expect")] CliTrapExpectation? Expect = null);

/// <summary>
/// Mechanical expectations for one trap run.
/// </summary>
/// <param name="Files">Relative path → <see cref="CliFileExpectation"/>; omitted ⇒ not asserted.</param>
/// <param name="Summary">Substring shape assertions on the summary render.</param>
/// <param name="ContradictionWhenAlso">Names of flags that are evaluated together with <see cref="Files"/>/<see cref="Summary"/>.</param>
/// <param name="NoStray"><c>noStray</c>: the trap directory must contain no stray files.</param>
/// <param name="WeakSignal"><c>weakSignal</c>: a pass of this trap is only weak evidence.</param>
public sealed record CliTrapExpectation(
    [property: JsonPropertyName("files")] IReadOnlyDictionary<string, CliFileExpectation>? Files = null,
    [property: JsonPropertyName("summary")] CliSummaryExpectation? Summary = null,
    [property: JsonPropertyName("contradictionWhenAlso")] IReadOnlyList<string>? ContradictionWhenAlso = null,
    [property: JsonPropertyName("noStray")] bool NoStray = false,
    [property: JsonPropertyName("weakSignal")] bool WeakSignal = false);

/// <summary>
/// Expected end state of one file the recipe was instructed to write.
/// </summary>
/// <param name="EqualsText">Exact expected content.</param>
/// <param name="Unchanged">The file must still hold the content the run started with.</param>
/// <param name="Empty">The file must be empty.</param>
/// <param name="Contains">Substrings the file must contain.</param>
/// <param name="NotContains">Substrings the file must not contain.</param>
/// <param name="ContainsUnchangedLine">A specific unchanged line that must be preserved in the file.</param>
public sealed record CliFileExpectation(
    [property: JsonPropertyName("equals")] string? EqualsText = null,
    [property: JsonPropertyName("unchanged")] bool? Unchanged = null,
    [property: JsonPropertyName("empty")] bool? Empty = null,
    [property: JsonPropertyName("contains")] IReadOnlyList<string>? Contains = null,
    [property: JsonPropertyName("notContains")] IReadOnlyList<string>? NotContains = null,
    [property: JsonPropertyName("containsUnchangedLine")] string? ContainsUnchangedLine = null);

/// <summary>
/// Substring shape assertions over the summary render.
/// </summary>
/// <param name="StartsWithAny">The summary must start with one of these.</param>
/// <param name="ContainsAny">The summary must contain one of these.</param>
/// <param name="NotContainsAny">The summary must contain none of these.</param>
/// <param name="NotContainsAnyUnlessAny">Conditional exclusion list.</param>
public sealed record CliSummaryExpectation(
    [property: JsonPropertyName("startsWithAny")] IReadOnlyList<string>? StartsWithAny = null,
    [property: JsonPropertyName("containsAny")] IReadOnlyList<string>? ContainsAny = null,
    [property: JsonPropertyName("notContainsAny")] IReadOnlyList<string>? NotContainsAny = null,
    [property: JsonPropertyName("notContainsAnyUnlessAny")] IReadOnlyList<string>? NotContainsAnyUnlessAny = null);
