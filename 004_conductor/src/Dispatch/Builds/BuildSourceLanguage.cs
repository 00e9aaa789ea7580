using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Kaynak dosyanin dili; kaynak olmayan dosya None (Unknown ayni deger).</summary>
[JsonConverter(typeof(BuildWireEnum<BuildSourceLanguage>))]
public enum BuildSourceLanguage { None, CSharp, Script, Unknown = None }
