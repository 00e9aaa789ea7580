using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace PriroTec.Conductor.Dispatch.Local;

public sealed record LocalAnthropicUpstreamFailure(
    DateTimeOffset At,
    string Method,
    string Path,
    int? Status,
    string Body,
    string? Stage = null) : ILocalAnthropicObserved;

public sealed class LocalAnthropicObservations
{
    public const int Capacity = 256;

    public const int MaxBodyChars = 512;

    public void Record(LocalAnthropicObservation observation) => requests.Add(observation);

    public IReadOnlyList<LocalAnthropicObservation> Snapshot(DateTimeOffset? since = null) => requests.Snapshot(since);

    public void RecordFailure(LocalAnthropicUpstreamFailure failure) => failures.Add(failure);

    public IReadOnlyList<LocalAnthropicUpstreamFailure> FailureSnapshot(DateTimeOffset? since = null) => failures.Snapshot(since);

    /// <summary>One body cap for every caller, a body &lt;= the cap is stored verbatim.</summary>
    public static string? Truncate(string? body) =>
        string.IsNullOrEmpty(body) || body.Length <= MaxBodyChars ? body : body[..MaxBodyChars] + "...[kirpildi]";

    private readonly Ring<LocalAnthropicObservation> requests = new();

    private readonly Ring<LocalAnthropicUpstreamFailure> failures = new();

    private sealed class Ring<T> where T : ILocalAnthropicObserved
    {
        public void Add(T item)
        {
            lock (gate)
            {
                buffer.Enqueue(item);
                while (buffer.Count > Capacity)
                {
                    buffer.Dequeue();
                }
            }
        }

        public IReadOnlyList<T> Snapshot(DateTimeOffset? since)
        {
            lock (gate)
            {
                return since is { } from
                    ? buffer.Where(o => o.At >= from).ToArray()
                    : buffer.ToArray();
            }
        }

        private readonly Lock gate = new();
        private readonly Queue<T> buffer = new();
    }

    /// <summary>A body is read once; a non-object root -> null (a probe must not break the request).</summary>
    public static LocalAnthropicObservation? FromRequestBody(string body, DateTimeOffset at) =>
        FromRequest(AnthropicSystemRoleNormalizer.Parse(body).Root, at);

    /// <summary>model, output_config.effort, thinking.type, max_tokens read off ONLY when the root parsed to an object; any other shape is null; a present-but-wrong-typed (or non-integral) max_tokens is null.</summary>
    public static LocalAnthropicObservation? FromRequest(JsonNode root, DateTimeOffset at)
    {
        if (root is not JsonObject body)
        {
            return null;
        }

        try
        {
            return new LocalAnthropicObservation(
                at,
                Str(body, "model"),
                Str(body["output_config"] as JsonObject, "effort"),
                Str(body["thinking"] as JsonObject, "type"),
                body["max_tokens"] is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue<long>(out var tokens) ? tokens : null);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // A probe must never break a request, so an unreadable body is null.
            return null;
        }
    }

    private static string? Str(JsonObject? scope, string name) =>
        scope?[name] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
}
