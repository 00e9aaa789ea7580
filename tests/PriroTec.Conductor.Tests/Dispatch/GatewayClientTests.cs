/*
 * Checks the gateway clients against FakeHttp. The lane PAT minter must lease a child token using
 * a parent token from a stub source. The task server client must accept only JSON result
 * envelopes. Each request is inspected afterwards through the handler's Seen list.
 */
using System.Net;
using System.Text;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Errors;
using PriroTec.Pat.Lease;

namespace PriroTec.Conductor.Tests.Dispatch;

public class GatewayClientTests
{
    /// <summary>
    /// Parent source with one organization, "acme", holding a parent token only for role "dev". Its
    /// 600 appears as ttlSeconds in the lease request body.
    /// </summary>
    private sealed class Parents : IPatParentsSource
    {
        public bool Exists => true;

        public PatParentsConfig Load() => new(new Dictionary<string, IReadOnlyDictionary<string, string>>
        {
            ["acme"] = new Dictionary<string, string> { ["dev"] = "ts_pat_v1_parent" },
        }, 600);
    }

    [Fact]
    public async Task Lane_pat_is_leased_with_the_parent_and_revoked_through_the_lease()
    {
        // Any path ending in /revoke reports revoked false, and every other request gets a lease
        // result with the child token and key k1.
        var handler = new FakeHttp((request, _) => request.RequestUri!.AbsolutePath.EndsWith("/revoke")
            ? FakeHttp.Json("""{"succeeded":true,"result":{"revoked":false}}""")
            : FakeHttp.Json("""{"succeeded":true,"result":{"token":"ts_pat_v1_child","keyId":"k1","expiresAt":null}}"""));
        var minter = new DispatchPatMinter(new PatLeaseClient(new HttpClient(handler) { BaseAddress = new Uri("http://gateway.test/api/") }), new Parents());

        var lease = await minter.MintAsync("acme", "lane-1", "dev", CancellationToken.None);

        Assert.Equal(("ts_pat_v1_child", "k1"), (lease!.Token, lease.KeyId));
        Assert.Equal("/api/identity/pat/lease", handler.Seen[0].Request.RequestUri!.AbsolutePath);
        Assert.Equal("Bearer ts_pat_v1_parent", handler.Seen[0].Request.Headers.Authorization!.ToString());
        Assert.Contains("\"ttlSeconds\":600", handler.Seen[0].Body);
        // The revoke reply said revoked false, which the lease surfaces as AlreadyRevoked true.
        Assert.True((await lease.RevokeNowAsync()).AlreadyRevoked);
        // No parent token is configured for role "review", so minting returns null.
        Assert.Null(await minter.MintAsync("acme", "lane-1", "review", CancellationToken.None));
    }

    // Gateway yaniti: zarf acilir; HTML ya da zarf olmayan govde gecerli sanilmaz.
    [Theory]
    [InlineData(200, "application/json", """{"succeeded":true,"result":[{"number":1,"name":"a","role":"dev","status":"open","hasCheckpoint":false,"scope":"s","workType":"w","stack":"x"}]}""", null)]
    [InlineData(200, "text/html", "<html>login</html>", "gateway.response.html")]
    [InlineData(200, "application/json", """{"data":[]}""", "gateway.response.not.envelope")]
    [InlineData(401, "application/json", """{"succeeded":false,"message":"no"}""", "gateway.response.unauthorized")]
    public async Task Task_server_reads_only_envelopes(int status, string mediaType, string body, string? failure)
    {
        var handler = new FakeHttp((_, _) => new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8, mediaType) });
        var client = new TaskServerClient(new HttpClient(handler) { BaseAddress = new Uri("http://gateway.test/api/") });

        if (failure is null)
        {
            var phases = await client.ListPhasesAsync("T#13");
            Assert.Equal("dev", Assert.Single(phases).Role);
            // The ref T#13 is percent-encoded as T%2313 inside the path segment.
            Assert.Equal("/api/agent-ops/tasks/T%2313/phases", handler.Seen[0].Request.RequestUri!.AbsolutePath);
            return;
        }
        // The failing rows use the numeric overload. The failure kind is read from the exception's
        // gatewayResponse extension.
        var error = await Assert.ThrowsAsync<ConductorException>(() => client.ListPhasesAsync(13));
        Assert.Equal(failure, error.Extensions!["gatewayResponse"]);
    }
}
