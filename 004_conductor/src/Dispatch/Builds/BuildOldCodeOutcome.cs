using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Eski kod altinda bir testin sonucu.</summary>
[JsonConverter(typeof(BuildWireEnum<BuildOldCodeOutcome>))]
public enum BuildOldCodeOutcome { Red, Green, Uncompiled, Skipped, Unmeasured }
