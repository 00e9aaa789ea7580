using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Olcumun turu: olagan, prob (yama), eski kod.</summary>
[JsonConverter(typeof(BuildWireEnum<BuildMeasurementKind>))]
public enum BuildMeasurementKind { Normal, [JsonStringEnumMemberName("prob")] Probe, [JsonStringEnumMemberName("eski-kod")] OldCode }
