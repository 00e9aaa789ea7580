namespace PriroTec.Conductor.Dispatch.Profiles;

/// <summary>One entry of a profile write's enabled-model set: slot, catalog and model id.</summary>
public sealed record EnabledModel(string Slot, string Catalog, string ModelId)
{
    public string Describe() => $"{Catalog}/{ModelId} ({Slot})";
}
