using System.Text.Json;
using PriroTec.AgentCli;

namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// One request that passed the management surface, as the request signaler recorded it.
/// A field that is absent from the body is also absent here. A member that is present
/// but empty stays present and readable.
public sealed record CliRequestObservation(
    DateTimeOffset At,
    string? Model,
    string? Effort,
    string? Thinking,
    long? MaxTokens)
{
    public static CliRequestObservation From(JsonElement element)
    {
        var at = element.TryGetProperty("at", out var atValue) && atValue.TryGetDateTimeOffset(out var instant)
            ? instant
            : default;
        var maxTokens = element.TryGetProperty("maxTokens", out var max)
                        && max.ValueKind == JsonValueKind.Number && max.TryGetInt64(out var value)
            ? value
            : (long?)null;
        return new CliRequestObservation(
            at,
            Str(element, "model"),
            Str(element, "effort"),
            Str(element, "thinking"),
            maxTokens);
    }

    private static string? Str(JsonElement scope, string name) =>
        scope.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    internal static string? Text(JsonElement scope, string name) => Str(scope, name);
}

/// One failure the management surface returned, as the request signaler recorded it.
/// Its `Body` is the server's own answer.
public sealed record CliUpstreamFailure(
    DateTimeOffset At,
    string Method,
    string Path,
    int? Status,
    string? Body,
    string? Stage = null)
{
    public static CliUpstreamFailure From(JsonElement element)
    {
        var at = element.TryGetProperty("at", out var atValue) && atValue.TryGetDateTimeOffset(out var instant)
            ? instant
            : default;
        var status = element.TryGetProperty("status", out var code)
                     && code.ValueKind == JsonValueKind.Number && code.TryGetInt32(out var value)
            ? value
            : (int?)null;
        return new CliUpstreamFailure(
            at,
            CliRequestObservation.Text(element, "method")!,
            CliRequestObservation.Text(element, "path")!,
            status,
            CliRequestObservation.Text(element, "body"),
            CliRequestObservation.Text(element, "stage"));
    }
}
