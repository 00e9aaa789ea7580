using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Esigi yeni asan ya da asmisken buyuyen dosya.</summary>
[JsonConverter(typeof(BuildWireEnum<BuildSizeChange>))]
public enum BuildSizeChange { Crossed, Grew }
