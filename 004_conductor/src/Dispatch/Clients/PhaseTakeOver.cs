/*
 * Takes over a tracker phase lease by calling an MCP tool over streamable HTTP with the lane's
 * PAT, then turns the tool's JSON reply into a PhaseTakeOver. TakeOverAsync builds the transport
 * and client and makes the call under one time limit, then hands the raw result to Read. Read
 * parses the reply through Parse and the Field, Text and Number helpers. The failures this class
 * recognises all go through Failed, which raises one ConductorException carrying FailedCode and
 * the request's task, phase and holder root.
 */
using System.Net;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Sandbox;
using PriroTec.Conductor.Settings;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>
/// The answer of the phase takeover: who held the lease before, and whether
/// this call took it over.
/// </summary>
public sealed record PhaseTakeOver(string? PreviousHolder, string Holder, bool Changed);

/// <summary>
/// Calls the <c>take_over_phase</c> tool on the tracker MCP, authenticated
/// with the lane's PAT.
/// </summary>
public sealed class McpPhaseTakeOverClient(IHttpClientFactory httpClients, ConductorSettings settings) : IPhaseTakeOverClient
{
    /// <summary>Named HttpClient with the configured timeout.</summary>
    public const string ClientName = "phase-take-over";

    /// <summary>The takeover failed or the holder could not be read back.</summary>
    public const string FailedCode = "turn.dispatch.phase.takeover.failed";

    /// <summary>The tracker MCP tool that writes the phase holder.</summary>
    public const string ToolName = "take_over_phase";

    /// <summary>Tracker MCP server path the gateway mounts.</summary>
    internal const string ServerPath = "/mcp/agent-ops";

    /// <inheritdoc />
    public async Task<PhaseTakeOver> TakeOverAsync(
        PhaseTakeOverRequest request,
        string lanePat,
        CancellationToken cancellationToken = default)
    {
        // A missing API base fails at once, before any HTTP client or transport is created.
        var apiBase = settings.ApiBase();
        if (apiBase is null)
        {
            throw Failed(request, ConductorMessages.Text("turn.dispatch.phase.takeover.failed#part.no.base"));
        }

        CallToolResult result;
        try
        {
            using var http = httpClients.CreateClient(ClientName);
            // The linked source ends the work when the caller cancels or when the named client's
            // Timeout elapses, whichever comes first. One deadline covers both the client
            // handshake and the tool call.
            using var limited = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            limited.CancelAfter(http.Timeout);
            await using var transport = new HttpClientTransport(
                new HttpClientTransportOptions
                {
                    Endpoint = new Uri(SandboxJobService.StripApiSuffix(apiBase) + ServerPath),
                    TransportMode = HttpTransportMode.StreamableHttp,
                    AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + lanePat },
                },
                http);

            // Creating the client goes through the transport under the limited token, so a slow
            // handshake also counts against the timeout.
            await using var client = await McpClient.CreateAsync(
                transport,
                new McpClientOptions { ClientInfo = new Implementation { Name = "conductor", Version = "1.0.0" } },
                cancellationToken: limited.Token);

            result = await client.CallToolAsync(
                ToolName,
                new Dictionary<string, object?>
                {
                    ["task_ref"] = request.TaskRef,
                    ["phase_number"] = request.PhaseNumber,
                    ["reason"] = request.Reason,
                    ["project"] = request.Project,
                },
                cancellationToken: limited.Token);
        }
        catch (Exception ex) when (ex is McpException or TimeoutException || ExpectedFailures.IsExpected(ex, cancellationToken))
        {
            throw Failed(
                request,
                ConductorMessages.Text(
                    "turn.dispatch.phase.takeover.failed#part.call",
                    ("type", ex.GetType().Name),
                    ("error", SecretRedaction.Apply(ex.Message))),
                (int?)(ex as HttpRequestException)?.StatusCode,
                null,
                ex);
        }

        // Read runs outside the try, so its own failures are not rewrapped as call failures.
        return Read(request, result);
    }

    private static PhaseTakeOver Read(PhaseTakeOverRequest request, CallToolResult result)
    {
        // Structured content wins when present; otherwise text blocks are joined in order, e.g.
        // blocks "{\"a\":" and "1}" become "{\"a\":1}".
        var text = result.StructuredContent?.ToString()
            ?? string.Concat(result.Content.OfType<TextContentBlock>().Select(c => c.Text));
        // Parsing happens before the error check so that an error reply's code, message and
        // status_code can be reported.
        var data = Parse(text);
        if (result.IsError == true)
        {
            // When the error body is not JSON or lacks fields, the code falls back to "-" and the
            // message to the raw text.
            throw Failed(
                request,
                ConductorMessages.Text(
                    "turn.dispatch.phase.takeover.failed#part.rejected",
                    ("code", Text(data, "code") ?? "-"),
                    ("message", Text(data, "message") ?? text)),
                status: Number(data, "status_code"),
                upstreamCode: Text(data, "code"));
        }

        // A reply counts as a success only if succeeded is true, result is an object and holder is
        // a non-empty string. Changed is false unless it is literally true, and an absent or empty
        // previous_holder becomes null.
        if (data is not null
            && Field(data, "succeeded") is { ValueKind: JsonValueKind.True }
            && Field(data, "result") is { ValueKind: JsonValueKind.Object } takeOver
            && Text(takeOver, "holder") is { } holder)
        {
            return new PhaseTakeOver(
                Text(takeOver, "previous_holder"),
                holder,
                Field(takeOver, "changed") is { ValueKind: JsonValueKind.True });
        }

        throw Failed(request, ConductorMessages.Text("turn.dispatch.phase.takeover.failed#part.unreadable"));
    }

    /// <summary>
    /// The root is cloned so it stays valid after the document is disposed. Text that is not JSON,
    /// including an empty string, yields null.
    /// </summary>
    private static JsonElement? Parse(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null when the element is null, is not an object, or lacks the property.
    /// </summary>
    private static JsonElement? Field(JsonElement? element, string name) =>
        element is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty(name, out var found) ? found : null;

    /// <summary>
    /// Returns null for a value that is not a string or is an empty string.
    /// </summary>
    private static string? Text(JsonElement? element, string name) =>
        Field(element, name) is { ValueKind: JsonValueKind.String } value && value.GetString() is { Length: > 0 } text
            ? text
            : null;

    /// <summary>
    /// Only positive Int32 values pass. For example, 503 gives 503, while 0, -1, 2.5 or a value
    /// beyond Int32 gives null.
    /// </summary>
    private static int? Number(JsonElement? element, string name) =>
        Field(element, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out var number) && number > 0
            ? number
            : null;

    /// <summary>
    /// The same four values go into the message and into ErrorParams, so structured error data
    /// matches the text.
    /// </summary>
    private static ConductorException Failed(
        PhaseTakeOverRequest request,
        string failure,
        int? status = null,
        string? upstreamCode = null,
        Exception? inner = null) =>
        ConductorException.Upstream(
            FailedCode,
            ConductorMessages.Text(
                FailedCode,
                ("taskRef", request.TaskRef),
                ("phase", request.PhaseNumber),
                ("holderRoot", request.HolderRoot),
                ("failure", failure)),
            status,
            upstreamCode,
            inner,
            ErrorParams.Of(
                ("taskRef", request.TaskRef),
                ("phase", request.PhaseNumber),
                ("holderRoot", request.HolderRoot),
                ("failure", failure)));
}
