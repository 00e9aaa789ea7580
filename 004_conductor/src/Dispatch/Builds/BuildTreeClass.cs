using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Olcumun agac kaynagi sinifi (r2 3.4); eski satirlarda bos.</summary>
[JsonConverter(typeof(BuildWireEnum<BuildTreeClass>))]
public enum BuildTreeClass {  }
