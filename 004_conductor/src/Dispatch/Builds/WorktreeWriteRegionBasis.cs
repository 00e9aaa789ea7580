using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Yazma bolgesinin dayanagi: adim girdileri, kalan govde ya da tum kok.</summary>
[JsonConverter(typeof(BuildWireEnum<WorktreeWriteRegionBasis>))]
public enum WorktreeWriteRegionBasis { Steps, Remainder, WholeRoot }
