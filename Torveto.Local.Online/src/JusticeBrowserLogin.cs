/*
 * Launches a browser over a DevTools pipe, opens a new window with a flat session, turns on
 * network and page events, then navigates to the portal. Observe marks requests whose responses
 * pass a filter. When such a request finishes, MonitorAsync reads its body, parses credentials,
 * checks the user and completes a shared task source that the sign-in awaits. The wait ends when
 * the caller cancels or the browser stops. The test entry uses a loopback page, a headless browser
 * and a check that always passes.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Torveto.Local.Online;

/// <summary>Opens the public Ministry login in the locally installed browser engine.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static partial class JusticeBrowserLogin
{
    const string Portal = "https://obcan.justice.sk/sudny-spis/spisy";
    internal const string TokenEndpoint = "/pilot/prihlasenie/realms/RESS_DMZ/protocol/openid-connect/token";
    /// <summary>
    /// Caps a token response body at 65,536 bytes; empty or larger bodies are ignored.
    /// </summary>
    const int MaxTokenResponse = 64 * 1_024;

    /// <summary>
    /// Uses the real portal, the strict token-endpoint filter and the online user check, with a
    /// visible browser and no tracing.
    /// </summary>
    public static Task<JusticeCredentials> SignInAsync(string executable, string profileDirectory, CancellationToken cancellationToken) =>
        SignInCoreAsync(executable, profileDirectory, Portal, IsTokenResponse, ValidateUserAsync, false, null, cancellationToken);

    internal static async Task<string> SignInForTestsAsync(string executable, string profileDirectory, Uri localPage, CancellationToken cancellationToken, Action<string>? trace = null)
    {
        if (localPage.Scheme != Uri.UriSchemeHttp || localPage.Host != IPAddress.Loopback.ToString() || localPage.UserInfo.Length != 0) throw new ArgumentException("The synthetic page must use IPv4 loopback.", nameof(localPage));
        // The inline filter accepts only a 200 response from the same scheme, host and port at
        // path /token; user checking always passes and only the access token is returned.
        return (await SignInCoreAsync(executable, profileDirectory, localPage.AbsoluteUri,
            response => response.TryGetProperty("url", out JsonElement url) && url.ValueKind == JsonValueKind.String && Uri.TryCreate(url.GetString(), UriKind.Absolute, out Uri? requestUri) &&
                requestUri.Scheme == localPage.Scheme && requestUri.Host == localPage.Host && requestUri.Port == localPage.Port && requestUri.AbsolutePath == "/token" &&
                response.TryGetProperty("status", out JsonElement status) && status.ValueKind == JsonValueKind.Number && status.TryGetInt32(out int responseStatus) && responseStatus == 200,
            (_, _) => Task.FromResult(true), true, trace, cancellationToken)).AccessToken;
    }

    /// <summary>
    /// The session id, set once attaching succeeds, decides which events count, and
    /// matchingRequests carries request ids from responseReceived to loadingFinished.
    /// </summary>
    static async Task<JusticeCredentials> SignInCoreAsync(string executable, string profileDirectory, string portal, Func<JsonElement, bool> acceptsResponse, Func<string, CancellationToken, Task<bool>> validatesUser, bool headless, Action<string>? trace, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using ChromiumPipe browser = ChromiumPipe.Start(executable, profileDirectory, headless);
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, browser.Stopped);
        // Continuations run asynchronously, so the awaiting code never runs inline on the event or
        // monitor thread; TrySetResult lets later matches be ignored once one has succeeded.
        TaskCompletionSource<JusticeCredentials> token = new(TaskCreationOptions.RunContinuationsAsynchronously);
        ConcurrentDictionary<string, byte> matchingRequests = new(StringComparer.Ordinal);
        string? session = null;

        // Started without being awaited, once per finished request; every failure is traced and
        // swallowed, so one bad body never faults the sign-in.
        async Task MonitorAsync(string requestId)
        {
            try
            {
                JsonElement response = await browser.SendAsync("Network.getResponseBody", new { requestId }, session, linked.Token);
                string body = response.GetProperty("body").GetString() ?? "";
                // The protocol may return the body base64-encoded; otherwise the text is encoded
                // as UTF-8 before parsing.
                byte[] bytes = response.TryGetProperty("base64Encoded", out JsonElement encoded) && encoded.ValueKind == JsonValueKind.True ? Convert.FromBase64String(body) : System.Text.Encoding.UTF8.GetBytes(body);
                if (bytes.Length is > 0 and <= MaxTokenResponse && JsonSerializer.Deserialize<JsonElement>(bytes) is { ValueKind: JsonValueKind.Object } tokenResponse && TryReadCredentials(tokenResponse, out JusticeCredentials? credentials))
                {
                    trace?.Invoke("body");
                    // If the user check returns false, the task stays pending and the wait
                    // continues for another token response.
                    if (await validatesUser(credentials.AccessToken, linked.Token)) token.TrySetResult(credentials);
                }
            }
            catch (OperationCanceledException) when (linked.IsCancellationRequested) { }
            catch (Exception exception)
            {
                // Known I/O and parsing failures are traced as "body-timeout" and all others as
                // "body-failed".
                trace?.Invoke(exception is TimeoutException or ArgumentException or FormatException or InvalidDataException or IOException or JsonException ? "body-timeout" : "body-failed");
            }
        }

        void Observe(JsonElement message)
        {
            // Traces every event's method name, before any filtering.
            if (message.TryGetProperty("method", out JsonElement diagnosticMethod) && diagnosticMethod.ValueKind == JsonValueKind.String) trace?.Invoke(diagnosticMethod.GetString()!);
            // Ignores events that arrive before the session is known or come from another session,
            // and events whose request id is missing, empty or longer than 256 characters.
            if (session is null || !message.TryGetProperty("sessionId", out JsonElement sender) || sender.ValueKind != JsonValueKind.String || sender.GetString() != session ||
                !message.TryGetProperty("method", out JsonElement method) || method.ValueKind != JsonValueKind.String ||
                !message.TryGetProperty("params", out JsonElement parameters) || parameters.ValueKind != JsonValueKind.Object ||
                !parameters.TryGetProperty("requestId", out JsonElement identifier) || identifier.ValueKind != JsonValueKind.String ||
                identifier.GetString() is not { Length: > 0 and <= 256 } requestId) return;
            // For example, a matching response with id "12.3" is recorded. Its later
            // loadingFinished removes "12.3" and starts MonitorAsync, while loadingFailed only
            // drops it. Because the id is removed, each request is read at most once.
            if (method.GetString() == "Network.responseReceived" && parameters.TryGetProperty("response", out JsonElement response) && acceptsResponse(response))
            {
                matchingRequests.TryAdd(requestId, 0);
                trace?.Invoke("matched-response");
            }
            else if (method.GetString() == "Network.loadingFinished" && matchingRequests.TryRemove(requestId, out _))
            {
                trace?.Invoke("matched-finished");
                _ = MonitorAsync(requestId);
            }
            else if (method.GetString() == "Network.loadingFailed") _ = matchingRequests.TryRemove(requestId, out _);
        }

        // Subscribed before any command and removed in finally, so the handler never outlives this
        // call.
        browser.EventReceived += Observe;
        try
        {
            JsonElement target = await browser.SendAsync("Target.createTarget", new { url = "about:blank", newWindow = true }, null, linked.Token);
            string targetId = target.GetProperty("targetId").GetString() ?? throw new InvalidDataException("Prehliadač neotvoril prihlásenie.");
            JsonElement attached = await browser.SendAsync("Target.attachToTarget", new { targetId, flatten = true }, null, linked.Token);
            session = attached.GetProperty("sessionId").GetString() ?? throw new InvalidDataException("Prihlásenie sa nepodarilo pripojiť.");
            // Network events must be on before navigating, or the token request's events would not
            // be delivered.
            await browser.SendAsync("Network.enable", null, session, linked.Token);
            await browser.SendAsync("Page.enable", null, session, linked.Token);
            await browser.SendAsync("Page.navigate", new { url = portal }, session, linked.Token);
            // Returns the first credentials that pass the user check, with no timeout beyond the
            // linked token.
            return await token.Task.WaitAsync(linked.Token);
        }
        finally
        {
            browser.EventReceived -= Observe;
        }
    }

    /// <summary>
    /// Proves the token works by fetching the user through JusticeClient; a failure throws and
    /// MonitorAsync catches it, so this only ever returns true.
    /// </summary>
    static async Task<bool> ValidateUserAsync(string proof, CancellationToken cancellationToken)
    {
        using JusticeClient client = new(proof, true);
        await client.GetUserAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Requires https, the exact portal host on the default port, no user info, the exact token
    /// path with no query, and status 200.
    /// </summary>
    internal static bool IsTokenResponse(JsonElement response) =>
        response.ValueKind == JsonValueKind.Object && response.TryGetProperty("url", out JsonElement tokenUrl) && tokenUrl.ValueKind == JsonValueKind.String &&
        Uri.TryCreate(tokenUrl.GetString(), UriKind.Absolute, out Uri? requestUri) && requestUri.Scheme == Uri.UriSchemeHttps &&
        requestUri.Host == "obcan.justice.sk" && requestUri.IsDefaultPort && requestUri.UserInfo.Length == 0 && requestUri.AbsolutePath == TokenEndpoint && requestUri.Query.Length == 0 &&
        response.TryGetProperty("status", out JsonElement status) && status.ValueKind == JsonValueKind.Number && status.TryGetInt32(out int responseStatus) && responseStatus == 200;

    /// <summary>
    /// Returns false with an empty token when no credentials can be read.
    /// </summary>
    internal static bool TryReadToken(JsonElement response, out string token)
    {
        token = "";
        if (!TryReadCredentials(response, out JusticeCredentials? credentials)) return false;
        token = credentials.AccessToken;
        return true;
    }
}
