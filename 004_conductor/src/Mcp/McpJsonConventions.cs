using System.Text.Json;
using System.Text.Json.Serialization;
using ModelContextProtocol;

namespace PriroTec.Conductor.Mcp;

/// <summary>
/// Bu MCP taşımasının JSON seçenekleri.
/// </summary>
public static class ConductorMcpJsonOptions
{
    /// <summary>Argüman bağlama için hoşgörülü dönüştürücüler eklenmiş seçenekler.</summary>
    public static JsonSerializerOptions Create()
    {
        JsonSerializerOptions options = CreateForSchema();
        options.Converters.Add(new TolerantStringArrayConverter());
        options.Converters.Add(new TolerantStringConverter());
        options.Converters.Add(new TolerantNullableNumberConverterFactory());
        return options;
    }

    /// <summary>Dönüştürücüsüz temel seçenekler: snake_case adlar, hiçbir özellik atlanmaz.</summary>
    public static JsonSerializerOptions CreateForSchema() => new(McpJsonUtilities.DefaultOptions)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };
}
