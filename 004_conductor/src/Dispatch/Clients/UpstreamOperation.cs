/*
 * Runs an upstream call and turns its failures into upstream-kind ConductorException with the
 * given failure code: an already-typed upstream failure is re-coded with its status, code and
 * evidence kept, and a raw HttpRequestException gets a status and a gatewayResponse
 * classification. Other exceptions pass through unchanged.
 */
using System.Net.Http;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>upstream operation 境界での失敗の型付け。</summary>
/// <remarks>
/// upstream 側の生 <see cref="HttpRequestException"/> は境界で型付き失敗へまとめ、
/// 元の例外は内側の原因として保つ。応答の分類は <c>GatewayResponseClassifier</c> が担当する。
/// </remarks>
public static class UpstreamOperation
{
    public static async Task<T> RunAsync<T>(string failureCode, Func<Task<T>> call)
    {
        try
        {
            return await call();
        }
        catch (ConductorException ex) when (ex.Kind == ConductorErrorKind.Upstream)
        {
            // 既に upstream 失敗として型付けされている場合は failure code だけ付け替え、
            // 既存の証拠値は上書きしない。
            Dictionary<string, object?> evidence = new(StringComparer.Ordinal);
            if (ex.Extensions is not null)
            {
                // Existing extension entries are copied first, so the TryAdd calls below only fill
                // keys that are missing and never replace earlier evidence.
                foreach (KeyValuePair<string, object?> entry in ex.Extensions)
                    evidence[entry.Key] = entry.Value;
            }
            // Makes sure both evidence keys exist, set to null when absent, giving the same keys
            // as the HttpRequestException branch.
            evidence.TryAdd("gatewayResponse", null);
            evidence.TryAdd("gatewaySnippet", null);
            throw ConductorException.Upstream(
                failureCode, ex.Message, ex.UpstreamStatus, ex.UpstreamCode, ex, evidence);
        }
        catch (HttpRequestException ex)
        {
            // StatusCode is null when no response arrived, so the upstream status is null then; a
            // 503 response becomes status 503.
            throw ConductorException.Upstream(
                failureCode, ex.Message, ex.StatusCode is { } status ? (int)status : null, null, ex,
                ErrorParams.Of(("gatewayResponse", GatewayResponseClassifier.Of(ex).Code),
                    ("gatewaySnippet", null)));
        }
    }
}
