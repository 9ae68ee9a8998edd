/*
 * Talks to the account service with a pairing proof as bearer token: it asks for a signed
 * entitlement and verifies it offline before anyone stores it, resolves which account a proof
 * stands for, reads the account profile, and reports usage. Replies that name another issuer or
 * subject than asked for are refused. 401, 402 and 403 are refusals; other failures of the
 * service or the network count as unavailable.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Torveto.Local.Licensing;

namespace Torveto.Local.Online;

public sealed class OnlineEntitlementClient : IDisposable
{
    private const string EntitlementPath = "/api/local/v2/entitlement";
    private const string IdentityPath = "/api/local/v2/identity";
    private const string ProfilePath = "/api/local/v2/profile";
    private const string UsagePath = "/api/local/v2/usage";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http;
    /// <summary>One id per client instance, so usage reports of one program run can be grouped.</summary>
    private readonly Guid sessionId = Guid.NewGuid();

    public OnlineEntitlementClient(Uri origin, TimeSpan timeout)
        : this(origin, timeout, new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false }) { }

    internal OnlineEntitlementClient(Uri origin, TimeSpan timeout, HttpMessageHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(5)) throw new ArgumentOutOfRangeException(nameof(timeout));
        Origin = OnlineReply.RequireOrigin(origin);
        http = new HttpClient(handler) { BaseAddress = origin, Timeout = timeout };
    }

    /// <summary>The account service this client talks to.</summary>
    public Uri Origin { get; }

    /// <summary>
    /// Asks for an entitlement matching expected and verifies it with the trusted keys, the
    /// checkpoint and the server's Date. Only a valid one is returned as Verified, after the
    /// checkpoint has advanced; a failed verification is InvalidResponse with its status.
    /// </summary>
    public async Task<OnlineEntitlementResult> IssueAsync(string proof, ExpectedEntitlement expected,
        IReadOnlyDictionary<string, string> keys, IClockCheckpoint checkpoint, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(checkpoint);
        using var request = Request(HttpMethod.Post, EntitlementPath, proof);
        request.Content = JsonContent.Create(new { issuer = expected.Issuer, subject = expected.Subject, product = expected.Product, installation = expected.Installation }, options: Json);
        OnlineReply? reply;
        try { reply = await SendAsync(request, EntitlementVerifier.MaximumEnvelopeBytes, ct); }
        catch (InvalidDataException) { return new(OnlineEntitlementStatus.InvalidResponse); }
        if (reply is null) return new(OnlineEntitlementStatus.Unavailable);
        if (Refused(reply.Status)) return new(OnlineEntitlementStatus.Rejected);
        if (reply.Status != HttpStatusCode.OK) return new(OnlineEntitlementStatus.Unavailable);
        if (!EntitlementVerifier.TryParseEnvelope(reply.Body, out var envelope)) return new(OnlineEntitlementStatus.InvalidResponse);
        EntitlementDecision decision;
        try
        {
            decision = EntitlementVerifier.Evaluate(envelope, keys, expected,
                new TimeEvidence(DateTimeOffset.UtcNow, checkpoint.Read(), reply.ServerUtc));
            if (!decision.IsValid || decision.NextCheckpointUtc is null)
                return new(OnlineEntitlementStatus.InvalidResponse, null, decision.Status);
            checkpoint.Advance(decision.NextCheckpointUtc.Value);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException
            or System.Security.Cryptography.CryptographicException or PlatformNotSupportedException)
        {
            return new(OnlineEntitlementStatus.CheckpointFailure);
        }
        return new(OnlineEntitlementStatus.Verified, envelope, decision.Status);
    }

    /// <summary>Asks which account the proof stands for; an answer from another issuer is refused.</summary>
    public async Task<TorvetoIdentityResult> ResolveIdentityAsync(string proof, string issuer, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(issuer);
        using var request = Request(HttpMethod.Get, IdentityPath, proof);
        try
        {
            var reply = await SendAsync(request, 4096, ct);
            if (Failure(reply) is { } failure) return new(failure);
            using var document = reply!.ParseObject();
            var root = document.RootElement;
            var answeredIssuer = OnlineReply.Text(root, "issuer", 256);
            var subject = OnlineReply.Text(root, "subject", 256);
            return answeredIssuer == issuer ? new(TorvetoIdentityStatus.Resolved, answeredIssuer, subject) : new(TorvetoIdentityStatus.UnexpectedResponse);
        }
        catch (InvalidDataException) { return new(TorvetoIdentityStatus.UnexpectedResponse); }
    }

    /// <summary>Reads the account profile; it must name the expected issuer and subject.</summary>
    public async Task<TorvetoProfileResult> ReadProfileAsync(string proof, ExpectedEntitlement expected, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(expected);
        using var request = Request(HttpMethod.Get, ProfilePath, proof);
        try
        {
            var reply = await SendAsync(request, 8192, ct);
            if (Failure(reply) is { } failure) return new(failure);
            using var document = reply!.ParseObject();
            var root = document.RootElement;
            if (OnlineReply.Text(root, "issuer", 256) != expected.Issuer || OnlineReply.Text(root, "subject", 256) != expected.Subject)
                return new(TorvetoIdentityStatus.UnexpectedResponse);
            return new(TorvetoIdentityStatus.Resolved, OnlineReply.OptionalText(root, "displayName", 256), OnlineReply.OptionalText(root, "email", 320),
                OnlineReply.OptionalText(root, "plan", 64), OnlineReply.OptionalTime(root, "validUntilUtc"));
        }
        catch (InvalidDataException) { return new(TorvetoIdentityStatus.UnexpectedResponse); }
    }

    /// <summary>
    /// Sends one usage event and returns the HTTP status, or 0 when no answer came. The body of
    /// the answer is not read.
    /// </summary>
    public async Task<int> ReportUsageAsync(string proof, string installation, string eventName, string appVersion,
        LocalUsagePc pc, LocalUsageStatistics statistics, Guid? uiSessionId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(installation);
        ArgumentException.ThrowIfNullOrEmpty(eventName);
        using var request = Request(HttpMethod.Post, UsagePath, proof);
        request.Content = JsonContent.Create(new { installation, @event = eventName, app = UsageApp(appVersion, uiSessionId), pc, data = statistics }, options: Json);
        try { return (int)((await SendAsync(request, 4096, ct))?.Status ?? 0); }
        catch (InvalidDataException) { return 0; }
    }

    /// <summary>Describes this program run for usage reports and diagnostics.</summary>
    public LocalUsageApp UsageApp(string version, Guid? uiSessionId)
    {
        ArgumentException.ThrowIfNullOrEmpty(version);
        return new("torveto-ai-local", version, sessionId, uiSessionId);
    }

    private static HttpRequestMessage Request(HttpMethod method, string path, string proof)
    {
        if (!OnlineReply.ValidProof(proof)) throw new ArgumentException("Neplatný dôkaz prihlásenia.", nameof(proof));
        return new(method, path) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", proof) } };
    }

    /// <summary>Null when the service could not be reached or did not answer in time.</summary>
    private async Task<OnlineReply?> SendAsync(HttpRequestMessage request, int maxBytes, CancellationToken ct)
    {
        try { return await OnlineReply.SendAsync(http, request, maxBytes, ct); }
        catch (HttpRequestException) { return null; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
    }

    private static bool Refused(HttpStatusCode status) => status is HttpStatusCode.Unauthorized or HttpStatusCode.PaymentRequired or HttpStatusCode.Forbidden;

    private static TorvetoIdentityStatus? Failure(OnlineReply? reply)
        => reply is null ? TorvetoIdentityStatus.Unavailable
            : Refused(reply.Status) ? TorvetoIdentityStatus.Rejected
            : reply.Status != HttpStatusCode.OK ? TorvetoIdentityStatus.Unavailable
            : null;

    public void Dispose() => http.Dispose();
}
