/*
 * Fetches a release description from a fixed URL, checks its fields and an RSA signature over
 * them, and streams the installer while checking its size and SHA-256 against the signed values.
 * ReadAsync deserializes the description and calls VerifyRelease. DownloadInstallerAsync relies on
 * that check, because the digest and size it compares against are only well-formed once verified.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal sealed record WindowsUpdateRelease(
  string Version,
  string InstallerUrl,
  string InstallerSha256,
  long InstallerSize,
  string ZipUrl,
  string ZipSha256,
  long ZipSize,
  string PublishedAt,
  string Signature);

internal static class WindowsUpdateFeed
{
  internal const string PublicKeyFile = "torveto-update-public.pem";
  internal const string DownloadBase = "https://updates.example/download/";
  internal const string ManifestUrl = $"{DownloadBase}latest.json";
  private const int MaxManifestBytes = 16 * 1024;
  private const long MaxPackageBytes = 512L * 1024 * 1024;
  /// <summary>
  /// Missing or null JSON fields make Deserialize throw, so the record never holds null strings.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
  {
    RespectRequiredConstructorParameters = true,
    RespectNullableAnnotations = true,
  };

  internal static async Task<WindowsUpdateRelease> ReadAsync(HttpClient http, RSAParameters publicKey, CancellationToken ct)
  {
    using var response = await http.GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead, ct);
    response.EnsureSuccessStatusCode();
    // Content-Length is optional, so the bounded read below enforces the limit as well.
    if (response.Content.Headers.ContentLength > MaxManifestBytes)
      throw new InvalidDataException("Update manifest exceeds the size limit.");
    await using var body = await response.Content.ReadAsStreamAsync(ct);
    // The buffer is one byte over the limit. If the read fills all 16385 bytes, the body is too
    // large, without the rest being read.
    var data = new byte[MaxManifestBytes + 1];
    var count = await body.ReadAtLeastAsync(data, data.Length, false, ct);
    if (count > MaxManifestBytes) throw new InvalidDataException("Update manifest exceeds the size limit.");
    var release = JsonSerializer.Deserialize<WindowsUpdateRelease>(data.AsSpan(0, count), JsonOptions);
    if (release == null || !VerifyRelease(release, publicKey))
      throw new InvalidDataException("Update manifest signature or fields are invalid.");
    return release;
  }

  internal static bool VerifyRelease(WindowsUpdateRelease release, RSAParameters publicKey)
  {
    if (!System.Version.TryParse(release.Version, out var version) || version.Build < 0 || version.Revision >= 0 || release.Version != version.ToString()) return false;
    // Both URLs must equal the names derived from the version, so a signed version always points
    // at its own files.
    if (release.InstallerUrl != $"{DownloadBase}TorvetoAI-Local-{version}-Setup.exe") return false;
    if (release.ZipUrl != $"{DownloadBase}TorvetoAI-Local-{version}-win-x64.zip") return false;
    if (!ValidDigest(release.InstallerSha256) || !ValidDigest(release.ZipSha256)) return false;
    if (release.InstallerSize is < 1 or > MaxPackageBytes || release.ZipSize is < 1 or > MaxPackageBytes) return false;
    // PublishedAt must be a second-precision UTC timestamp ending in Z.
    if (!DateTimeOffset.TryParseExact(release.PublishedAt, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out _)) return false;

    using var rsa = RSA.Create();
    rsa.ImportParameters(publicKey);
    // The decoded signature must be exactly the modulus length, for example 256 bytes for a
    // 2048-bit key. A longer signature fails to decode, and a shorter one fails the written check.
    var signature = new byte[rsa.KeySize / 8];
    if (!Convert.TryFromBase64String(release.Signature, signature, out var written) || written != signature.Length) return false;
    // The fields are signed in a fixed order, each ending in a newline, with sizes formatted in
    // the invariant culture. Reordering or reformatting them breaks every existing signature.
    var message = string.Create(CultureInfo.InvariantCulture,
      $"TORVETO-AI-LOCAL-UPDATE-V1\n{release.Version}\n{release.InstallerUrl}\n{release.InstallerSha256}\n{release.InstallerSize}\n{release.ZipUrl}\n{release.ZipSha256}\n{release.ZipSize}\n{release.PublishedAt}\n");
    return rsa.VerifyData(Encoding.UTF8.GetBytes(message), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
  }

  internal static async Task DownloadInstallerAsync(HttpClient http, WindowsUpdateRelease release, Stream destination, CancellationToken ct)
  {
    using var response = await http.GetAsync(release.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, ct);
    response.EnsureSuccessStatusCode();
    // When the server sends a Content-Length, it must equal the signed size.
    if (response.Content.Headers.ContentLength is { } length && length != release.InstallerSize)
      throw new InvalidDataException("Installer download has an unexpected size.");
    await using var body = await response.Content.ReadAsStreamAsync(ct);
    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    var buffer = new byte[81920];
    long received = 0;
    while (await body.ReadAsync(buffer, ct) is var read and > 0)
    {
      received += read;
      // Throws as soon as the count passes the signed size, before the excess bytes are hashed or
      // written.
      if (received > release.InstallerSize) throw new InvalidDataException("Installer exceeds the signed size.");
      hash.AppendData(buffer, 0, read);
      await destination.WriteAsync(buffer.AsMemory(0, read), ct);
    }
    // The equality check catches a body that is too short. Bytes already written stay in
    // destination when this throws.
    if (received != release.InstallerSize || !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), Convert.FromHexString(release.InstallerSha256)))
      throw new InvalidDataException("Installer size or checksum does not match the signed manifest.");
  }

  /// <summary>
  /// The update public key from PublicKeyFile in `directory`; null when the file is absent (updates
  /// stay disabled). A file that is too large, holds a private key or no RSA key of 2048 bits or
  /// more is an InvalidDataException.
  /// </summary>
  internal static RSAParameters? ReadPublicKey(string directory)
  {
    var file = new FileInfo(Path.Combine(directory, PublicKeyFile));
    if (!file.Exists) return null;
    if (file.Length is <= 0 or > 32 * 1024) throw new InvalidDataException("Verejný kľúč aktualizácií je neplatný.");
    var pem = File.ReadAllText(file.FullName);
    if (pem.Contains("PRIVATE KEY", StringComparison.Ordinal)) throw new InvalidDataException("Súbor verejného kľúča aktualizácií obsahuje súkromný kľúč.");
    using var rsa = RSA.Create();
    try { rsa.ImportFromPem(pem); }
    catch (ArgumentException) { throw new InvalidDataException("Verejný kľúč aktualizácií je neplatný."); }
    if (rsa.KeySize < 2048) throw new InvalidDataException("Verejný kľúč aktualizácií je príliš krátky.");
    return rsa.ExportParameters(false);
  }

  /// <summary>
  /// Only lowercase hex is accepted, so FromHexString always yields 32 bytes here.
  /// </summary>
  private static bool ValidDigest(string value) => value.Length == 64 && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
}

internal sealed record WindowsUpdateReleaseLink(
  string Version,
  string InstallerUrl,
  string ZipUrl,
  string PublishedAt);
