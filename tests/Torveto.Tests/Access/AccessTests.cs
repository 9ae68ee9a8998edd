/*
 * The licence decision and what rests on it: without a valid signed entitlement no product
 * access, no Windows session and no project; court sessions accept only ids from their own last
 * listings.
 */
using System.Text;
using Torveto.Local.Access;
using Torveto.Local.Identity;
using Torveto.Local.Identity.Sqlite;
using Torveto.Local.Licensing;
using Torveto.Local.Online;
using Torveto.Tests.Online;

namespace Torveto.Tests.Access;

/// <summary>
/// Checks that the product-access decision refuses a user whose stored entitlement is missing,
/// unreadable or not validly signed, and that the services built on it refuse that user too. The
/// constructor creates an identity store in a fresh temporary folder and pairs a Windows identity
/// with an account subject; Dispose deletes the folder. Offline builds the offline access decision
/// from a given stored text and clock checkpoint, with an empty dictionary and the shared issuer
/// and installation id. The court-session test runs against a stub HTTP handler.
/// </summary>
public sealed class AccessTests : IDisposable
{
    private const string Issuer = "https://account.example";
    private readonly string root = Directory.CreateTempSubdirectory("torveto-access-").FullName;
    private readonly IdentityStore identities;
    private readonly Guid user;
    private readonly ExternalIdentity windows = new(ExternalIdentityKinds.WindowsSidIssuer, "S-1-5-21-1000-2000-3000-1001");

    public AccessTests()
    {
        identities = IdentityStore.CreateNew(Path.Combine(root, "identity.sqlite"));
        // Pairing takes two steps, prepare then commit; the prepared user id must be non-null and
        // the commit must succeed, so tests start from an active, paired user.
        user = identities.PrepareVerifiedWindowsPairing(new(Issuer, "subject-1"), windows)!.Value;
        Assert.True(identities.CommitVerifiedWindowsPairing(user, new(Issuer, "subject-1"), windows));
    }

    /// <summary>
    /// Three refusal cases: nothing stored, text that is not JSON, and a text shaped like a signed
    /// envelope that the tests expect to be refused.
    /// </summary>
    public static TheoryData<string?> StoredEnvelopes => new()
    {
        null,
        "not json",
        """{"keyId":"key-1","payload":"eyJ2ZXJzaW9uIjoxfQ==","signature":"AAAA"}"""
    };

    [Theory]
    [MemberData(nameof(StoredEnvelopes))]
    public void OfflineAccessRefusesWithoutAValidEntitlement(string? stored)
    {
        var checkpoint = new MemoryCheckpoint();
        var access = Offline(stored, checkpoint);

        Assert.False(access.IsAllowed(user));
        Assert.Equal(EssAccessMode.None, access.EssMode(user));
        Assert.Null(access.EssAccount(user));
        // A refused decision must leave the clock checkpoint unwritten.
        Assert.Null(checkpoint.Read());
    }

    [Fact]
    public void ProtectedCheckpointWithoutOsProtectionMeansNoAccess()
    {
        var store = new ProtectedClockCheckpointStore(root, "inst-1");
        // Without operating-system protection the store throws on read, and access built on it
        // must still refuse.
        Assert.Throws<PlatformNotSupportedException>(() => store.Read());

        Assert.False(Offline("""{"keyId":"key-1","payload":"e30=","signature":"AAAA"}""", new ProtectedCheckpoint(store)).IsAllowed(user));
    }

    [Fact]
    public void SessionsAndProjectsRefuseAUserWithoutEntitlement()
    {
        var sessions = new SessionRegistry(TimeSpan.FromHours(1), 10);
        var access = Offline(null, new MemoryCheckpoint());
        var token = sessions.Issue(user, TimeSpan.FromMinutes(5));

        Assert.Equal(user, identities.FindActiveUser(windows.Issuer, windows.Subject));
        // Both services must refuse even though the user is active and holds a live session token.
        Assert.Throws<UnauthorizedAccessException>(() => new WindowsSessionService(sessions, identities, access, TimeSpan.FromMinutes(5)).StartFromVerifiedIdentity(windows));
        Assert.Throws<UnauthorizedAccessException>(() => new ProjectAccessService(sessions, identities, access).ListProjects(token));
    }

    [Fact]
    public async Task CourtSessionsServeOnlyIdsFromTheirOwnListings()
    {
        using var sessions = new JusticeSessions((token, trial) => new JusticeClient(token, trial, new StubHandler(request => StubHandler.PortalAnswer(request))));
        // Connecting with EssAccessMode.None is refused; with Full the stub's answer carries Id 7.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => sessions.ConnectAsync("local-1", "tok", EssAccessMode.None));
        Assert.Equal(7, (await sessions.ConnectAsync("local-1", "tok", EssAccessMode.Full)).Id);

        // Case 5 is refused before any listing; after the listing of 120 cases it is served, while
        // case 121, outside that listing, is refused.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => sessions.DocumentsAsync("local-1", 5));
        Assert.Equal(120, (await sessions.CasesAsync("local-1")).Items.Count);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => sessions.DocumentsAsync("local-1", 121));
        var document = (await sessions.DocumentsAsync("local-1", 5)).Items.Single();
        using var file = new MemoryStream();
        // A download id not taken from the document listing throws, and session local-2, never
        // connected, is refused.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => sessions.DownloadAsync("local-1", 5, "g-1", file));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => sessions.CasesAsync("local-2"));
        await sessions.DownloadAsync("local-1", 5, document.DownloadId, file);

        // The listing's download id is not g-1, and downloading with it writes bytes 1, 2, 3.
        Assert.NotEqual("g-1", document.DownloadId);
        Assert.Equal(new byte[] { 1, 2, 3 }, file.ToArray());
    }

    private OfflineProductAccess Offline(string? stored, IClockCheckpoint checkpoint)
        => new(identities, new Stored(stored), checkpoint, new Dictionary<string, string>(), Issuer, "inst-1");

    private sealed class Stored(string? text) : IStoredEntitlements
    {
        public byte[]? Read(Guid userId) => text is null ? null : Encoding.UTF8.GetBytes(text);
    }

    public void Dispose() => Directory.Delete(root, true);
}
