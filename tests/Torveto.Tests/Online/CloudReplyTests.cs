/*
 * Pairing and cloud clients against handlers that answer as their services would, and refuse
 * answers whose shape, account or ids differ from what was asked.
 */
using System.Net;
using Torveto.Local.Licensing;
using Torveto.Local.Online;

namespace Torveto.Tests.Online;

/// <summary>
/// Each test builds one client over a StubHandler whose function picks a canned reply by request
/// path, query or call count. It then asserts either the parsed result or how the client refuses a
/// reply that is off. The clients take the handler in their constructor, so no request leaves the
/// process. State that spans calls lives only in counters captured by the handler functions and in
/// a MemoryCheckpoint. Bad bodies are expected as InvalidDataException, 401 and 403 as
/// CloudAccessException and CloudPermissionException, and the entitlement client is expected to
/// report statuses rather than throw.
/// </summary>
public sealed class CloudReplyTests
{
    /// <summary>
    /// The value is base64 with '=' padding, so the expected login URI escapes it with
    /// Uri.EscapeDataString to match the h parameter.
    /// </summary>
    private const string Hash = "q83vEjRWeJCrze8SNFZ4kKvN7xI0VniQq83vEjRWeJA=";
    /// <summary>
    /// Thirty-two zero bytes in base64; the confirmed poll's AccessToken must equal it exactly.
    /// </summary>
    private static readonly string Token = Convert.ToBase64String(new byte[32]);
    /// <summary>
    /// The handlers never look at the host, so only the path and query of each request decide which
    /// answer is given.
    /// </summary>
    private static readonly Uri Origin = new("https://cloud.example/");

    [Fact]
    public async Task LegacyPairingStartsPollsAndConfirms()
    {
        // Counts polls: the first poll gets Pending and every later one gets Confirmed, so
        // swapping the two PollAsync calls would break the assertions.
        var polls = 0;
        // Any path ending in /start gets the device code, and every other request is answered as a
        // poll.
        using var client = new LegacyDesktopPairingClient(new StubHandler(request => request.RequestUri!.AbsolutePath.EndsWith("/start")
            ? StubHandler.Json("""{"deviceCode":"ABCD-1234","expiresAtUtc":"2099-01-01T00:00:00Z"}""")
            : polls++ == 0 ? StubHandler.Json("""{"status":"Pending"}""")
            : StubHandler.Json($$"""{"status":"Confirmed","accessToken":"{{Token}}","expiresAtUtc":"2099-01-01T00:00:00Z"}""")));

        var attempt = await client.StartForInstallationAsync(Hash);
        var pending = await client.PollAsync(attempt);
        var confirmed = await client.PollAsync(attempt);

        // The expected URI is built from the device code and the escaped hash; no other part of
        // the start reply is used.
        Assert.Equal("https://pairing-web.example/desktop-pair?code=ABCD-1234&h=" + Uri.EscapeDataString(Hash), attempt.LoginUri.AbsoluteUri);
        Assert.Equal((LegacyDesktopPairingStatus.Pending, LegacyDesktopPairingStatus.Confirmed, Token), (pending.Status, confirmed.Status, confirmed.AccessToken));
        // A third poll on an attempt that is already confirmed must throw
        // InvalidOperationException instead of asking the server again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.PollAsync(attempt));
    }

    /// <summary>
    /// Each reply breaks the good start answer in one way. The first has a lowercase device code.
    /// The second has an expiry of 02:00+02:00, the same instant as 00:00Z, so only its form
    /// differs. The third repeats the deviceCode key, and the last is an array instead of an
    /// object.
    /// </summary>
    [Theory]
    [InlineData("""{"deviceCode":"abcd-1234","expiresAtUtc":"2099-01-01T00:00:00Z"}""")]
    [InlineData("""{"deviceCode":"ABCD-1234","expiresAtUtc":"2099-01-01T02:00:00+02:00"}""")]
    [InlineData("""{"deviceCode":"ABCD-1234","deviceCode":"EFGH-5678","expiresAtUtc":"2099-01-01T00:00:00Z"}""")]
    [InlineData("""["ABCD-1234"]""")]
    public async Task LegacyPairingRefusesMalformedStart(string reply)
    {
        using var client = new LegacyDesktopPairingClient(new StubHandler(_ => StubHandler.Json(reply)));

        await Assert.ThrowsAsync<InvalidDataException>(() => client.StartForInstallationAsync(Hash));
    }

    [Fact]
    public async Task PairingRefusesAnAuthorizationForAnotherInstallation()
    {
        // Start gives userCode WXYZ-9876 with a 5-second interval, and every poll says authorized
        // for installation other, not the inst-1 the test starts with.
        using var client = new PairingClient(Origin, new Uri("https://cloud.example/pair"), TimeSpan.FromSeconds(5), new StubHandler(request =>
            request.RequestUri!.AbsolutePath.EndsWith("/start")
                ? StubHandler.Json("""{"deviceCode":"dev-1","userCode":"WXYZ-9876","expiresAtUtc":"2099-01-01T00:00:00Z","intervalSeconds":5}""")
                : StubHandler.Json("""{"status":"authorized","installation":"other","issuer":"https://cloud.example","subject":"s","accessToken":"t","expiresAtUtc":"2099-01-01T00:00:00Z"}""")));

        var attempt = await client.StartAsync("inst-1");

        // The verification URI is the pairing page passed to the constructor, with the user code
        // rather than the device code as code.
        Assert.Equal(("https://cloud.example/pair?code=WXYZ-9876", 5), (attempt.VerificationUri.AbsoluteUri, attempt.IntervalSeconds));
        // The poll answer is otherwise complete, so the only thing that can make PollAsync throw
        // here is the foreign installation.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.PollAsync(attempt));
    }

    [Fact]
    public async Task HistoryRefusesAnotherThreadOrProject()
    {
        var project = Guid.NewGuid();
        // thread is made with project, while foreign is made with a fresh project id, so it
        // matches neither the thread nor the project the calls ask about.
        var thread = LocalCloudThreadId.Create(project, Guid.NewGuid());
        var foreign = LocalCloudThreadId.Create(Guid.NewGuid(), Guid.NewGuid());
        var session = new LocalCloudSession("access-1", DateTimeOffset.UtcNow.AddHours(1));
        // Requests with a query string get a list row with the right projectId but the foreign
        // thread id. All other requests get a read answer for the foreign thread.
        using var client = new LocalCloudHistoryClient(Origin, new StubHandler(request => request.RequestUri!.Query.Length > 0
            ? StubHandler.Json($$"""{"threads":[{"threadId":"{{foreign}}","projectId":"{{project}}","chatId":"{{Guid.NewGuid()}}","title":"x"}]}""")
            : StubHandler.Json($$"""{"threadId":"{{foreign}}","messages":[]}""")));

        await Assert.ThrowsAsync<InvalidDataException>(() => client.ReadAsync(session, project, thread, default));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.ListAsync(session, project, null, default));
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, typeof(CloudAccessException))]
    [InlineData(HttpStatusCode.Forbidden, typeof(CloudPermissionException))]
    public async Task CloudRefusalsAreTold(HttpStatusCode status, Type expected)
    {
        var session = new LocalCloudSession("access-1", DateTimeOffset.UtcNow.AddHours(1));
        using var history = new LocalCloudHistoryClient(Origin, new StubHandler(_ => new HttpResponseMessage(status)));
        using var projects = new LocalCloudProjectClient(Origin, new StubHandler(_ => new HttpResponseMessage(status)));

        // Record.ExceptionAsync gives null when nothing is thrown, so IsType also fails when a
        // refusal is swallowed. IsType demands the exact type, not a subclass.
        Assert.IsType(expected, await Record.ExceptionAsync(() => history.ListDevicesAsync(session, default)));
        Assert.IsType(expected, await Record.ExceptionAsync(() => projects.GetAsync(session, Guid.NewGuid(), Guid.NewGuid(), default)));
    }

    /// <summary>
    /// One case has only a foreign owner and the other only an unknown field, so each rule is
    /// checked on its own.
    /// </summary>
    [Theory]
    [InlineData(false, "")]
    [InlineData(true, ",\"extra\":1")]
    public async Task ProjectsRefuseAnotherOwnerOrUnknownFields(bool sameOwner, string extra)
    {
        var owner = Guid.NewGuid();
        var project = Guid.NewGuid();
        var session = new LocalCloudSession("access-1", DateTimeOffset.UtcNow.AddHours(1));
        using var client = new LocalCloudProjectClient(Origin, new StubHandler(_ => StubHandler.Json(
            $$"""{"ownerId":"{{(sameOwner ? owner : Guid.NewGuid())}}","projectId":"{{project}}","name":"Spis","mode":3,"createdAtUtc":"2025-01-01T00:00:00Z"{{extra}}}""")));

        await Assert.ThrowsAsync<InvalidDataException>(() => client.GetAsync(session, owner, project, default));
    }

    [Fact]
    public async Task AccountClientRefusesForeignAccountsAndUnverifiableEntitlements()
    {
        // The checkpoint starts empty, and the final assertion checks that a refused issue leaves
        // it unset.
        var checkpoint = new MemoryCheckpoint();
        var expected = new ExpectedEntitlement("https://cloud.example", "subject-1", "TorvetoLocal", "inst-1");
        var payload = Convert.ToBase64String("""{"version":1}"""u8.ToArray());
        // Routing is by path. Identity answers with another issuer, profile answers with another
        // subject, and every other path, the issue call included, answers with an envelope under
        // key-1.
        using var client = new OnlineEntitlementClient(Origin, TimeSpan.FromSeconds(5), new StubHandler(request => request.RequestUri!.AbsolutePath switch
        {
            "/api/local/v2/identity" => StubHandler.Json("""{"issuer":"https://other.example","subject":"subject-1"}"""),
            "/api/local/v2/profile" => StubHandler.Json("""{"issuer":"https://cloud.example","subject":"subject-2"}"""),
            _ => StubHandler.Json($$"""{"keyId":"key-1","payload":"{{payload}}","signature":"AAAA"}""")
        }));

        var identity = await client.ResolveIdentityAsync("proof", "https://cloud.example", default);
        var profile = await client.ReadProfileAsync("proof", expected, default);
        // The key map is empty, so key-1 cannot be found. The test expects this to surface as
        // InvalidResponse carrying UnknownKeyId, with no entitlement.
        var issued = await client.IssueAsync("proof", expected, new Dictionary<string, string>(), checkpoint, default);

        Assert.Equal(TorvetoIdentityStatus.UnexpectedResponse, identity.Status);
        Assert.Equal(TorvetoIdentityStatus.UnexpectedResponse, profile.Status);
        Assert.Equal((OnlineEntitlementStatus.InvalidResponse, EntitlementStatus.UnknownKeyId), (issued.Status, issued.VerificationStatus));
        Assert.Null(issued.Entitlement);
        Assert.Null(checkpoint.Read());
    }

    /// <summary>
    /// 403 must map to Rejected and 503 to Unavailable, and neither may carry an entitlement.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Forbidden, OnlineEntitlementStatus.Rejected)]
    [InlineData(HttpStatusCode.ServiceUnavailable, OnlineEntitlementStatus.Unavailable)]
    public async Task EntitlementRefusalIsNotAnEntitlement(HttpStatusCode status, OnlineEntitlementStatus expected)
    {
        using var client = new OnlineEntitlementClient(Origin, TimeSpan.FromSeconds(5), new StubHandler(_ => new HttpResponseMessage(status)));

        var issued = await client.IssueAsync("proof", new("i", "s", "TorvetoLocal", "inst"), new Dictionary<string, string>(), new MemoryCheckpoint(), default);

        Assert.Equal(expected, issued.Status);
        Assert.Null(issued.Entitlement);
    }
}

/// <summary>A clock checkpoint kept in memory.</summary>
internal sealed class MemoryCheckpoint : IClockCheckpoint
{
    /// <summary>
    /// Null until Advance is first called. Advance overwrites it with whatever time it gets,
    /// earlier or later, with no ordering check.
    /// </summary>
    private DateTimeOffset? last;
    public DateTimeOffset? Read() => last;
    public void Advance(DateTimeOffset time) => last = time;
}
