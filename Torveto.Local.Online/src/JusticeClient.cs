/*
 * Defines immutable records for a portal user, a court case with an optional document count, and a
 * case document with an optional size, and the client's token refresh: an OIDC refresh_token
 * grant at the portal's token endpoint, run by a background loop shortly before the access token
 * expires and by a request that finds the refresh due.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace Torveto.Local.Online;

public sealed record JusticeUser(long Id, string Name);
public sealed record JusticeCase(long Id, string Number, string Subject, string CourtCode, string CourtName, string Filed, long? DocumentCount = null);
public sealed record JusticeDocument(string DownloadId, long CaseId, string Name, string Author, string Registered, string Format, string Type, string Kind, long? Size);

public sealed partial class JusticeClient
{
    /// <summary>Cap on a token endpoint answer, as for the browser sign-in.</summary>
    private const int MaxTokenBytes = 64 * 1024;
    /// <summary>After a failed attempt the next one waits this long.</summary>
    private static readonly TimeSpan RefreshRetry = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Refreshes whenever refreshAt comes, until Dispose cancels the token or the portal refuses
    /// the refresh token. Failed attempts are counted and retried; nothing escapes the loop.
    /// </summary>
    private async Task RefreshLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && Volatile.Read(ref revoked) == 0)
        {
            TimeSpan wait;
            lock (credentialGate)
                wait = refreshAt - DateTimeOffset.UtcNow;
            try
            {
                if (wait > TimeSpan.Zero)
                    await Task.Delay(wait, cancellationToken);
                await RefreshAsync(true, cancellationToken);
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested) { return; }
            catch (UnauthorizedAccessException) { return; }
        }
    }

    /// <summary>
    /// Trades the refresh token for new credentials. With dueToRequest the call does nothing when
    /// another caller already refreshed, and a failed attempt leaves the current token in use (the
    /// portal then decides); otherwise the failure is thrown. A refused refresh token (400, 401,
    /// 403) ends the session for good with UnauthorizedAccessException.
    /// </summary>
    private async Task RefreshAsync(bool dueToRequest, CancellationToken cancellationToken)
    {
        await refreshGate.WaitAsync(cancellationToken);
        try
        {
            string? refreshToken;
            string accessToken;
            lock (credentialGate)
            {
                if (Volatile.Read(ref revoked) != 0)
                    throw new UnauthorizedAccessException("Prihlásenie do portálu Justice vypršalo alebo prístup nie je povolený.");
                if (dueToRequest && DateTimeOffset.UtcNow < refreshAt)
                    return;
                refreshToken = credentials.RefreshToken;
                accessToken = credentials.AccessToken;
            }
            if (refreshToken is null)
                throw new InvalidOperationException("Prihlásenie Justice nemá obnovovací token.");
            JusticeCredentials next;
            try
            {
                next = await RequestTokenAsync(refreshToken, accessToken, cancellationToken);
            }
            catch (UnauthorizedAccessException)
            {
                Volatile.Write(ref revoked, 1);
                throw;
            }
            catch (Exception exception) when (exception is HttpRequestException or InvalidDataException
                || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            {
                Interlocked.Increment(ref refreshFailures);
                lock (credentialGate)
                    refreshAt = DateTimeOffset.UtcNow + RefreshRetry;
                if (dueToRequest)
                    return;
                throw;
            }
            lock (credentialGate)
            {
                credentials = next;
                refreshAt = NextRefresh(next.ExpiresInSeconds);
                expiresAt = DateTimeOffset.UtcNow.AddSeconds(next.ExpiresInSeconds);
            }
            Volatile.Write(ref refreshFailures, 0);
        }
        finally
        {
            refreshGate.Release();
        }
    }

    /// <summary>
    /// Posts the refresh_token grant. The client id is the access token's "azp" claim when the
    /// token is a JWT, since a public OIDC client must name itself. An answer without a new
    /// refresh token keeps the old one.
    /// </summary>
    private async Task<JusticeCredentials> RequestTokenAsync(string refreshToken, string accessToken, CancellationToken cancellationToken)
    {
        var form = new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = refreshToken };
        if (ClientId(accessToken) is { } clientId)
            form["client_id"] = clientId;
        using var request = new HttpRequestMessage(HttpMethod.Post, JusticeBrowserLogin.TokenEndpoint) { Content = new FormUrlEncodedContent(form) };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (response.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException("Prihlásenie do portálu Justice vypršalo alebo prístup nie je povolený.");
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException("Portál Justice neobnovil prihlásenie.", null, response.StatusCode);
        if (response.Content.Headers.ContentLength is > MaxTokenBytes)
            throw new InvalidDataException("Neplatná odpoveď portálu Justice.");
        var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        JusticeCredentials? read;
        try
        {
            using var document = JsonDocument.Parse(body.Length <= MaxTokenBytes ? body : throw Invalid());
            if (!JusticeBrowserLogin.TryReadCredentials(document.RootElement, out read))
                throw Invalid();
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Neplatná odpoveď portálu Justice.", exception);
        }
        var next = new JusticeCredentials(read.AccessToken, read.RefreshToken ?? refreshToken, read.ExpiresInSeconds);
        if (!ValidToken(next.AccessToken) || !ValidToken(next.RefreshToken!))
            throw Invalid();
        return next;
    }

    /// <summary>The "azp" claim of a JWT access token, or null for any other token.</summary>
    private static string? ClientId(string accessToken)
    {
        var parts = accessToken.Split('.');
        if (parts.Length != 3)
            return null;
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            using var claims = JsonDocument.Parse(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=')));
            return claims.RootElement.ValueKind == JsonValueKind.Object && claims.RootElement.TryGetProperty("azp", out var azp)
                && azp.ValueKind == JsonValueKind.String && azp.GetString() is { Length: > 0 and <= 256 } id && ValidToken(id) ? id : null;
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            return null;
        }
    }
}
