using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Kapinin (olcumun) hukmu. Red, Failed ile ayni hukumdur (kirmizi adim).</summary>
[JsonConverter(typeof(BuildWireEnum<BuildGateOutcome>))]
public enum BuildGateOutcome { Passed, Failed, Red = Failed, StepFailed, Error, Refused, HostLost, NotRun, Skipped, Pending, Unmeasured }
