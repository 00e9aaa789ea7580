using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Kapinin (olcumun) hukmu.</summary>
[JsonConverter(typeof(BuildWireEnum<BuildGateOutcome>))]
public enum BuildGateOutcome { Passed, Failed, Red, StepFailed, Error, Refused, HostLost, NotRun, Skipped, Pending, Unmeasured }
