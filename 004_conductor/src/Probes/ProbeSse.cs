using System.Text.Json;

namespace PriroTec.Conductor.Probes;

/// <summary>여라드 진행의 SSE 계약 — <c>event: probe</c> + <c>data:</c> 이벤트 JSON. 서버와 같은 model .cs를 공유한다.</summary>
public static class ProbeSse
{
    public const string EventType = "probe";

    // INV-2 직렬화 등가 — 본문 JsonSerializer.Serialize<T>와 바이트 단위로 동일.
    public static string Frame(ProbeEvent ev) =>
        $"event: {EventType}\ndata: {JsonSerializer.Serialize(ev, Json)}\n\n";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
