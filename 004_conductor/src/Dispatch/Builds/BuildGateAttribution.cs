using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Kirmizinin kime yazildigi.</summary>
[JsonConverter(typeof(BuildWireEnum<BuildGateAttribution>))]
public enum BuildGateAttribution { Passed, ProducerRed, BaselineRed, Interaction, Unstable, Unmeasured }
