using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Dosyanin rolu: uretim kodu ya da test.</summary>
[JsonConverter(typeof(BuildWireEnum<BuildFileRole>))]
public enum BuildFileRole { Production, Test }
