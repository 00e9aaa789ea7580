using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Sonuc gorunumunun ayrinti duzeyi.</summary>
[JsonConverter(typeof(BuildWireEnum<BuildResultDetail>))]
public enum BuildResultDetail { Summary, Warnings, All }
