using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Profiles;

/// <summary>One runnable model choice: catalog + model id + optional effort + the surfaces it can serve.
/// Equality is <b>value</b> equality, not reference equality; see <see cref="SameAs"/> for the
/// case-insensitive matching of model ids.</summary>
public sealed record ModelSpec(string Catalog, string ModelId, string? Effort = null,
    IReadOnlyList<string>? Surfaces = null)
{
    public IReadOnlyList<string> Surfaces { get; init; } = Surfaces ?? ExecutionProfileVocabulary.DefaultSurfaces;

    /// <summary>Serving-call wire value derived from <see cref="Surfaces"/>.</summary>
    [JsonIgnore]
    public string SurfaceWire => ExecutionProfileVocabulary.SurfaceWire(Surfaces);

    public bool IsLocal => string.Equals(Catalog, "local", StringComparison.Ordinal);

    /// <summary>Value equality: same catalog + model + effort + surface, compared ordinally.</summary>
    public bool Equals(ModelSpec? other) => other is not null &&
        string.Equals(Catalog, other.Catalog, StringComparison.Ordinal) &&
        string.Equals(ModelId, other.ModelId, StringComparison.Ordinal) &&
        string.Equals(Effort, other.Effort, StringComparison.Ordinal) &&
        string.Equals(SurfaceWire, other.SurfaceWire, StringComparison.Ordinal);

    public override int GetHashCode() => HashCode.Combine(Catalog, ModelId, Effort, SurfaceWire);

    /// <summary>True when this entry denotes the given stored/served identity; the model id is
    /// compared case-insensitively.</summary>
    public bool SameAs(ModelSpec other) =>
        string.Equals(Catalog, other.Catalog, StringComparison.Ordinal) &&
        string.Equals(ModelId, other.ModelId, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Effort, other.Effort, StringComparison.Ordinal) &&
        string.Equals(SurfaceWire, other.SurfaceWire, StringComparison.Ordinal);

    public string Describe() => $"{Catalog}/{ModelId}{(Effort is null ? "" : " effort=" + Effort)} surface={SurfaceWire}";
}
