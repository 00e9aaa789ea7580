/*
 * Checks the URLs the issue client builds for listing and fetching issues. The fake gateway wraps
 * any result in a succeeded envelope, and each request's path and query are read back from Seen.
 */
using PriroTec.Conductor.Issues;

namespace PriroTec.Conductor.Tests.Issues;

public sealed class IssueClientTests
{
    private const string Detail = """{"issue":{"issueRef":"IS-7","title":"Giris","number":7,"linkedTaskRefs":["T0003"]},"criteria":[],"links":[]}""";

    private static (IssueClient Client, FakeHttp Gateway) Client(string result)
    {
        // The base address has no /api segment, so expected paths start at /agent-ops.
        var gateway = new FakeHttp((_, _) => FakeHttp.Json("{\"succeeded\":true,\"result\":" + result + "}"));
        return (new IssueClient(new HttpClient(gateway) { BaseAddress = new Uri("http://gateway.test/") }), gateway);
    }

    [Fact]
    public async Task Issues_ListPageCarriesFiltersAndLimit()
    {
        var (client, gateway) = Client("""{"items":[{"issueRef":"IS-7","title":"Giris","linkedTaskRefs":[]}],"total":4}""");

        var page = await client.ListIssuesPageAsync("demo", new IssueListFilters("delivered", null, true), 50);

        Assert.Equal(4, page.Total);
        Assert.Equal("IS-7", page.Items.Single().IssueRef);
        // The null middle filter is left out of the query, and limit is appended last.
        Assert.Equal("/agent-ops/issues/demo?progress=delivered&includeArchived=true&limit=50", gateway.Seen.Single().Request.RequestUri!.PathAndQuery);
    }

    [Theory]
    [InlineData(null, null, null, "IS-7", "/agent-ops/issues/demo/ref/IS-7")]
    [InlineData(null, null, null, "acme/web#7", "/agent-ops/issues/demo/issue?externalRef=acme%2Fweb%237")]
    [InlineData("github", 7, null, null, "/agent-ops/issues/demo/issue?source=github&number=7")]
    [InlineData(null, null, "jira:7", null, "/agent-ops/issues/demo/issue?externalRef=jira%3A7")]
    public async Task Issues_DetailIsAddressedByRefIdentityOrExternalRef(string? source, int? number, string? external, string? issueRef, string path)
    {
        var (client, gateway) = Client(Detail);

        // An issueRef like IS-7 goes into the /ref/ path, but acme/web#7 is sent as an escaped
        // externalRef query, as jira:7 is. A source with a number becomes two query fields.
        var detail = await client.GetIssueAsync("demo", new IssueAddress(source, number, external, issueRef));

        Assert.Equal(["T0003"], detail.Issue.LinkedTaskRefs);
        Assert.Equal(path, gateway.Seen.Single().Request.RequestUri!.PathAndQuery);
    }
}
