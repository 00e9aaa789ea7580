using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Derleyici tanisinin agirligi.</summary>
[JsonConverter(typeof(BuildWireEnum<BuildDiagnosticSeverity>))]
public enum BuildDiagnosticSeverity { Error, Warning }
