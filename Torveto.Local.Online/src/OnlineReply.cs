/*
 * Shared plumbing of the account clients (entitlement, identity, profile, pairing): send one
 * request, keep the status and the server's Date, read a size-capped body, and parse it as a flat
 * JSON object whose names appear once. Any other shape is refused as InvalidDataException.
 */
using System.Net;
using System.Text.Json;

namespace Torveto.Local.Online;

/// <summary>A status, the server's Date header and a body that stayed within its cap.</summary>
internal sealed record OnlineReply(HttpStatusCode Status, DateTimeOffset? ServerUtc, byte[] Body)
{
    /// <summary>
    /// Sends the request and buffers at most maxBytes of the body; a larger body, declared or
    /// read, throws InvalidDataException.
    /// </summary>
    internal static async Task<OnlineReply> SendAsync(HttpClient http, HttpRequestMessage request, int maxBytes, CancellationToken ct)
    {
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.Content.Headers.ContentLength > maxBytes) throw new InvalidDataException("Odpoveď servera je príliš veľká.");
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        int count;
        while ((count = await stream.ReadAsync(chunk, ct)) > 0)
        {
            if (buffer.Length + count > maxBytes) throw new InvalidDataException("Odpoveď servera je príliš veľká.");
            buffer.Write(chunk, 0, count);
        }
        return new(response.StatusCode, response.Headers.Date, buffer.ToArray());
    }

    /// <summary>
    /// Parses a flat object (depth 4) and refuses repeated names, so one field cannot be read two
    /// ways. The caller disposes the document.
    /// </summary>
    internal JsonDocument ParseObject()
    {
        JsonDocument document;
        try { document = JsonDocument.Parse(Body, new JsonDocumentOptions { MaxDepth = 4 }); }
        catch (JsonException exception) { throw new InvalidDataException("Neplatná odpoveď servera.", exception); }
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || root.EnumerateObject().Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() != root.EnumerateObject().Count())
        {
            document.Dispose();
            throw new InvalidDataException("Neplatná odpoveď servera.");
        }
        return document;
    }

    /// <summary>A string of 1 to maxLength characters without control characters, or an exception.</summary>
    internal static string Text(JsonElement root, string name, int maxLength)
        => OptionalText(root, name, maxLength) ?? throw new InvalidDataException("Neplatná odpoveď servera.");

    /// <summary>Null when the field is missing or JSON null; otherwise the same rule as Text.</summary>
    internal static string? OptionalText(JsonElement root, string name, int maxLength)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind != JsonValueKind.String || value.GetString() is not { Length: > 0 } text
            || text.Length > maxLength || text.Any(char.IsControl))
            throw new InvalidDataException("Neplatná odpoveď servera.");
        return text;
    }

    /// <summary>An ISO 8601 time at offset zero; other offsets and default are refused.</summary>
    internal static DateTimeOffset? OptionalTime(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind != JsonValueKind.String || !value.TryGetDateTimeOffset(out var time)
            || time.Offset != TimeSpan.Zero || time == default)
            throw new InvalidDataException("Neplatný čas v odpovedi servera.");
        return time;
    }

    /// <summary>
    /// A proof travels as a bearer token: 1 to 4096 visible ASCII characters, so nothing can break
    /// out of the Authorization header.
    /// </summary>
    internal static bool ValidProof(string? proof) => proof is { Length: > 0 and <= 4096 } && proof.All(c => c is > ' ' and <= '~');

    /// <summary>An origin is an absolute HTTPS address with a host and nothing after it.</summary>
    internal static Uri RequireOrigin(Uri origin)
    {
        ArgumentNullException.ThrowIfNull(origin);
        if (!origin.IsAbsoluteUri || origin.Scheme != Uri.UriSchemeHttps || origin.Host.Length == 0 || origin.UserInfo.Length != 0
            || origin.PathAndQuery != "/" || origin.Fragment.Length != 0)
            throw new ArgumentException("Je potrebný dôveryhodný HTTPS origin bez cesty.", nameof(origin));
        return origin;
    }
}
