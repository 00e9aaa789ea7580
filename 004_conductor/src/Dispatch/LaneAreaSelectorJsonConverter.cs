using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// JSON (de)serialization of a <see cref="LaneAreaSelector"/> as a single string — the canonical
/// selector text. Reading uses the strict
/// <see cref="LaneAreaSelector.Parse"/> (reject otherwise), and writing emits the canonical text.
/// </summary>
public sealed class LaneAreaSelectorJsonConverter : JsonConverter<LaneAreaSelector>
{
    /// <summary>Strict read: a null token or a selector outside the grammar yields an <see cref="PriroTec.Conductor.Errors.ConductorException"/> (the <c>lane.area.invalid</c> code).</summary>
    public override LaneAreaSelector Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => LaneAreaSelector.Parse(reader.GetString());

    /// <summary>Writes the canonical normalized selector text.</summary>
    public override void Write(Utf8JsonWriter writer, LaneAreaSelector value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}
