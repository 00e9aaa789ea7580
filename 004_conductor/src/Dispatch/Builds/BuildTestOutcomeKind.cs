using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Rapordaki bir testin sonucu.</summary>
[JsonConverter(typeof(BuildWireEnum<BuildTestOutcomeKind>))]
public enum BuildTestOutcomeKind { Passed, Failed, Skipped, LoadError }
