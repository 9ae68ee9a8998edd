/*
 * Manages models on the local model server over its HTTP API: listing installed chat-capable
 * models, streaming a download, and deleting one. Listing is read-only and needs only an enabled
 * connection. Pulling and removal first pass a shared check that requires a local loopback
 * connection and a well-formed model name. JSON replies are read defensively: absent, wrongly
 * typed or out-of-range fields become null instead of failing.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

internal static class OllamaModelOperations
{
    private const string DefaultRegistry = "registry.ollama.ai";
    private const string DefaultNamespace = "library";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Lowercases, appends ":latest" when no colon follows the last slash, then fills in the
    /// default registry and namespace. For example, "Llama3" becomes "llama3:latest", prefixed with
    /// both defaults. "user/m:7b" has one slash, so only the registry is added. "host:5000/ns/m"
    /// gains ":latest" because its colon precedes the last slash, and it is returned without a
    /// prefix.
    /// </summary>
    internal static string NormalizeModelName(string model)
    {
        var normalized = model.ToLowerInvariant();
        var firstSeparator = normalized.IndexOf('/');
        var lastSeparator = normalized.LastIndexOf('/');
        if (normalized.LastIndexOf(':') <= lastSeparator) normalized += ":latest";
        if (lastSeparator < 0) return $"{DefaultRegistry}/{DefaultNamespace}/{normalized}";
        return firstSeparator == lastSeparator ? DefaultRegistry + "/" + normalized : normalized;
    }

    internal static async Task<IReadOnlyList<OllamaInstalledModel>> ListAsync(OllamaConnection connection, CancellationToken ct, HttpMessageHandler? transport = null)
    {
        // A disabled connection yields an empty list without any request.
        if (connection.Mode == "disabled") return [];
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One 20-second deadline, linked to the caller's token, covers the tag request and every
        // per-model check below.
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        using var client = connection.CreateClient(null, transport);
        using var reply = await client.GetFromJsonAsync<JsonDocument>("api/tags", deadline.Token)
            ?? throw new InvalidOperationException("Ollama nevrátila zoznam modelov.");
        var models = new List<OllamaInstalledModel>();
        // DistinctBy keeps the first entry for a repeated name, and the ordinal sort makes the
        // output order stable.
        foreach (var (name, entry) in OllamaClient.GetLocalModelTags(reply.RootElement)
            .DistinctBy(tag => tag.Name, StringComparer.Ordinal)
            .OrderBy(tag => tag.Name, StringComparer.Ordinal))
        {
            var conversational = await OllamaClient.ReadLocalCompletionAsync(client, name, deadline.Token);
            // Models for which the completion check returns null are left out of the list
            // entirely.
            if (conversational is null) continue;
            // Size is kept only if it is a JSON number that fits in a long and is not negative.
            long? size = entry.TryGetProperty("size", out var rawSize) && rawSize.ValueKind == JsonValueKind.Number
                && rawSize.TryGetInt64(out var number) && number >= 0 ? number : null;
            // A missing "details" leaves a default element, which ReadString rejects as a
            // non-object, so both labels become null.
            var details = entry.TryGetProperty("details", out var metadata) ? metadata : default;
            models.Add(new(name, size, OllamaClient.NormalizeDigest(ReadString(entry, "digest")),
                conversational.Value, ReadLabel(details, "parameter_size"), ReadLabel(details, "quantization_level")));
        }
        return models;
    }

    /// <summary>
    /// Reports each progress event through the callback. It returns only after a "success" status,
    /// and throws if the stream ends before one arrives.
    /// </summary>
    internal static async Task PullAsync(OllamaConnection connection, string model, Action<OllamaPullUpdate> report,
        CancellationToken ct, HttpMessageHandler? transport = null)
    {
        // Validation runs before any request, so a rejected name or connection never reaches the
        // server.
        ValidateMutation(connection, model);
        using var client = connection.CreateClient(TimeSpan.FromMinutes(2), transport);
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/pull") { Content = JsonContent.Create(new { name = model, stream = true }) };
        // Reading only the headers lets progress be consumed while the body is still streaming.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        try
        {
            // With top-level values enabled, each newline-separated JSON object in the stream is
            // deserialized in turn. The web defaults match the lowercase field names.
            await foreach (var progress in JsonSerializer.DeserializeAsyncEnumerable<PullEvent>(stream, true, Json, ct))
            {
                ct.ThrowIfCancellationRequested();
                // Ollama can send an application-error JSON object with HTTP 200; it is not progress.
                if (progress?.Error is not null) throw new InvalidOperationException("Ollama nedokončila sťahovanie modelu. Skontroluj pripojenie, miesto na disku a stav Ollamy.");
                if (progress?.Status is not { Length: > 0 } status) throw new InvalidOperationException("Ollama vrátila neplatný stav sťahovania.");
                // Any status not listed, such as per-layer download messages, is reported as
                // "downloading".
                var normalizedStatus = status switch
                {
                    "pulling manifest" => "manifest",
                    "verifying sha256 digest" => "verifying",
                    "writing manifest" or "removing any unused layers" => "finalizing",
                    "success" => "success",
                    _ => "downloading"
                };
                var digest = OllamaClient.NormalizeDigest(progress.Digest);
                // A total is reported only for events with a digest and a positive total.
                var total = digest is null || progress.Total is not > 0 ? null : progress.Total;
                // If the total is null, the lifted comparison is false, so completed is null as
                // well. Total 100 with completed 150 also gives null.
                var completed = progress.Completed is >= 0 and var value && value <= total ? (long?)value : null;
                report(new(normalizedStatus, digest, total, completed));
                if (normalizedStatus == "success") return;
            }
        }
        catch (JsonException)
        {
            // Only malformed JSON lands here; the errors thrown inside the loop are not
            // JsonExceptions and pass through unchanged.
            throw new InvalidOperationException("Ollama vrátila neplatný stav sťahovania.");
        }
        throw new InvalidOperationException("Spojenie s Ollamou sa ukončilo skôr, než potvrdila dokončenie sťahovania.");
    }

    // Returns whether Ollama actually removed an installed model; absence is success
    // for convergence, yet must never be claimed as a deletion.
    internal static async Task<bool> RemoveAsync(OllamaConnection connection, string model, CancellationToken ct, HttpMessageHandler? transport = null)
    {
        ValidateMutation(connection, model);
        using var client = connection.CreateClient(TimeSpan.FromSeconds(20), transport);
        using var request = new HttpRequestMessage(HttpMethod.Delete, "api/delete") { Content = JsonContent.Create(new { name = model }) };
        try
        {
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            // Non-success codes throw; only 404 is caught below, and every other failure
            // propagates.
            response.EnsureSuccessStatusCode();
            return true;
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
    }

    private static void ValidateMutation(OllamaConnection connection, string model)
    {
        // Both conditions must hold: the connection mode is "local" and the address is loopback. A
        // null address fails the pattern.
        if (connection.Mode != "local" || connection.Address is not { IsLoopback: true })
            throw new InvalidOperationException("Modely možno meniť iba v lokálnej Ollame na tomto počítači.");
        // The pattern also rejects a null name, as well as names longer than 256 characters.
        if (model is not { Length: <= 256 } || !OllamaClient.IsSupportedLocalModelName(model))
            throw new ArgumentException("Zadaj presný názov lokálneho modelu s tagom.", nameof(model));
    }

    // Parameter size and quantization are short, display-safe labels only.
    private static string? ReadLabel(JsonElement entry, string key) => ReadString(entry, key) is { Length: > 0 and <= 40 } value
        && value.All(character => char.IsAsciiLetterOrDigit(character) || character is ' ' or '-' or '+' or ',' or '.' or '_') ? value : null;

    private static string? ReadString(JsonElement entry, string key)
    {
        // Returns null for a non-object entry, including a default element, for a missing key, or
        // for a non-string value.
        return entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Every field is nullable because any of them may be absent from a given event.
    /// </summary>
    private sealed record PullEvent(string? Status, string? Digest, long? Total, long? Completed, string? Error);
}

/// <summary>
/// Status is one of the normalized labels above; byte counts are null when the event did not supply
/// consistent values.
/// </summary>
internal sealed record OllamaPullUpdate(string Status, string? Digest, long? TotalBytes, long? CompletedBytes);
