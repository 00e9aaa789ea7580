using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace PriroTec.Conductor.Cli;

/// <summary>
/// One turn's lifecycle closure, as the conductor reports it for a single turn id.
/// </summary>
internal sealed record TurnClosure(
    string Id,
    bool Found,
    bool Ledgered,
    DateTimeOffset? ClosedAt,
    bool RosterMeasured,
    bool? HostAlive)
{
    /// <summary>
    /// The conductor's own code for "this turn's id names no turn it knows".
    /// </summary>
    public const string NotFoundCode = "turn.not.found";

    /// <summary>
    /// Whether the turn no longer holds: it is unknown, closed, or not ledgered while the
    /// roster is measured and the host is not known to be alive.
    /// </summary>
    public bool Released =>
        !Found
        || ClosedAt.HasValue
        || (!Ledgered && RosterMeasured && !HostAlive.GetValueOrDefault());

    /// <summary>
    /// The closure's verdict in one word: <c>not-found</c>, <c>closed</c>, <c>ended</c>
    /// (released while not yet closed) or <c>open</c>.
    /// </summary>
    public string Status
    {
        get
        {
            if (!Found)
            {
                return "not-found";
            }
            if (ClosedAt is { } at)
            {
                return "closed";
            }
            return Released ? "ended" : "open";
        }
    }

    /// <summary>
    /// The closure for an id the conductor has no record of.
    /// </summary>
    public static TurnClosure Absent(string id) =>
        new(id, Found: false, Ledgered: false, ClosedAt: null, RosterMeasured: true, HostAlive: null);

    /// <summary>
    /// Wire DTO of a single turn's closure.
    /// </summary>
    private sealed record DetailDto(
        string TurnId,
        DateTimeOffset? CreatedAt,
        DateTimeOffset? ClosedAt,
        bool? RosterMeasured,
        bool? HostAlive);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Reads a GET /turns/{id} body; a ledger entry shows as <c>createdAt</c>.
    /// </summary>
    public static TurnClosure Parse(string id, string body)
    {
        DetailDto? dto;
        try
        {
            dto = JsonSerializer.Deserialize<DetailDto>(body, Json);
        }
        catch (JsonException ex)
        {
            throw Unexpected($"GET /turns/{id} yaniti cozulemedi ({ex.Message})");
        }

        if (dto is null)
            throw Unexpected($"GET /turns/{id} yaniti bos");

        return new(id, Found: true, Ledgered: dto.CreatedAt.HasValue, dto.ClosedAt, dto.RosterMeasured ?? false, dto.HostAlive);
    }

    private static InstrumentException Unexpected(string message) =>
        new(16, message);
}

/// <summary>Loop's turns-read client — a sibling of <see cref="ConductorClient"/>.</summary>
internal sealed class TurnsClient : ITurnsSource
{
    public const string AmbiguousCoordinatorCode = "turn.coordinator.query.ambiguous";
    public const int GroupLimit = 100;
    public const int CardLimit = 100;

    private readonly HttpClient http;
    private readonly ConductorEndpoint endpoint;

    public TurnsClient(HttpClient http, ConductorEndpoint endpoint)
    {
        this.http = http;
        this.endpoint = endpoint;
    }

    /// <summary>
    /// GET /turns for one coordinator.
    /// </summary>
    public async Task<TurnsSnapshot> ReadAsync(string coordinator, CancellationToken ct)
    {
        Uri uri = new(
            endpoint.BaseAddress,
            $"turns?coordinator={Uri.EscapeDataString(coordinator)}&groupLimit={GroupLimit}&cardLimit={CardLimit}");

        using HttpResponseMessage response = await SendAsync(uri, ct);
        string body = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            throw Rejection("GET /turns", response.StatusCode, body);
        }

        return TurnsSnapshot.Parse(body);
    }

    /// <summary>
    /// GET /turns/{id} — one turn's lifecycle closure.
    /// </summary>
    public async Task<TurnClosure> ReadClosureAsync(string turnId, CancellationToken ct)
    {
        Uri uri = new(endpoint.BaseAddress, "turns/" + Uri.EscapeDataString(turnId));

        using HttpResponseMessage response = await SendAsync(uri, ct);
        string body = await response.Content.ReadAsStringAsync(ct);

        if (response.IsSuccessStatusCode)
        {
            return TurnClosure.Parse(turnId, body);
        }

        // Only a 404 carrying the conductor's own not-found code reads as an absent turn;
        // any other failure is a rejection.
        if (response.StatusCode == HttpStatusCode.NotFound
            && ProblemDetailsBody.Of(body).Title == TurnClosure.NotFoundCode)
        {
            return TurnClosure.Absent(turnId);
        }

        throw Rejection("GET /turns/" + turnId, response.StatusCode, body);
    }

    internal async Task<HttpResponseMessage> SendAsync(Uri uri, CancellationToken ct)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", endpoint.Token);
        try
        {
            return await http.SendAsync(request, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new InstrumentException(
                14, $"conductor'a ulasilamadi ({endpoint.BaseAddress}): {ex.Message}");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new InstrumentException(
                14,
                $"conductor istegi zaman asimina ugradi ({endpoint.BaseAddress}, {http.Timeout.TotalSeconds:0} sn)");
        }
    }

    internal static InstrumentException Rejection(string what, HttpStatusCode status, string body)
    {
        (string code, string detail) = ProblemDetailsBody.Of(body);
        return new InstrumentException(
            ProblemDetailsBody.ExitCodeOf(status, code),
            $"{what} {(int)status}{ProblemDetailsBody.Suffix(code, detail)}");
    }
}

/// <summary>
/// One row of Loop's turns read surface, as the conductor returns it: the turn's
/// standing and the return evidence recorded for it.
/// </summary>
internal sealed record TurnObservation(
    string Id,
    string TaskRef,
    int? TaskNumber,
    int? PhaseNumber,
    string Standing,
    string ReturnStatus = null,
    string ReturnDetail = null,
    int? ReturnLine = null,
    LaneBuildObservation LaneBuild = null,
    IReadOnlyList<ReturnSignalObservation> Signals = null,
    string IssueRef = null,
    int? IssueWorkOrdinal = null)
{
    /// <summary>
    /// Whether the conductor recorded any signals for this turn; null and empty both
    /// mean none.
    /// </summary>
    public bool HasSignals => Signals is { Count: > 0 };
}

/// <summary>One return signal recorded for a turn.</summary>
internal sealed record ReturnSignalObservation(long Id, string Kind);
