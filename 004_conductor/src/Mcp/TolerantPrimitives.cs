using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Mcp;

/// <summary>
/// Терпимый string: строковый токен — его текст, слово null (в любом регистре, с пробелами по краям)
/// и токен null — null; любой другой токен — JsonException с текстом из каталога сообщений.
/// </summary>
public sealed class TolerantStringConverter : JsonConverter<string?>
{
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                {
                    var text = reader.GetString();
                    return text is null || IsNullText(text) ? null : text;
                }
            case JsonTokenType.Null:
                return null;
            default:
                throw new JsonException(ConductorMessages.Text("mcp.argument.unconvertible#token", [("token", reader.TokenType), ("target", "string")]));
        }
    }

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options) => writer.WriteStringValue(value);

    /// <summary>Имя свойства объекта по JSON всегда строка: читается как есть.</summary>
    public override string? ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.GetString();

    public override void WriteAsPropertyName(Utf8JsonWriter writer, string? value, JsonSerializerOptions options) =>
        writer.WritePropertyName(value!);

    /// <summary>Слово null в любом регистре и с пробелами по краям; более длинный текст ("NULLValue") не пустота.</summary>
    internal static bool IsNullText(string value) => string.Equals(value.Trim(), "null", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Терпимый int?/long?: число — сам токен; строка — её текст без пробелов по краям, разобранный как
/// целое в инвариантной культуре; пустая строка или слово null — null; нечисло и прочие токены —
/// JsonException с текстом из каталога сообщений.
/// </summary>
public sealed class TolerantNullableNumberConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) =>
        typeToConvert == typeof(int?) || typeToConvert == typeof(long?);

    public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
        typeToConvert == typeof(int?)
            ? new TolerantNullableInt32Converter()
            : new TolerantNullableInt64Converter();

    /// <summary>Текст без пробелов по краям; isAbsent — строка пустая или слово null, тогда результат null.</summary>
    internal static string? AbsentOrText(string value, out bool isAbsent)
    {
        isAbsent = string.IsNullOrWhiteSpace(value) || TolerantStringConverter.IsNullText(value);
        return isAbsent ? null : value.Trim();
    }

    internal static JsonException Unrecognized(string text, string target) =>
        new(ConductorMessages.Text("mcp.argument.unconvertible#number.text", [("text", text), ("target", target)]));
}

/// <inheritdoc cref="TolerantNullableNumberConverterFactory"/>
public sealed class TolerantNullableInt32Converter : JsonConverter<int?>
{
    public override int? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Null:
                return null;
            case JsonTokenType.Number:
                return reader.GetInt32();
            case JsonTokenType.String:
                {
                    var text = reader.GetString()!;
                    var trimmed = TolerantNullableNumberConverterFactory.AbsentOrText(text, out var absent);
                    if (absent)
                        return null;
                    return int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                        ? parsed
                        : throw TolerantNullableNumberConverterFactory.Unrecognized(text, "int?");
                }
            default:
                throw new JsonException(ConductorMessages.Text("mcp.argument.unconvertible#token", [("token", reader.TokenType), ("target", "int?")]));
        }
    }

    public override void Write(Utf8JsonWriter writer, int? value, JsonSerializerOptions options)
    {
        if (value is { } number)
            writer.WriteNumberValue(number);
        else
            writer.WriteNullValue();
    }
}

/// <inheritdoc cref="TolerantNullableNumberConverterFactory"/>
public sealed class TolerantNullableInt64Converter : JsonConverter<long?>
{
    public override long? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Null:
                return null;
            case JsonTokenType.Number:
                return reader.GetInt64();
            case JsonTokenType.String:
                {
                    var text = reader.GetString()!;
                    var trimmed = TolerantNullableNumberConverterFactory.AbsentOrText(text, out var absent);
                    if (absent)
                        return null;
                    return long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                        ? parsed
                        : throw TolerantNullableNumberConverterFactory.Unrecognized(text, "long?");
                }
            default:
                throw new JsonException(ConductorMessages.Text("mcp.argument.unconvertible#token", [("token", reader.TokenType), ("target", "long?")]));
        }
    }

    public override void Write(Utf8JsonWriter writer, long? value, JsonSerializerOptions options)
    {
        if (value is { } number)
            writer.WriteNumberValue(number);
        else
            writer.WriteNullValue();
    }
}

/// <summary>
/// Терпимый string[]: скаляр-строка или скаляр-число — единственный элемент; строка с JSON-массивом
/// строк внутри — этот массив; JSON-массив — его строки и числа (литералом) по порядку, null-элементы
/// пропускаются. Токен null и строка-слово null — null. Прочие токены (и вложенные массивы, объекты,
/// логические внутри массива) — JsonException с текстом из каталога сообщений.
/// </summary>
public sealed class TolerantStringArrayConverter : JsonConverter<string[]?>
{
    public override string[]? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Null:
                return null;
            case JsonTokenType.String:
                return FromScalar(reader.GetString());
            case JsonTokenType.Number:
                return [RawText(ref reader)];
            case JsonTokenType.StartArray:
                return ReadArray(ref reader);
            default:
                throw new JsonException(ConductorMessages.Text("mcp.argument.unconvertible#string.array", [("token", reader.TokenType)]));
        }
    }

    public override void Write(Utf8JsonWriter writer, string[] value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var item in value)
            writer.WriteStringValue(item);
        writer.WriteEndArray();
    }

    private static string[]? FromScalar(string? value)
    {
        if (value is null || TolerantStringConverter.IsNullText(value))
            return null;

        // Строка, начинающаяся с '[' ('["a"]'), разбирается как JSON-массив строк; не разобралась — литерал целиком.
        var trimmedStart = value.TrimStart();
        if (trimmedStart.StartsWith('['))
        {
            try
            {
                var parsed = JsonSerializer.Deserialize<string[]>(value);
                if (parsed is not null)
                    return parsed;
            }
            catch (JsonException)
            {
                // не JSON-массив: литерал текста ниже
            }
        }

        return [value];
    }

    private static string[] ReadArray(ref Utf8JsonReader reader)
    {
        var items = new List<string>();
        while (reader.Read())
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.EndArray:
                    return [.. items];
                case JsonTokenType.String:
                    if (reader.GetString() is { } text)
                        items.Add(text);
                    break;
                case JsonTokenType.Number:
                    items.Add(RawText(ref reader));
                    break;
                case JsonTokenType.Null:
                    break; // null в массиве — нет элемента
                default:
                    throw new JsonException(ConductorMessages.Text("mcp.argument.unconvertible#array.element", [("token", reader.TokenType)]));
            }
        }

        throw new JsonException(ConductorMessages.Text("mcp.argument.unconvertible#array.unclosed"));
    }

    /// <summary>Литерал числового токена, в том числе из многосегментного UTF-8-буфера.</summary>
    private static string RawText(ref Utf8JsonReader reader) =>
        reader.HasValueSequence ? Encoding.UTF8.GetString(reader.ValueSequence.ToArray()) : Encoding.UTF8.GetString(reader.ValueSpan);
}
