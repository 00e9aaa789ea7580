using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Sonucun kime ait oldugu: konu, enstruman, kosul, kayitsiz plan.</summary>
[JsonConverter(typeof(BuildWireEnum<BuildMeasurementClass>))]
public enum BuildMeasurementClass { Subject, Instrument, Condition, Unregistered }
