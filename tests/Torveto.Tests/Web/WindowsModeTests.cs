/*
 * Windows mode logic that is not bound to Windows: the package file beside the program (and the
 * licence public key it names) is validated before the host starts, legacy-test pairing starts
 * with its one set of test addresses, an update release is accepted only with a valid signature
 * over its exact fields, the /api gate asks for the session of X-Torveto-Session and gives a
 * handler's failures their answers (a missing project folder too), a court-portal original is
 * served from the local store, and a court-portal sign-in whose browser cannot start ends with its
 * message.
 */
extern alias web;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.DependencyInjection;
using Torveto.Local.Access;
using Torveto.Local.Identity;
using Torveto.Local.Identity.Sqlite;
using Torveto.Local.Online;
using web::Torveto.Local.Web;
using JusticeWebLogins = web::Torveto.Local.Access.JusticeWebLogins;
using WindowsUpdateFeed = web::WindowsUpdateFeed;
using WindowsUpdateRelease = web::WindowsUpdateRelease;
using WindowsWebHost = web::WindowsWebHost;
using ProjectModeActor = web::ProjectModeActor;

namespace Torveto.Tests.Web;

public sealed class WindowsModeTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder with this prefix, so the package, SQLite
    /// files and stores of one test are never seen by another.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("torveto-win-").FullName;

    /// <summary>
    /// The folder is deleted recursively because tests leave SQLite files, store folders and key
    /// files inside it.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// WritePackage writes the JSON beside a freshly made 2048-bit RSA key file, so every call
    /// produces a different key. With privateKey true, the key file holds the private key PEM
    /// instead of the SubjectPublicKeyInfo public key, which PackageWithPrivateKeyFileIsRefused
    /// expects Read to reject.
    /// </summary>
    void WritePackage(string json, bool privateKey = false)
    {
        File.WriteAllText(Path.Combine(dir, WindowsDesktopPackage.ConfigurationFile), json);
        using var rsa = RSA.Create(2048);
        File.WriteAllText(Path.Combine(dir, WindowsDesktopPackage.PublicKeyFile),
            privateKey ? rsa.ExportRSAPrivateKeyPem() : rsa.ExportSubjectPublicKeyInfoPem());
    }

    /// <summary>
    /// Valid is the baseline package that Read accepts, and each invalid case below is a variation
    /// on it.
    /// </summary>
    const string Valid = """{"issuer":"https://issuer.example","backendOrigin":"https://backend.example","verificationUri":"https://backend.example/pair","keyId":"k-1","port":5090}""";

    [Fact]
    public void PackageIsReadWithItsKeyAndAbsentPackageIsNull()
    {
        // The folder is still empty here, so Read returns null instead of throwing: an absent
        // package is not an error, but a present bad one is.
        Assert.Null(WindowsDesktopPackage.Read(dir));
        WritePackage(Valid);
        var package = WindowsDesktopPackage.Read(dir)!;
        Assert.Equal(5090, package.Port);
        // The JSON names no pairingMode, so "v2" is the value Read supplies when the field is left
        // out.
        Assert.Equal("v2", package.PairingMode);
        // PublicKeys holds exactly one entry, keyed by the package's keyId "k-1".
        Assert.Equal("k-1", Assert.Single(package.PublicKeys).Key);
    }

    /// <summary>
    /// Compared with Valid, the cases have port 1024, an issuer with a leading space, a keyId with
    /// a slash, legacy-test mode with non-test addresses, an unknown "extra" property, and no keyId
    /// at all.
    /// </summary>
    [Theory]
    [InlineData("""{"issuer":"https://issuer.example","backendOrigin":"https://backend.example","verificationUri":"https://backend.example/pair","keyId":"k-1","port":1024}""")]
    [InlineData("""{"issuer":" https://issuer.example","backendOrigin":"https://backend.example","verificationUri":"https://backend.example/pair","keyId":"k-1"}""")]
    [InlineData("""{"issuer":"https://issuer.example","backendOrigin":"https://backend.example","verificationUri":"https://backend.example/pair","keyId":"k/1"}""")]
    [InlineData("""{"issuer":"https://issuer.example","backendOrigin":"https://backend.example","verificationUri":"https://backend.example/pair","keyId":"k-1","pairingMode":"legacy-test"}""")]
    [InlineData("""{"issuer":"https://issuer.example","backendOrigin":"https://backend.example","verificationUri":"https://backend.example/pair","keyId":"k-1","extra":1}""")]
    [InlineData("""{"issuer":"https://issuer.example","backendOrigin":"https://backend.example","verificationUri":"https://backend.example/pair"}""")]
    public void InvalidPackageIsRefused(string json)
    {
        WritePackage(json);
        // ThrowsAny accepts any exception type, so this test pins only the refusal and not its
        // kind.
        Assert.ThrowsAny<Exception>(() => WindowsDesktopPackage.Read(dir));
    }

    [Fact]
    public void LegacyTestPairingStartsWithItsOneSetOfTestAddresses()
    {
        // The same legacy-test mode is refused in the theory above, where the addresses are the
        // ones from Valid.
        WritePackage("""{"issuer":"https://test-issuer.example","backendOrigin":"https://test-issuer.example","verificationUri":"https://pairing-web.example/desktop-pair","keyId":"k-1","pairingMode":"legacy-test"}""");
        var package = WindowsDesktopPackage.Read(dir)!;
        var identities = IdentityStore.CreateNew(Path.Combine(dir, "identity.sqlite"));
        using var online = new OnlineEntitlementClient(package.BackendOrigin, TimeSpan.FromSeconds(5));
        var refresh = new OnlineEntitlementRefresh(identities, SqliteEntitlementCache.CreateNew(Path.Combine(dir, "entitlements.sqlite")),
            online, new Torveto.Tests.Online.MemoryCheckpoint(), package.PublicKeys, package.Issuer, "inst-1");
        // refresh created the entitlement cache file with CreateNew, and offline opens that same
        // file with OpenExisting, so it is built second.
        var offline = new OfflineProductAccess(identities, SqliteEntitlementCache.OpenExisting(Path.Combine(dir, "entitlements.sqlite")),
            new Torveto.Tests.Online.MemoryCheckpoint(), package.PublicKeys, package.Issuer, "inst-1");
        // The pairing service accepts the package's issuer and origin, and the legacy client's
        // links lead to the package's verification origin that WindowsWebPairings checks.
        _ = new WindowsPairingService(new LegacyDesktopPairingClient(), online, refresh,
            new WindowsSessionService(new SessionRegistry(TimeSpan.FromHours(1), 4), identities, offline, TimeSpan.FromHours(1)));
        Assert.Equal("https://pairing-web.example", package.VerificationUri.GetLeftPart(UriPartial.Authority));
    }

    [Fact]
    public async Task ApiGateAsksForTheSessionOfItsHeaderAndAnswersHandlerFailures()
    {
        var identities = IdentityStore.CreateNew(Path.Combine(dir, "identity.sqlite"));
        var windows = new ExternalIdentity(ExternalIdentityKinds.WindowsSidIssuer, "S-1-5-21-1000-2000-3000-1001");
        // Pairing takes two steps: Prepare returns a nullable user id, asserted present here, and
        // Commit must then return true before the Windows SID belongs to that user.
        var user = identities.PrepareVerifiedWindowsPairing(new("https://test-issuer.example", "subject-1"), windows)!.Value;
        Assert.True(identities.CommitVerifiedWindowsPairing(user, new("https://test-issuer.example", "subject-1"), windows));
        // Every Call below shares this one registry, and tokens are issued from it directly.
        var sessions = new SessionRegistry(TimeSpan.FromHours(1), 4);
        var services = new ServiceCollection().AddLogging().BuildServiceProvider();
        // Call builds a fresh context for each request and places the Windows identity in Items.
        // It sets the header only when a token is given and uses a do-nothing handler by default.
        // It returns the status, the body text and any actor the gate stored.
        async Task<(int Status, string Body, object? Actor)> Call(string path, string? token, Func<Task>? handler = null)
        {
            var context = new DefaultHttpContext { RequestServices = services };
            context.Request.Path = path;
            if (token is not null) context.Request.Headers["X-Torveto-Session"] = token;
            context.Items[typeof(ExternalIdentity)] = windows;
            // The body is replaced with a MemoryStream because DefaultHttpContext's default
            // response body discards what is written, so the gate's answer could not be read back.
            context.Response.Body = new MemoryStream();
            await WindowsWebHost.GateAsync(context, sessions, identities, handler ?? (() => Task.CompletedTask));
            context.Items.TryGetValue(typeof(ProjectModeActor), out var actor);
            return (context.Response.StatusCode, Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray()), actor);
        }
        // No session, a forged one, or one of another user: "sign in with Windows"; sign-in itself
        // needs none. (WindowsSessionService issues none without a valid entitlement: AccessTests.)
        Assert.Contains("session_required", (await Call("/api/projects", null)).Body);
        // "forged" was never issued by the registry, so the gate answers 401.
        Assert.Equal(401, (await Call("/api/projects/p-1/preparation", "forged")).Status);
        // This token is real but belongs to a random user id rather than the user paired with this
        // SID, so it is still refused.
        Assert.Equal(401, (await Call("/api/projects", sessions.Issue(Guid.NewGuid(), TimeSpan.FromMinutes(5)))).Status);
        // The login path passes with no header, and the untouched default status is 200.
        Assert.Equal(200, (await Call("/api/windows/login", null)).Status);
        var token = sessions.Issue(user, TimeSpan.FromMinutes(5));
        var allowed = await Call("/api/projects", token);
        // A passed request leaves a ProjectModeActor for the paired user in Items, which is how a
        // handler learns who is acting.
        Assert.Equal((200, new ProjectModeActor(user)), (allowed.Status, allowed.Actor));
        // A handler's failure gets its answer once, in the gate.
        Assert.Contains("Neplatný projekt.", (await Call("/api/projects", token, () => throw new ArgumentException("Neplatný projekt."))).Body);
        // An InvalidOperationException from a handler becomes 409.
        Assert.Equal(409, (await Call("/api/projects", token, () => throw new InvalidOperationException("Projekt sa pripravuje."))).Status);
        // A mistyped folder is bad input with its message, as in pilot mode.
        var missing = await Call("/api/projects", token, () => { new web::LocalStore(Path.Combine(dir, "store")).Add(Path.Combine(dir, "chyba")); return Task.CompletedTask; });
        Assert.Equal(400, missing.Status);
        Assert.Contains("Priečinok neexistuje", missing.Body);
        // HttpRequestException and InvalidDataException both map to 502.
        Assert.Equal(502, (await Call("/api/projects", token, () => throw new HttpRequestException("down"))).Status);
        Assert.Equal(502, (await Call("/api/projects", token, () => throw new InvalidDataException("bad"))).Status);
        // KeyNotFoundException maps to 404.
        Assert.Equal(404, (await Call("/api/projects", token, () => throw new KeyNotFoundException())).Status);
        Assert.Contains("prerušená", (await Call("/api/projects", token, () => throw new OperationCanceledException())).Body);
        // A refusal behind a valid session (court portal, folder) is 403, not "sign in".
        Assert.Equal(403, (await Call("/api/projects", token, () => throw new UnauthorizedAccessException())).Status);
        // On the pairings path, called without a session, the same exception yields 401 rather
        // than the 403 given behind a valid session.
        Assert.Equal(401, (await Call("/api/windows/pairings", null, () => throw new UnauthorizedAccessException())).Status);
    }

    [Fact]
    public async Task CourtPortalOriginalIsTheStoredFile()
    {
        var owner = Guid.NewGuid();
        var store = new web::EssLocalStore(Path.Combine(dir, "ess"));
        // The document id is 64 characters long.
        var id = new string('a', 64);
        store.SaveCases(owner, new JusticeUser(7, "Ján Novák"), [new JusticeCase(5, "1C/1/2024", "Nájom", "OSBA1", "Okresný súd", "2024-01-01")]);
        var document = new JusticeDocument(id, 5, "zaloba.pdf", "Súd", "2024-01-02", "pdf", "Podanie", "Návrh", 3);
        store.SaveDocuments(owner, 7, 5, [document]);
        // The callback writes the three bytes 1, 2, 3 that the assertions below expect to read
        // back.
        await store.SaveDocumentAsync(owner, 7, 5, id, (stream, ct) => stream.WriteAsync(new byte[] { 1, 2, 3 }, ct).AsTask(), () => { }, default);
        // A refreshed list that names the same document twice keeps the case readable.
        store.SaveDocuments(owner, 7, 5, [document, document]);

        // The stream is copied and then disposed by the test itself, so no open handle blocks
        // Dispose from deleting the temporary folder.
        var file = Assert.IsType<FileStreamHttpResult>(WindowsWebHost.ServeImportedArchive(store, owner, 7, 5, id));
        using var content = new MemoryStream();
        await file.FileStream.CopyToAsync(content);
        file.FileStream.Dispose();
        Assert.Equal(new byte[] { 1, 2, 3 }, content.ToArray());
        // The content type and download name follow the document's "pdf" type.
        Assert.Equal("application/pdf", file.ContentType);
        Assert.EndsWith(".pdf", file.FileDownloadName);
    }

    [Fact]
    public void PackageWithPrivateKeyFileIsRefused()
    {
        WritePackage(Valid, privateKey: true);
        // Here the exception type is pinned: a private key in the key file gives
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => WindowsDesktopPackage.Read(dir));
    }

    /// <summary>
    /// Signed builds a release whose installer and zip URLs sit under DownloadBase and carry the
    /// version, for example TorvetoAI-Local-1.5.0-Setup.exe. It starts with an empty Signature and
    /// then signs the header line plus eight fields, each ending in a newline, using RSA PKCS#1
    /// v1.5 over SHA-256.
    /// </summary>
    static WindowsUpdateRelease Signed(RSA key, string version = "1.5.0", long size = 1234)
    {
        var b = WindowsUpdateFeed.DownloadBase;
        var digest = new string('a', 64);
        var unsigned = new WindowsUpdateRelease(version, $"{b}TorvetoAI-Local-{version}-Setup.exe", digest, size,
            $"{b}TorvetoAI-Local-{version}-win-x64.zip", digest, size, "2026-01-02T03:04:05Z", "");
        // The invariant culture keeps the formatting of the sizes independent of the machine's
        // culture settings.
        var message = string.Create(CultureInfo.InvariantCulture,
            $"TORVETO-AI-LOCAL-UPDATE-V1\n{unsigned.Version}\n{unsigned.InstallerUrl}\n{unsigned.InstallerSha256}\n{unsigned.InstallerSize}\n{unsigned.ZipUrl}\n{unsigned.ZipSha256}\n{unsigned.ZipSize}\n{unsigned.PublishedAt}\n");
        // The message was built from unsigned, so the signature never covers itself; with copies
        // the record and sets only Signature.
        return unsigned with
        {
            Signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        };
    }

    [Fact]
    public void UpdateReleaseNeedsAValidSignatureOverItsExactFields()
    {
        using var key = RSA.Create(2048);
        using var other = RSA.Create(2048);
        // ExportParameters(false) exports only the public half, which is all VerifyRelease is
        // given.
        var publicKey = key.ExportParameters(false);
        var release = Signed(key);
        Assert.True(WindowsUpdateFeed.VerifyRelease(release, publicKey));
        Assert.False(WindowsUpdateFeed.VerifyRelease(Signed(other), publicKey));
        // InstallerSize is part of the signed message, so changing 1234 to 1235 breaks
        // verification.
        Assert.False(WindowsUpdateFeed.VerifyRelease(release with { InstallerSize = 1235 }, publicKey));
        // Dropping the last four base64 characters leaves a signature that must not verify.
        Assert.False(WindowsUpdateFeed.VerifyRelease(release with { Signature = release.Signature[..^4] }, publicKey));
        // A correctly signed release whose files are not named after its version is refused too.
        var renamed = Signed(key) with { InstallerUrl = WindowsUpdateFeed.DownloadBase + "other.exe" };
        Assert.False(WindowsUpdateFeed.VerifyRelease(renamed, publicKey));
    }

    [Fact]
    public async Task JusticeSignInWithoutItsBrowserEndsWithItsMessage()
    {
        using var logins = new JusticeWebLogins(new JusticeSessions());
        // The browser path points to a "chrome" folder that does not exist in the temporary
        // directory, so the sign-in cannot start its browser.
        logins.Begin("session", EssAccessMode.Full, Path.Combine(dir, "chrome"), () => true);
        var status = JsonSerializer.SerializeToElement(logins.Status("session", EssAccessMode.Full));
        // Status is polled up to 100 times at 100 ms, about ten seconds, while the state stays
        // "pending". It is serialized to JSON so the state can be read by property name.
        for (var i = 0; i < 100 && status.GetProperty("state").GetString() == "pending"; i++)
        {
            await Task.Delay(100);
            status = JsonSerializer.SerializeToElement(logins.Status("session", EssAccessMode.Full));
        }
        // If the loop ran out while still pending, this assertion fails rather than the test
        // passing on a timeout.
        Assert.Equal("failed", status.GetProperty("state").GetString());
        Assert.Equal("Prihlásenie do Justice sa nepodarilo. Skúste to znova.", status.GetProperty("message").GetString());
    }
}
