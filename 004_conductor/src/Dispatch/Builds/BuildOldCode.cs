/*
 * Describes old-code tests tied to a base commit, with overlay and undetermined lists and a
 * variant label derived from that commit.
 */
namespace PriroTec.Conductor.Dispatch.Builds;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

public sealed record BuildOldCodeTest(string Path, string Name, BuildOldCodeChange Change, int Line,
    string? Namespace = null)
{
    public string Describe() => $"{Path}:{Line} {Name}";
}

public sealed record BuildOldCode(string BaseCommit, IReadOnlyList<BuildOldCodeTest> Tests,
    IReadOnlyList<string> Overlay, IReadOnlyList<string> Undetermined)
{
    /// <summary>
    /// Derived from BaseCommit, so it is left out of JSON; a padded or upper-case commit gives the
    /// same label.
    /// </summary>
    [JsonIgnore]
    public string Variant => "eski-kod:" + BaseCommit.Trim().ToLowerInvariant();

    public const int MaxTests = 500;
}
