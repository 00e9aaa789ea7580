using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Isin yasam durumu: kuyrukta, kosuyor, bitti.</summary>
[JsonConverter(typeof(BuildWireEnum<BuildJobStatus>))]
public enum BuildJobStatus { Queued, Running, Done }
