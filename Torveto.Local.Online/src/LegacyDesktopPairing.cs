/*
 * Pairs a desktop installation with an online account through browser approval. StartAsync or
 * StartForInstallationAsync posts an installation hash and gets back a device code, which goes
 * into an approval link stored in an attempt object. PollAsync then posts that code and hash until
 * the server reports Pending, Expired or Confirmed. Every answer passes through PostAsync, which
 * enforces a size cap, and then Parse, ReadString and ReadTime, which reject malformed JSON. The
 * attempt holds shared state: a busy flag that blocks overlapping polls, and a code that is
 * cleared once pairing ends.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Torveto.Local.Online;

/// <summary>Browser approval adapter for pairing the desktop installation.</summary>
public sealed class LegacyDesktopPairingClient : IDisposable
{
    /// <summary>
    /// Caps every response body at 16 KiB, whether or not the server declares a Content-Length.
    /// </summary>
    private const int MaxResponse = 16 * 1024;
    private readonly HttpClient http;
    /// <summary>
    /// Redirects and cookies are turned off, so each request reaches only the base address and
    /// carries no stored state.
    /// </summary>
    public LegacyDesktopPairingClient() : this(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false }) { }
    internal LegacyDesktopPairingClient(HttpMessageHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // Passing true makes the client own the handler, so Dispose releases both; the 20-second
        // timeout covers each request.
        http = new HttpClient(handler, true) { BaseAddress = new Uri("https://pairing-api.example/"), Timeout = TimeSpan.FromSeconds(20) };
    }
    public async Task<LegacyDesktopPairingAttempt> StartAsync(CancellationToken cancellationToken = default)
    {
        // A new GUID on every call means each StartAsync pairs a different installation; only its
        // SHA-256 hash in Base64 (44 characters) is sent.
        string installation = Guid.NewGuid().ToString("N");
        string installationHash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(installation)));
        return await StartForInstallationAsync(installationHash, cancellationToken);
    }

    /// <summary>Starts a pairing attempt for the given installation hash.</summary>
    public async Task<LegacyDesktopPairingAttempt> StartForInstallationAsync(string installationHash, CancellationToken cancellationToken = default)
    {
        // Explicitly allow '=' padding to avoid confusion:
        // the hash is encoded in Base64, which may contain '=' padding characters.
        if (string.IsNullOrEmpty(installationHash) || installationHash.Length > 256 || installationHash.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '+' && c != '/' && c != '='))
            throw new ArgumentException("Test installation must use the Desktop base64 character set.", nameof(installationHash));
        // The leading slash resolves the path against the root of BaseAddress.
        byte[] payload = await PostAsync("/api/desktop/auth/device/start", new { installIdHash = installationHash, clientVersion = "TorvetoLocal-test", deviceName = "Torveto Local test" }, cancellationToken);
        using JsonDocument document = Parse(payload);
        JsonElement root = document.RootElement;
        string code = ReadString(root, "deviceCode"); DateTimeOffset expires = ReadTime(root, "expiresAtUtc");
        // Device codes must be 8 to 40 characters of uppercase ASCII letters, digits or '-'; a
        // lowercase code such as "abcd-1234" is rejected.
        if (code.Length is < 8 or > 40 || code.Any(c => !char.IsAsciiLetterUpper(c) && !char.IsAsciiDigit(c) && c != '-')) throw new InvalidDataException("Neplatná odpoveď párovania.");
        // Both values are escaped, because a Base64 hash may contain '+', '/' and '=', which have
        // meaning in a query string.
        var uri = new Uri("https://pairing-web.example/desktop-pair?code=" + Uri.EscapeDataString(code) + "&h=" + Uri.EscapeDataString(installationHash));
        return new LegacyDesktopPairingAttempt(code, installationHash, uri, expires);
    }
    public async Task<LegacyDesktopPairingResult> PollAsync(LegacyDesktopPairingAttempt attempt, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        // If the flag is already 1, a concurrent poll of the same attempt throws instead of
        // sending a second request; the finally block resets the flag.
        if (Interlocked.CompareExchange(ref attempt.Busy, 1, 0) != 0) throw new InvalidOperationException("Párovanie sa už kontroluje.");
        try
        {
            // A null Code means an earlier poll returned Expired or Confirmed, so the attempt
            // cannot be polled again.
            string code = attempt.Code ?? throw new InvalidOperationException("Párovanie sa už skončilo.");
            byte[] payload = await PostAsync("/api/desktop/auth/device/poll", new { deviceCode = code, installIdHash = attempt.Installation }, cancellationToken);
            using JsonDocument document = Parse(payload); JsonElement root = document.RootElement;
            string status = ReadString(root, "status");
            // Pending leaves Code set, so the caller can poll again later; status names are
            // compared case-insensitively.
            if (string.Equals(status, "Pending", StringComparison.OrdinalIgnoreCase)) return new LegacyDesktopPairingResult(LegacyDesktopPairingStatus.Pending);
            if (string.Equals(status, "Expired", StringComparison.OrdinalIgnoreCase)) { attempt.Code = null; return new LegacyDesktopPairingResult(LegacyDesktopPairingStatus.Expired); }
            if (!string.Equals(status, "Confirmed", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Neplatný stav párovania.");
            string token = ReadString(root, "accessToken");
            DateTimeOffset expires = ReadTime(root, "expiresAtUtc");
            // The token is checked only after both fields parse, so Code stays set if the
            // Confirmed answer is malformed.
            if (!LegacyToken(token)) throw new InvalidDataException("Neplatná odpoveď párovania.");
            attempt.Code = null;
            return new LegacyDesktopPairingResult(LegacyDesktopPairingStatus.Confirmed, token, expires);
        }
        finally { Volatile.Write(ref attempt.Busy, 0); }
    }
    private async Task<byte[]> PostAsync(string path, object value, CancellationToken ct)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, path) { Content = JsonContent.Create(value) };
        using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // Only exactly 200 is accepted; any other status, including another 2xx, throws with the
        // status code attached.
        if (response.StatusCode != HttpStatusCode.OK) throw new HttpRequestException("Testovací server odmietol párovanie.", null, response.StatusCode);
        // This rejects an oversized declared length before any bytes are read; the loop below
        // still enforces the cap when the header is missing.
        if (response.Content.Headers.ContentLength > MaxResponse) throw new InvalidDataException("Odpoveď párovania je príliš veľká.");
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        byte[] chunk = new byte[4096];
        while (true)
        {
            int count = await stream.ReadAsync(chunk, ct);
            if (count == 0) break;
            // The check runs before writing, so at most 16 KiB is ever buffered.
            if (buffer.Length + count > MaxResponse) throw new InvalidDataException("Odpoveď párovania je príliš veľká.");
            buffer.Write(chunk, 0, count);
        }
        return buffer.ToArray();
    }
    private static JsonDocument Parse(byte[] bytes)
    {
        try {
            // A depth limit of 4 is enough for the flat objects expected here and rejects deeply
            // nested input.
            JsonDocument document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 4 });
            if (document.RootElement.ValueKind != JsonValueKind.Object) { document.Dispose(); throw new InvalidDataException("Neplatná odpoveď párovania."); }
            JsonProperty[] properties = document.RootElement.EnumerateObject().ToArray();
            // Duplicate top-level names are compared ordinally, so "status" appearing twice fails,
            // while "Status" and "status" count as distinct.
            if (properties.Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() != properties.Length) { document.Dispose(); throw new InvalidDataException("Neplatná odpoveď párovania."); }
            return document;
        } catch (JsonException exception) { throw new InvalidDataException("Neplatná odpoveď párovania.", exception); }
    }
    /// <summary>
    /// A JSON string is required; a number or null in that field throws.
    /// </summary>
    private static string ReadString(JsonElement root, string name) { if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String || value.GetString() is not { } text) throw new InvalidDataException("Neplatná odpoveď párovania."); return text; }
    /// <summary>
    /// The time must be an ISO 8601 string with a zero offset, so a value ending in "+02:00" is
    /// rejected, and so is default(DateTimeOffset).
    /// </summary>
    private static DateTimeOffset ReadTime(JsonElement root, string name) { if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String || !value.TryGetDateTimeOffset(out DateTimeOffset result) || result.Offset != TimeSpan.Zero || result == default) throw new InvalidDataException("Neplatný čas párovania."); return result; }
    private static bool LegacyToken(string token)
    {
        // 32 bytes encode to exactly 44 Base64 characters, ending in a single '='.
        if (token.Length != 44) return false;
        // Re-encoding and comparing rejects non-canonical forms, such as embedded whitespace or
        // nonzero padding bits, that FromBase64String would otherwise accept.
        try { byte[] raw = Convert.FromBase64String(token); return raw.Length == 32 && Convert.ToBase64String(raw) == token; }
        catch (FormatException) { return false; }
    }
    public void Dispose() => http.Dispose();
}
public sealed class LegacyDesktopPairingAttempt
{
    /// <summary>
    /// Code is cleared when pairing ends while UserCode keeps the value for display; Busy is the
    /// 0/1 guard used by PollAsync.
    /// </summary>
    internal string? Code; internal int Busy;
    internal LegacyDesktopPairingAttempt(string code, string installation, Uri loginUri, DateTimeOffset expiresUtc) { Code = code; UserCode = code; Installation = installation; LoginUri = loginUri; ExpiresUtc = expiresUtc; }
    public string Installation { get; }
    public string UserCode { get; }
    public Uri LoginUri { get; }
    public DateTimeOffset ExpiresUtc { get; }
}
/// <summary>
/// AccessToken and ExpiresUtc are set only for Confirmed results.
/// </summary>
public sealed class LegacyDesktopPairingResult(LegacyDesktopPairingStatus status, string? accessToken = null, DateTimeOffset? expiresUtc = null)
{
    public LegacyDesktopPairingStatus Status { get; } = status;
    public string? AccessToken { get; } = accessToken;
    public DateTimeOffset? ExpiresUtc { get; } = expiresUtc;
}
