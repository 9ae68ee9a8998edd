/*
 * Reads portal credentials out of an OIDC token endpoint answer: access_token, an optional
 * refresh_token and expires_in. Anything else in the answer is ignored; a missing or malformed
 * field means no credentials.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace Torveto.Local.Online;

internal static partial class JusticeBrowserLogin
{
    /// <summary>
    /// True with credentials when access_token is a non-empty string, refresh_token is absent,
    /// null or a non-empty string, and expires_in is a whole number of seconds from 1 to 86,400,
    /// the range JusticeClient accepts.
    /// </summary>
    internal static bool TryReadCredentials(JsonElement response, [NotNullWhen(true)] out JusticeCredentials? credentials)
    {
        credentials = null;
        if (response.ValueKind != JsonValueKind.Object
            || !response.TryGetProperty("access_token", out var access) || access.ValueKind != JsonValueKind.String
            || access.GetString() is not { Length: > 0 } accessToken
            || !response.TryGetProperty("expires_in", out var expires) || expires.ValueKind != JsonValueKind.Number
            || !expires.TryGetInt32(out var seconds) || seconds is < 1 or > 86400)
            return false;
        string? refreshToken = null;
        if (response.TryGetProperty("refresh_token", out var refresh) && refresh.ValueKind != JsonValueKind.Null)
        {
            if (refresh.ValueKind != JsonValueKind.String || refresh.GetString() is not { Length: > 0 } text)
                return false;
            refreshToken = text;
        }
        credentials = new JusticeCredentials(accessToken, refreshToken, seconds);
        return true;
    }
}
