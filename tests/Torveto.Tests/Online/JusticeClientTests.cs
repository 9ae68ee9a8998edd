/*
 * The court portal client against a handler that answers as the portal would: the whole job,
 * the page rules, token refresh and the mapping of refusals.
 */
using System.Net;
using Torveto.Local.Online;

namespace Torveto.Tests.Online;

/// <summary>
/// Every test gives JusticeClient a StubHandler, using either PortalAnswer's portal behaviour or
/// one fixed reply. It then checks the mapped records, the number of list requests seen, or the
/// exception thrown. The client is built from a bare token or from JusticeCredentials with a
/// refresh token, plus a flag that limits case listing to the first page.
/// </summary>
public sealed class JusticeClientTests
{
    [Fact]
    public async Task ReadsUserAllCasePagesDocumentsAndDownload()
    {
        // The client's token tok matches PortalAnswer's default, so every request passes the
        // bearer check.
        var handler = new StubHandler(request => StubHandler.PortalAnswer(request));
        using var client = new JusticeClient("tok", false, handler);

        var user = await client.GetUserAsync();
        var cases = await client.GetCasesAsync();
        var documents = await client.GetDocumentsAsync(5);
        using var file = new MemoryStream();
        await client.DownloadAsync(5, "g-1", file);

        Assert.Equal(new JusticeUser(7, "Ján Novák"), user);
        Assert.Equal(120, cases.Total);
        // 120 cases in pages of 50 arrive as 50, 50 and 20. The ids must come back in order from 1
        // to 120, with no gaps or repeats.
        Assert.Equal(Enumerable.Range(1, 120).Select(id => (long)id), cases.Items.Select(item => item.Id));
        Assert.Equal((false, 50), (cases.FirstPageOnly, cases.FirstPageCount));
        Assert.Equal("Okresný súd", cases.Items[0].CourtName);
        Assert.Equal(("g-1", 3L), (documents.Items.Single().DownloadId, documents.Items.Single().Size!.Value));
        Assert.Equal(new byte[] { 1, 2, 3 }, file.ToArray());
        // Exactly three list requests are expected, for pages 0, 1 and 2; any extra page request
        // would fail this.
        Assert.Equal(3, handler.Seen.Count(seen => seen.Contains("/api/spisy?")));
    }

    [Fact]
    public async Task FirstPageModeStopsAfterOnePage()
    {
        var handler = new StubHandler(request => StubHandler.PortalAnswer(request));
        using var client = new JusticeClient("tok", true, handler);

        var cases = await client.GetCasesAsync();

        // With the flag set, only the first page of 50 is kept, while Total still reports the
        // portal's 120.
        Assert.Equal((50, 120L, true), (cases.Items.Count, cases.Total, cases.FirstPageOnly));
    }

    /// <summary>
    /// Each page breaks one rule: an empty list while totalCount says 3, a list without pageParams,
    /// and a case id of 0.
    /// </summary>
    [Theory]
    [InlineData("""{"spisy":[],"pageParams":{"totalCount":3}}""")]
    [InlineData("""{"spisy":[{"id":1,"spisovaZnacka":"X"}]}""")]
    [InlineData("""{"spisy":[{"id":0,"spisovaZnacka":"X"}],"pageParams":{"totalCount":1}}""")]
    public async Task RefusesListsThatBreakThePageRules(string page)
    {
        using var client = new JusticeClient("tok", false, new StubHandler(_ => StubHandler.Json(page)));

        await Assert.ThrowsAsync<InvalidDataException>(() => client.GetCasesAsync());
    }

    [Fact]
    public async Task RefusesDocumentsOfAnotherCase()
    {
        // The documents come back labelled as case 6 for a request about case 5.
        using var client = new JusticeClient("tok", false, new StubHandler(_ =>
            StubHandler.Json("""{"dokumenty":[{"spisId":6,"downloadGuid":"g"}],"pageParams":{"totalCount":1}}""")));

        await Assert.ThrowsAsync<InvalidDataException>(() => client.GetDocumentsAsync(5));
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized)]
    [InlineData(HttpStatusCode.Forbidden)]
    public async Task PortalRefusalIsUnauthorizedAccess(HttpStatusCode status)
    {
        using var client = new JusticeClient("tok", false, new StubHandler(_ => new HttpResponseMessage(status)));

        // Both a JSON call and a download must turn 401 and 403 into UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => client.GetUserAsync());
        using var file = new MemoryStream();
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => client.DownloadAsync(5, "g-1", file));
    }

    [Fact]
    public async Task RefreshTradesTheRefreshTokenAndARefusalEndsTheSession()
    {
        // Counts token requests: the first succeeds with refresh token r2, and every later one
        // gets invalid_grant with 400.
        var refusals = 0;
        // Holds the form body of the latest token request, so the assertions can check which
        // refresh token was sent.
        string? form = null;
        var handler = new StubHandler(request =>
        {
            // Portal calls are checked against new-access, so GetUserAsync succeeds only if the
            // refresh replaced old-access.
            if (!request.RequestUri!.AbsolutePath.EndsWith("/openid-connect/token")) return StubHandler.PortalAnswer(request, "new-access");
            form = request.Content!.ReadAsStringAsync().Result;
            return refusals++ == 0
                ? StubHandler.Json("""{"access_token":"new-access","refresh_token":"r2","expires_in":300}""")
                : StubHandler.Json("""{"error":"invalid_grant"}""", HttpStatusCode.BadRequest);
        });
        using var client = new JusticeClient(new JusticeCredentials("old-access", "r1", 3600), false, handler);

        await client.RefreshNowAsync();
        Assert.Equal(7, (await client.GetUserAsync()).Id);
        Assert.Equal("grant_type=refresh_token&refresh_token=r1", form);
        Assert.False(client.SessionExpired);

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => client.RefreshNowAsync());
        // The second refresh must send the rotated r2. Its refusal must both throw and mark the
        // session expired.
        Assert.Contains("refresh_token=r2", form);
        Assert.True(client.SessionExpired);
    }
}
