using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Olculen agacin turu.</summary>
[JsonConverter(typeof(BuildWireEnum<BuildTreeKind>))]
public enum BuildTreeKind { Lane, Verify, Checkout }
