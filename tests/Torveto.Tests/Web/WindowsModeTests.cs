/*
 * Windows mode logic that is not bound to Windows: the package file beside the program (and the
 * licence public key it names) is validated before the host starts, and an update release is
 * accepted only with a valid signature over its exact fields; a court-portal sign-in whose browser
 * cannot start ends with its message.
 */
extern alias web;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Torveto.Local.Access;
using web::Torveto.Local.Web;
using JusticeWebLogins = web::Torveto.Local.Access.JusticeWebLogins;
using WindowsUpdateFeed = web::WindowsUpdateFeed;
using WindowsUpdateRelease = web::WindowsUpdateRelease;

namespace Torveto.Tests.Web;

public sealed class WindowsModeTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("torveto-win-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    void WritePackage(string json, bool privateKey = false)
    {
        File.WriteAllText(Path.Combine(dir, WindowsDesktopPackage.ConfigurationFile), json);
        using var rsa = RSA.Create(2048);
        File.WriteAllText(Path.Combine(dir, WindowsDesktopPackage.PublicKeyFile),
            privateKey ? rsa.ExportRSAPrivateKeyPem() : rsa.ExportSubjectPublicKeyInfoPem());
    }

    const string Valid = """{"issuer":"https://issuer.example","backendOrigin":"https://backend.example","verificationUri":"https://backend.example/pair","keyId":"k-1","port":5090}""";

    [Fact]
    public void PackageIsReadWithItsKeyAndAbsentPackageIsNull()
    {
        Assert.Null(WindowsDesktopPackage.Read(dir));
        WritePackage(Valid);
        var package = WindowsDesktopPackage.Read(dir)!;
        Assert.Equal(5090, package.Port);
        Assert.Equal("v2", package.PairingMode);
        Assert.Equal("k-1", Assert.Single(package.PublicKeys).Key);
    }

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
        Assert.ThrowsAny<Exception>(() => WindowsDesktopPackage.Read(dir));
    }

    [Fact]
    public void PackageWithPrivateKeyFileIsRefused()
    {
        WritePackage(Valid, privateKey: true);
        Assert.Throws<InvalidDataException>(() => WindowsDesktopPackage.Read(dir));
    }

    static WindowsUpdateRelease Signed(RSA key, string version = "1.5.0", long size = 1234)
    {
        var b = WindowsUpdateFeed.DownloadBase;
        var digest = new string('a', 64);
        var unsigned = new WindowsUpdateRelease(version, $"{b}TorvetoAI-Local-{version}-Setup.exe", digest, size,
            $"{b}TorvetoAI-Local-{version}-win-x64.zip", digest, size, "2026-01-02T03:04:05Z", "");
        var message = string.Create(CultureInfo.InvariantCulture,
            $"TORVETO-AI-LOCAL-UPDATE-V1\n{unsigned.Version}\n{unsigned.InstallerUrl}\n{unsigned.InstallerSha256}\n{unsigned.InstallerSize}\n{unsigned.ZipUrl}\n{unsigned.ZipSha256}\n{unsigned.ZipSize}\n{unsigned.PublishedAt}\n");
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
        var publicKey = key.ExportParameters(false);
        var release = Signed(key);
        Assert.True(WindowsUpdateFeed.VerifyRelease(release, publicKey));
        Assert.False(WindowsUpdateFeed.VerifyRelease(Signed(other), publicKey));
        Assert.False(WindowsUpdateFeed.VerifyRelease(release with { InstallerSize = 1235 }, publicKey));
        Assert.False(WindowsUpdateFeed.VerifyRelease(release with { Signature = release.Signature[..^4] }, publicKey));
        // A correctly signed release whose files are not named after its version is refused too.
        var renamed = Signed(key) with { InstallerUrl = WindowsUpdateFeed.DownloadBase + "other.exe" };
        Assert.False(WindowsUpdateFeed.VerifyRelease(renamed, publicKey));
    }

    [Fact]
    public async Task JusticeSignInWithoutItsBrowserEndsWithItsMessage()
    {
        using var logins = new JusticeWebLogins(new JusticeSessions());
        logins.Begin("session", EssAccessMode.Full, Path.Combine(dir, "chrome"), () => true);
        var status = JsonSerializer.SerializeToElement(logins.Status("session", EssAccessMode.Full));
        for (var i = 0; i < 100 && status.GetProperty("state").GetString() == "pending"; i++)
        {
            await Task.Delay(100);
            status = JsonSerializer.SerializeToElement(logins.Status("session", EssAccessMode.Full));
        }
        Assert.Equal("failed", status.GetProperty("state").GetString());
        Assert.Equal("Prihlásenie do Justice sa nepodarilo. Skúste to znova.", status.GetProperty("message").GetString());
    }
}
