/*
 * Turns the JSON body of a GET /turns reply into an immutable snapshot of turn observations. Parse
 * deserializes the body into private DTO records, then refuses any paged reply that left rows
 * unread. It then checks required fields and maps each turn row, its return signals and any
 * handed-over rows into observation records. Shape problems raise InstrumentException with code
 * 16, and truncated reads raise it with code 17. The only shared state is the static serializer
 * options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Cli;

/// <summary>
/// <c>GET /turns</c> yanıtının parse edilmiş hali — her turun konumu ve durumu, uyarılar ve
/// isteğe bağlı olarak devredilen turlar.
/// </summary>
internal sealed record TurnsSnapshot(
    IReadOnlyList<TurnObservation> Turns,
    IReadOnlyList<string> Warnings,
    string? CoordinatorResolution = null,
    IReadOnlyList<HandedOverObservation>? HandedOver = null)
{
    /// <summary>
    /// Web defaults bind camelCase JSON names case-insensitively, so "turns" fills Turns; one
    /// static instance serves every Parse call.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The nullable members stay null when their JSON keys are absent, so deserialization itself
    /// never fails for those; Parse decides what is required.
    /// </summary>
    private sealed record ReportDto(
        List<TurnDto> Turns,
        List<string>? Warnings,
        string? CoordinatorResolution,
        PageDto? Page,
        List<HandedOverDto>? HandedOverTurns);

    private sealed record PageDto(List<GroupDto>? Groups, int Total, int Limit, int? NextOffset);

    private sealed record GroupDto(string Key, int Total, int? NextOffset);

    private sealed record TurnDto(
        string Id,
        string? TaskRef,
        int? TaskNumber,
        int? PhaseNumber,
        string Standing,
        DeliveryDto? ReturnDelivery,
        LaneBuildDto? LaneBuild,
        List<SignalDto>? ReturnSignals,
        string? IssueRef,
        int? IssueWorkOrdinal);

    private sealed record DeliveryDto(string? Status, string? Detail, int? Line);

    private sealed record LaneBuildDto(string? JobId, string Status, string? Outcome, string? Read);

    private sealed record SignalDto(long? Id, string Kind);

    private sealed record HandedOverDto(
        string DispatchId,
        string CoordinatorAddress,
        DateTimeOffset? HandedOverAt,
        string? Record,
        string? Reason);

    /// <summary>
    /// Verilen JSON gövdesini ayrıştırır; kırpılmış bir sayfa ya da eksik alanlar bir
    /// <see cref="InstrumentException"/> ile reddedilir.
    /// </summary>
    public static TurnsSnapshot Parse(string body)
    {
        // The catch covers only JsonException, so malformed JSON becomes code 16.
        ReportDto? report;
        try
        {
            report = JsonSerializer.Deserialize<ReportDto>(body, Json);
        }
        catch (JsonException ex)
        {
            throw Unexpected($"GET /turns yaniti cozulemedi ({ex.Message})");
        }

        // A body of literal null yields a null report, and a reply without the turns key yields
        // null Turns; both are shape errors.
        if (report?.Turns is null)
            throw Unexpected("GET /turns yaniti 'turns' dizisi tasimiyor");

        if (report.Page is { } page)
        {
            // A group with a NextOffset has more cards than this page carried; for example, Key
            // "A", Total 40 and NextOffset 20 becomes "A (40 kart)".
            var suppressed = (page.Groups ?? [])
                .Where(g => g.NextOffset is not null)
                .Select(g => $"{g.Key} ({g.Total} kart)")
                .ToList();

            // Any leftover offset means the read is partial, so the whole parse fails rather than
            // returning an incomplete snapshot.
            if (page.NextOffset is not null || suppressed.Count > 0)
            {
                const int InstrumentationProblem = 17;

                // A top-level offset takes precedence in the message; with Total 12 and Limit 10
                // it reports that 10 of 12 coordinator groups came back.
                var notFollowed = page.NextOffset is not null
                    ? $"{page.Total} koordinator grubundan {page.Limit}'i dondu"
                    : "kart sayfasini asan grup: " + string.Join(", ", suppressed);
                throw new InstrumentException(
                    InstrumentationProblem, $"GET /turns okumasi kirpildi: {notFollowed}");
            }
        }

        var turns = new List<TurnObservation>(report.Turns.Count);
        foreach (var row in report.Turns)
        {
            // The null-conditional on row also rejects null elements inside the turns array.
            if (string.IsNullOrWhiteSpace(row?.Id) || string.IsNullOrWhiteSpace(row.Standing))
                throw Unexpected("GET /turns satiri 'id' ya da 'standing' tasimiyor");

            // ReturnDelivery is flattened into three nullable values, all null when the delivery
            // object is missing.
            turns.Add(new TurnObservation(
                row.Id,
                row.TaskRef,
                row.TaskNumber,
                row.PhaseNumber,
                row.Standing,
                row.ReturnDelivery?.Status,
                row.ReturnDelivery?.Detail,
                row.ReturnDelivery?.Line,
                row.LaneBuild is { } laneBuild
                    ? new LaneBuildObservation(
                        laneBuild.JobId, laneBuild.Status, laneBuild.Outcome, laneBuild.Read)
                    : null,
                Signals(row),
                row.IssueRef,
                row.IssueWorkOrdinal));
        }

        // Missing warnings become an empty list, while a missing handed-over list stays null, so
        // callers can tell "not reported" from "none".
        return new TurnsSnapshot(turns, report.Warnings ?? [], report.CoordinatorResolution, ReadHandedOver(report));
    }

    private static List<HandedOverObservation>? ReadHandedOver(ReportDto report)
    {
        // Null is passed through unchanged, and an empty array becomes an empty list.
        if (report.HandedOverTurns is null)
            return null;

        var observations = new List<HandedOverObservation>(report.HandedOverTurns.Count);
        foreach (var row in report.HandedOverTurns)
        {
            // The pattern both rejects a missing timestamp and binds its non-null value for the
            // constructor below.
            if (string.IsNullOrWhiteSpace(row?.DispatchId)
                || string.IsNullOrWhiteSpace(row.CoordinatorAddress)
                || row.HandedOverAt is not { } handedOverAt)
            {
                throw Unexpected(
                    "GET /turns devredilen turu 'dispatchId', 'coordinatorAddress' ya da 'handedOverAt' tasimiyor");
            }

            observations.Add(new HandedOverObservation(
                row.DispatchId, row.CoordinatorAddress, handedOverAt, row.Record, row.Reason));
        }

        return observations;
    }

    private static List<ReturnSignalObservation>? Signals(TurnDto row)
    {
        if (row.ReturnSignals is null)
            return null;

        var observations = new List<ReturnSignalObservation>(row.ReturnSignals.Count);
        foreach (var signal in row.ReturnSignals)
        {
            // Id is nullable in the DTO, so the pattern unwraps it; a null signal element also
            // fails here.
            if (signal?.Id is not { } id || string.IsNullOrWhiteSpace(signal.Kind))
                throw Unexpected(
                    $"GET /turns satiri '{row.Id}' id ya da kind tasimayan donus sinyali iceriyor");

            observations.Add(new ReturnSignalObservation(id, signal.Kind));
        }

        return observations;
    }

    /// <summary>Okunan yanıtın beklenen şekle girmemesi.</summary>
    private static InstrumentException Unexpected(string message) =>
        new(16, message);
}
