/*
 * Pairs this installation with an online account through browser approval (device flow).
 * StartAsync posts the installation and gets a secret device code and a short user code, which
 * goes into the verification link the user opens. PollAsync posts the device code and the same
 * installation until the service reports pending, denied, expired or authorized; an authorized
 * answer carries the account (issuer, subject) and a proof with its expiry. Answers of another
 * shape are refused, and an attempt that ended cannot be polled again.
 */
using System.Net;
using System.Net.Http.Json;

namespace Torveto.Local.Online;

public sealed class PairingClient : IDisposable
{
    private const int MaxResponse = 16 * 1024;
    private readonly HttpClient http;
    private readonly Uri verificationUri;

    public PairingClient(Uri origin, Uri verificationUri, TimeSpan timeout)
        : this(origin, verificationUri, timeout, new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false }) { }

    internal PairingClient(Uri origin, Uri verificationUri, TimeSpan timeout, HttpMessageHandler handler)
    {
        ArgumentNullException.ThrowIfNull(verificationUri);
        ArgumentNullException.ThrowIfNull(handler);
        // The link is shown to the user, so it must be HTTPS and carry no query of its own.
        if (!verificationUri.IsAbsoluteUri || verificationUri.Scheme != Uri.UriSchemeHttps || verificationUri.UserInfo.Length != 0
            || verificationUri.Query.Length != 0 || verificationUri.Fragment.Length != 0)
            throw new ArgumentException("Overovacia adresa musí byť HTTPS bez parametrov.", nameof(verificationUri));
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(5)) throw new ArgumentOutOfRangeException(nameof(timeout));
        this.verificationUri = verificationUri;
        http = new HttpClient(handler) { BaseAddress = OnlineReply.RequireOrigin(origin), Timeout = timeout };
    }

    /// <summary>Starts a pairing for the installation; any status but 200 throws HttpRequestException.</summary>
    public async Task<PairingAttempt> StartAsync(string installation, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(installation) || installation.Length > 256 || installation.Any(char.IsControl))
            throw new ArgumentException("Neplatná inštalácia.", nameof(installation));
        using var document = await PostAsync("/api/local/v2/pairing/start", new { installation }, cancellationToken);
        var root = document.RootElement;
        var deviceCode = OnlineReply.Text(root, "deviceCode", 128);
        var userCode = OnlineReply.Text(root, "userCode", 40);
        var expires = OnlineReply.OptionalTime(root, "expiresAtUtc") ?? throw Invalid();
        // The device code is a secret sent back on every poll; the user code is typed or shown,
        // so it is short uppercase text, as in the legacy pairing.
        if (!OnlineReply.ValidProof(deviceCode) || userCode.Length < 8 || userCode.Any(c => !char.IsAsciiLetterUpper(c) && !char.IsAsciiDigit(c) && c != '-')
            || !root.TryGetProperty("intervalSeconds", out var interval) || !interval.TryGetInt32(out var seconds) || seconds is < 1 or > 60)
            throw Invalid();
        var link = new Uri(verificationUri.AbsoluteUri + "?code=" + Uri.EscapeDataString(userCode));
        return new PairingAttempt(deviceCode, installation, userCode, link, expires, seconds);
    }

    /// <summary>
    /// Asks once whether the user decided. Denied, Expired and Authorized end the attempt; a
    /// concurrent poll of the same attempt throws InvalidOperationException.
    /// </summary>
    public async Task<PairingPollResult> PollAsync(PairingAttempt attempt, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        if (Interlocked.CompareExchange(ref attempt.Busy, 1, 0) != 0) throw new InvalidOperationException("Párovanie sa už kontroluje.");
        try
        {
            var code = attempt.DeviceCode ?? throw new InvalidOperationException("Párovanie sa už skončilo.");
            using var document = await PostAsync("/api/local/v2/pairing/poll", new { deviceCode = code, installation = attempt.Installation }, cancellationToken);
            var root = document.RootElement;
            PairingStatus status = OnlineReply.Text(root, "status", 16) switch
            {
                "pending" => PairingStatus.Pending,
                "denied" => PairingStatus.Denied,
                "expired" => PairingStatus.Expired,
                "authorized" => PairingStatus.Authorized,
                _ => throw Invalid()
            };
            if (status == PairingStatus.Pending) return new(status);
            if (status != PairingStatus.Authorized) { attempt.DeviceCode = null; return new(status); }
            // The answer must be for this attempt's installation before its account is believed.
            if (OnlineReply.Text(root, "installation", 256) != attempt.Installation) throw Invalid();
            var issuer = OnlineReply.Text(root, "issuer", 256);
            var subject = OnlineReply.Text(root, "subject", 256);
            var token = OnlineReply.Text(root, "accessToken", 4096);
            var expires = OnlineReply.OptionalTime(root, "expiresAtUtc") ?? throw Invalid();
            if (!OnlineReply.ValidProof(token)) throw Invalid();
            attempt.DeviceCode = null;
            return new(status, issuer, subject, token, expires);
        }
        finally { Volatile.Write(ref attempt.Busy, 0); }
    }

    private async Task<System.Text.Json.JsonDocument> PostAsync(string path, object body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        var reply = await OnlineReply.SendAsync(http, request, MaxResponse, ct);
        if (reply.Status != HttpStatusCode.OK) throw new HttpRequestException("Server odmietol párovanie.", null, reply.Status);
        return reply.ParseObject();
    }

    private static InvalidDataException Invalid() => new("Neplatná odpoveď párovania.");

    public void Dispose() => http.Dispose();
}

/// <summary>
/// One pairing in progress. DeviceCode is cleared when the pairing ends; Busy is the 0/1 guard
/// PollAsync uses.
/// </summary>
public sealed class PairingAttempt
{
    internal string? DeviceCode;
    internal int Busy;
    internal PairingAttempt(string deviceCode, string installation, string userCode, Uri verificationUri, DateTimeOffset expiresUtc, int intervalSeconds)
    {
        DeviceCode = deviceCode; Installation = installation; UserCode = userCode;
        VerificationUri = verificationUri; ExpiresUtc = expiresUtc; IntervalSeconds = intervalSeconds;
    }
    internal string Installation { get; }
    public string UserCode { get; }
    public Uri VerificationUri { get; }
    public DateTimeOffset ExpiresUtc { get; }
    public int IntervalSeconds { get; }
}

/// <summary>
/// Issuer, Subject, AccessToken and TokenExpiresUtc are set only for Authorized results; ToString
/// does not show the token.
/// </summary>
public sealed class PairingPollResult(PairingStatus status, string? issuer = null, string? subject = null,
    string? accessToken = null, DateTimeOffset? tokenExpiresUtc = null)
{
    public PairingStatus Status { get; } = status;
    public string? Issuer { get; } = issuer;
    public string? Subject { get; } = subject;
    public string? AccessToken { get; } = accessToken;
    public DateTimeOffset? TokenExpiresUtc { get; } = tokenExpiresUtc;
}
