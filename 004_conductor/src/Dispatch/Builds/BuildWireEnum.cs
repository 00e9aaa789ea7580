using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Build enumlarinin tel adi: camelCase metin (SQL 'queued','done' bunu okur).</summary>
public sealed class BuildWireEnum<T>() : JsonStringEnumConverter<T>(JsonNamingPolicy.CamelCase) where T : struct, Enum;
