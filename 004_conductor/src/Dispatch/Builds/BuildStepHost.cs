using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Adimin kostugu makine.</summary>
[JsonConverter(typeof(BuildWireEnum<BuildStepHost>))]
public enum BuildStepHost { Windows, Wsl }
