using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Sandbox;

/// <summary>
/// Is gorunumunu <c>part</c> istegine gore kurar. Varsayilan gorunum boyutlari,
/// sinirli basarisiz cagri listesini ve tavanin altindaki result govdesini doner;
/// result/denetim govdesi <c>part</c> ile acikca istendiginde sayfalanarak gider.
/// </summary>
public static class SandboxJobViews
{
    /// <summary>Varsayilan gorunumdeki basarisiz cagri ornegi ust siniri.</summary>
    public const int FailedCallsMax = 20;

    /// <summary>Denetim sayfasi capi vermezse sayfadaki cagri sayisi.</summary>
    public const int AuditPageDefaultLimit = 100;

    public const string PartResult = "result";
    public const string PartAudit = "audit";

    /// <summary>
    /// <c>part</c> verilmemis gorunum. Denetimin ilk <see cref="FailedCallsMax"/>
    /// basarisiz cagrisi <c>failed_calls</c> olarak ayrica doner; ozetteki toplam daha
    /// buyukse <c>failed_calls_truncated</c> isaretlenir. <c>result</c> inline tavanin
    /// altindaysa inline girer; ustundeyse yerini bildiren bir bilgi satiri doner.
    /// </summary>
    public static SandboxJobView Default(SandboxJobRecord record, long inlineMaxBytes)
    {
        var body = Parse(record);
        var shown = record.Summary?.McpFailed ?? 0;
        var failed = FailedCalls(body);
        JsonElement? result = null;
        SandboxResultOmitted? omitted = null;
        if (record.ResultBytes is not null && record.ResultBody is null)
        {
            omitted = new SandboxResultOmitted("body.not.stored", null, null, null);
        }
        else if (body is not null && body.ContainsKey(PartResult))
        {
            var compact = Compact(body[PartResult]);
            var bytes = Encoding.UTF8.GetByteCount(compact);
            if (bytes <= inlineMaxBytes)
            {
                result = Element(body[PartResult]!);
            }
            else
            {
                omitted = new SandboxResultOmitted(
                    "inline.cap",
                    bytes,
                    inlineMaxBytes,
                    $"read_sandbox_result(job_id='{record.Id}', part='result')");
            }
        }

        return Project(record, body, null) with
        {
            FailedCalls = failed,
            FailedCallsTruncated = failed.Count < shown,
            Result = result,
            ResultOmitted = omitted,
        };
    }

    /// <summary>
    /// Istenen result dilimi: sikistirilmis JSON dizgesinin ham parcasi.
    /// Siniri asan dilim dizgenin sonuna kirpilir, cagri hata vermez.
    /// </summary>
    public static SandboxJobView ResultPart(SandboxJobRecord record, int offset, int limit)
    {
        var body = Parse(record);
        var compact = body is not null && body.ContainsKey(PartResult)
            ? Compact(body[PartResult])
            : string.Empty;
        var start = Math.Min(offset, compact.Length);
        var end = (int)Math.Min((long)start + limit, compact.Length);
        return Project(record, body, PartResult) with
        {
            ResultWindow = new SandboxResultWindow(
                offset,
                limit,
                end - start,
                compact.Length,
                end < compact.Length ? end : null,
                compact[start..end]),
        };
    }

    /// <summary>
    /// Denetimin ham cagri gecmisi sayfasi.
    /// Cagri yoksa <c>mcp_calls</c> alani hic olmayabilir.
    /// </summary>
    public static SandboxJobView AuditPage(SandboxJobRecord record, int offset, int limit)
    {
        var body = Parse(record);
        var calls = body?[PartAudit]?["mcp_calls"] as JsonArray;
        var total = calls?.Count ?? 0;
        var start = Math.Min(offset, total);
        var end = (int)Math.Min((long)start + limit, total);
        var page = new List<JsonElement>(end - start);
        for (var i = start; i < end; i++)
        {
            page.Add(Element(calls![i]!));
        }

        return Project(record, body, PartAudit) with
        {
            AuditPage = new SandboxAuditPage(
                offset,
                limit,
                page.Count,
                total,
                end < total ? end : null,
                page),
        };
    }

    private static SandboxJobView Project(
        SandboxJobRecord r,
        JsonObject? body,
        string? part)
    {
        return new SandboxJobView(
            r.Id,
            r.Caller,
            r.JobName,
            r.Status,
            r.QueuedAt,
            r.StartedAt,
            r.FinishedAt,
            r.Outcome,
            r.Class,
            r.Code,
            r.Note,
            r.ExitCode,
            r.Summary,
            Sections(r, body),
            part,
            null,
            null,
            null,
            null,
            null,
            null,
            r.OutputTail,
            r.Image,
            r.PartialWritePossible,
            r.ServiceRestartedAt,
            null);
    }

    private static SandboxJobSections? Sections(SandboxJobRecord record, JsonObject? body)
    {
        if (record.ResultBytes is not { } resultBytes)
        {
            return null;
        }

        return new SandboxJobSections(
            resultBytes,
            record.ResultBody is not null,
            body is not null && body.ContainsKey(PartResult)
                ? Encoding.UTF8.GetByteCount(Compact(body[PartResult]!))
                : null,
            body is not null && body.ContainsKey(PartAudit)
                ? Encoding.UTF8.GetByteCount(Compact(body[PartAudit]!))
                : null,
            record.Summary?.McpCalls);
    }

    private static List<SandboxFailedCall> FailedCalls(JsonObject? body)
    {
        var calls = new List<SandboxFailedCall>();
        if (body?[PartAudit]?["mcp_calls"] is not JsonArray array)
        {
            return calls;
        }

        for (var i = 0; i < array.Count && calls.Count < FailedCallsMax; i++)
        {
            var node = array[i];
            if (node?["succeeded"] is JsonValue flag
                && flag.TryGetValue<bool>(out var succeeded)
                && !succeeded)
            {
                calls.Add(new SandboxFailedCall(i, Text(node["server"]), Text(node["tool"]), Text(node["code"])));
            }
        }

        return calls;
    }

    /// <summary>
    /// Govde hic yazilmamis ya da ayristirilamaz kayitta null — cagri bunu
    /// govdesiz bir is olarak gorur.
    /// </summary>
    private static JsonObject? Parse(SandboxJobRecord record)
    {
        var json = record.ResultBody;
        if (json is null)
        {
            return null;
        }

        try
        {
            return JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Bildirilen boyut baytlari bu sikistirma biciminin dizgesine aittir; gorunume
    /// girerken her alan yeni satirsiz ama ASCII disi harfleri oldugu gibi gecen bu
    /// bicimde uretilir.
    /// </summary>
    private static readonly JsonSerializerOptions CompactOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private static string Compact(JsonNode? node) => node is null ? "null" : node.ToJsonString(CompactOptions);

    private static JsonElement Element(JsonNode node) => JsonSerializer.SerializeToElement(node, CompactOptions);

    private static string? Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}
