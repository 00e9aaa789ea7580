using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Diff'in teste yaptigi degisiklik: yeni test ya da var olanin degisimi.</summary>
[JsonConverter(typeof(BuildWireEnum<BuildOldCodeChange>))]
public enum BuildOldCodeChange { New, Existing }
