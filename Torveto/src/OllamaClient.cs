/*
 * Sends prompts to an Ollama server and reads its model list. GenerateAsync posts one non-streamed
 * api/chat request whose format is the caller's JSON schema, checks the reply against that schema
 * and deserializes it with web defaults. A reply cut off by the output limit raises
 * ModelOutputLimitException; an unparsable or schema-breaking reply raises ModelOutputException.
 * With TORVETO_LLM_DEBUG_DIR set, each request and reply body is written through LlmWireLog. The
 * static helpers read api/tags and api/show: a model counts as usable only when its name is a
 * tagged local name and the server reports the "completion" capability for it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Torveto.Api.LocalCloud;

internal sealed class OllamaClient : ILocalModel, IDisposable
{
    /// <summary>
    /// A structured reply larger than this is treated as broken output rather than buffered.
    /// </summary>
    private const int MaxReplyBytes = 16 * 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http;
    private readonly bool ownsHttp;
    private int? contextTokens;
    private int? outputTokens;
    private bool disposed;

    /// <summary>
    /// Uses the connection described by the TORVETO_LOCAL_OLLAMA_* environment settings.
    /// </summary>
    internal OllamaClient(string model) : this(OllamaConnection.ReadEnvironment(), model)
    {
    }

    internal OllamaClient(OllamaConnection connection, string model)
        : this(model, null, (connection ?? throw new ArgumentNullException(nameof(connection))).CreateClient(), true)
    {
    }

    /// <summary>
    /// Borrows the caller's client (its base address and credentials stay the caller's); disposing
    /// this instance leaves that client open.
    /// </summary>
    internal OllamaClient(string model, int maxOutputTokens, HttpClient http)
        : this(model, maxOutputTokens, http ?? throw new ArgumentNullException(nameof(http)), false)
    {
        if (maxOutputTokens <= 0) throw new ArgumentOutOfRangeException(nameof(maxOutputTokens));
    }

    private OllamaClient(string model, int? maxOutputTokens, HttpClient http, bool ownsHttp)
    {
        if (string.IsNullOrWhiteSpace(model) || model.Length > 256)
        {
            if (ownsHttp) http.Dispose();
            throw new ArgumentException("Zadaj názov lokálneho modelu.");
        }
        ModelName = model;
        outputTokens = maxOutputTokens;
        this.http = http;
        this.ownsHttp = ownsHttp;
    }

    public string ModelName { get; }

    /// <summary>
    /// Sends every later request with the context window and output budget the research plan was
    /// computed for (num_ctx and num_predict).
    /// </summary>
    internal void UseResearchContext(OllamaResearchContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!string.Equals(context.ModelName, ModelName, StringComparison.Ordinal))
            throw new ArgumentException("Kontext rešerše patrí inému modelu.", nameof(context));
        contextTokens = context.ContextTokens;
        outputTokens = context.OutputTokens;
    }

    public async Task<T> GenerateAsync<T>(string system, string input, string schema, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(input);
        JsonElement format;
        try
        {
            using var parsed = JsonDocument.Parse(schema ?? throw new ArgumentNullException(nameof(schema)));
            format = parsed.RootElement.Clone();
        }
        catch (JsonException)
        {
            throw new ArgumentException("Schéma výstupu nie je platný JSON.", nameof(schema));
        }
        var options = new Dictionary<string, int>();
        if (contextTokens is { } context) options["num_ctx"] = context;
        if (outputTokens is { } output) options["num_predict"] = output;
        var body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            model = ModelName,
            messages = new[] { new { role = "system", content = system }, new { role = "user", content = input } },
            stream = false,
            format,
            options
        });
        using var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        // The bearer token travels only in a header, never in the body, so nothing needs redacting.
        var log = await LlmWireLog.BeginAsync("ollama-chat", content, "", cancellationToken);
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/chat") { Content = content };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            if (log is not null) await log.TryCaptureResponseAsync(response, 64 * 1024, cancellationToken);
            response.EnsureSuccessStatusCode();
        }
        byte[] reply;
        try
        {
            reply = await LlmWireLog.ReadBoundedResponseAsync(response, MaxReplyBytes,
                "Odpoveď lokálneho modelu presiahla povolenú veľkosť.", log, cancellationToken);
        }
        catch (InvalidDataException)
        {
            throw new ModelOutputLimitException("Odpoveď lokálneho modelu presiahla povolenú veľkosť.");
        }
        return ReadReply<T>(reply, format);
    }

    /// <summary>
    /// Unwraps message.content from a chat reply, refuses a reply cut off by the output limit and
    /// one that does not satisfy the schema, then deserializes it.
    /// </summary>
    private static T ReadReply<T>(byte[] reply, JsonElement schema)
    {
        string? text;
        string? doneReason;
        try
        {
            using var envelope = JsonDocument.Parse(reply);
            var root = envelope.RootElement;
            doneReason = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("done_reason", out var reason)
                && reason.ValueKind == JsonValueKind.String ? reason.GetString() : null;
            text = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.Object && message.TryGetProperty("content", out var value)
                && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
        catch (JsonException)
        {
            throw new ModelOutputException("Lokálny model vrátil nečitateľnú odpoveď.");
        }
        if (doneReason == "length")
            throw new ModelOutputLimitException("Výstup lokálneho modelu presiahol povolený počet tokenov.");
        if (string.IsNullOrWhiteSpace(text))
            throw new ModelOutputException("Lokálny model vrátil prázdny výsledok.");
        try
        {
            using var output = JsonDocument.Parse(text);
            if (!Conforms(output.RootElement, schema))
                throw new ModelOutputException("Lokálny model vrátil výsledok mimo požadovanej schémy.");
            return output.RootElement.Deserialize<T>(Json)
                ?? throw new ModelOutputException("Lokálny model vrátil prázdny výsledok.");
        }
        catch (JsonException)
        {
            throw new ModelOutputException("Lokálny model nevrátil očakávaný formát.");
        }
    }

    /// <summary>
    /// Checks the schema keywords the workflows use: type, properties, required,
    /// additionalProperties, items, minItems, maxItems, uniqueItems, enum, minLength and maxLength.
    /// Unknown keywords are not enforced.
    /// </summary>
    private static bool Conforms(JsonElement value, JsonElement schema)
    {
        if (schema.ValueKind != JsonValueKind.Object) return true;
        if (schema.TryGetProperty("type", out var type))
        {
            var allowed = type.ValueKind == JsonValueKind.Array ? type.EnumerateArray().Select(t => t.GetString()) : new[] { type.GetString() };
            if (!allowed.Any(name => HasType(value, name))) return false;
        }
        if (schema.TryGetProperty("enum", out var members) && members.ValueKind == JsonValueKind.Array
            && !members.EnumerateArray().Any(member => JsonElement.DeepEquals(member, value)))
            return false;
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                var length = value.GetString()!.Length;
                return !(ReadLimit(schema, "minLength") is { } min && length < min)
                    && !(ReadLimit(schema, "maxLength") is { } max && length > max);
            case JsonValueKind.Array:
                var items = value.EnumerateArray().ToArray();
                if (ReadLimit(schema, "minItems") is { } least && items.Length < least) return false;
                if (ReadLimit(schema, "maxItems") is { } most && items.Length > most) return false;
                if (schema.TryGetProperty("uniqueItems", out var unique) && unique.ValueKind == JsonValueKind.True
                    && items.Where((item, index) => items.Take(index).Any(earlier => JsonElement.DeepEquals(earlier, item))).Any())
                    return false;
                return !schema.TryGetProperty("items", out var itemSchema) || items.All(item => Conforms(item, itemSchema));
            case JsonValueKind.Object:
                var properties = schema.TryGetProperty("properties", out var declared) && declared.ValueKind == JsonValueKind.Object
                    ? declared : default;
                if (schema.TryGetProperty("required", out var required) && required.ValueKind == JsonValueKind.Array
                    && required.EnumerateArray().Any(name => !value.TryGetProperty(name.GetString()!, out _)))
                    return false;
                var closed = schema.TryGetProperty("additionalProperties", out var additional) && additional.ValueKind == JsonValueKind.False;
                foreach (var property in value.EnumerateObject())
                {
                    if (properties.ValueKind == JsonValueKind.Object && properties.TryGetProperty(property.Name, out var propertySchema))
                    {
                        if (!Conforms(property.Value, propertySchema)) return false;
                    }
                    else if (closed) return false;
                }
                return true;
            default:
                return true;
        }
    }

    private static bool HasType(JsonElement value, string? name) => name switch
    {
        "object" => value.ValueKind == JsonValueKind.Object,
        "array" => value.ValueKind == JsonValueKind.Array,
        "string" => value.ValueKind == JsonValueKind.String,
        "boolean" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
        "number" => value.ValueKind == JsonValueKind.Number,
        "integer" => value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out _),
        "null" => value.ValueKind == JsonValueKind.Null,
        _ => true
    };

    private static int? ReadLimit(JsonElement schema, string keyword) =>
        schema.TryGetProperty(keyword, out var limit) && limit.ValueKind == JsonValueKind.Number && limit.TryGetInt32(out var number)
            ? number : null;

    /// <summary>
    /// Accepts a tagged name such as "qwen3:4b" or "owner/model:q4_K_M" (up to two leading path
    /// segments). Untagged names and Ollama's cloud variants ("…:cloud", "…-cloud"), which would
    /// send the documents off this computer, are refused.
    /// </summary>
    internal static bool IsSupportedLocalModelName(string? name) =>
        name is { Length: > 0 and <= 256 }
        && Regex.IsMatch(name, @"\A[A-Za-z0-9][A-Za-z0-9._-]*(?:/[A-Za-z0-9][A-Za-z0-9._-]*){0,2}:[A-Za-z0-9_][A-Za-z0-9._-]*\z")
        && !Regex.IsMatch(name, @"(?::|-)cloud\z", RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns the lowercase 64-digit SHA-256 hex of "sha256:&lt;hex&gt;" or a bare hex digest, and
    /// null for anything else.
    /// </summary>
    internal static string? NormalizeDigest(string? digest)
    {
        if (digest is null) return null;
        var hex = digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) ? digest[7..] : digest;
        return hex.Length == 64 && hex.All(char.IsAsciiHexDigit) ? hex.ToLowerInvariant() : null;
    }

    /// <summary>
    /// Reads the entries of an api/tags reply whose name (or model) is a supported local name;
    /// remote entries and non-objects are skipped. A reply without a models array is refused.
    /// </summary>
    internal static IReadOnlyList<(string Name, JsonElement Entry)> GetLocalModelTags(JsonElement tags)
    {
        if (tags.ValueKind != JsonValueKind.Object || !tags.TryGetProperty("models", out var models)
            || models.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("Ollama vrátila neplatný zoznam modelov.");
        var result = new List<(string Name, JsonElement Entry)>();
        foreach (var entry in models.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object || entry.TryGetProperty("remote_host", out _)) continue;
            var name = ReadString(entry, "name") ?? ReadString(entry, "model");
            if (IsSupportedLocalModelName(name)) result.Add((name!, entry));
        }
        return result;
    }

    internal static IReadOnlyList<string> GetLocalModelNames(JsonElement tags) =>
        GetLocalModelTags(tags).Select(tag => tag.Name).Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Keeps, in order, the names for which ReadLocalCompletionAsync confirms completion.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> CheckModelCapabilitiesAsync(HttpClient client, IEnumerable<string> names, CancellationToken ct)
    {
        var usable = new List<string>();
        foreach (var name in names)
            if (await ReadLocalCompletionAsync(client, name, ct) == true) usable.Add(name);
        return usable;
    }

    /// <summary>
    /// Asks api/show whether the model offers the "completion" capability. Null means the model is
    /// gone (404), is not a local model, or the server does not report capabilities.
    /// </summary>
    internal static async Task<bool?> ReadLocalCompletionAsync(HttpClient client, string name, CancellationToken ct)
    {
        if (!IsSupportedLocalModelName(name)) return null;
        JsonDocument? reply;
        try
        {
            using var response = await client.PostAsJsonAsync("api/show", new { model = name }, ct);
            if (response.StatusCode == HttpStatusCode.NotFound) return null;
            response.EnsureSuccessStatusCode();
            reply = await response.Content.ReadFromJsonAsync<JsonDocument>(ct);
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        using (reply)
        {
            var root = reply?.RootElement ?? default;
            if (root.ValueKind != JsonValueKind.Object || root.TryGetProperty("remote_host", out _)
                || !root.TryGetProperty("capabilities", out var capabilities) || capabilities.ValueKind != JsonValueKind.Array)
                return null;
            return capabilities.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String && item.GetString() == "completion");
        }
    }

    /// <summary>
    /// Lists every installed local model name, whatever its capabilities.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> GetLocalModelNamesAsync(OllamaConnection connection, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(connection);
        using var client = connection.CreateClient(TimeSpan.FromSeconds(20));
        using var tags = await client.GetFromJsonAsync<JsonDocument>("api/tags", ct)
            ?? throw new InvalidOperationException("Ollama nevrátila zoznam modelov.");
        return GetLocalModelNames(tags.RootElement);
    }

    /// <summary>
    /// Lists the installed local models that can answer prompts, sorted ordinally.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> ListLocalModelsAsync(OllamaConnection connection, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(connection);
        using var client = connection.CreateClient(TimeSpan.FromSeconds(20));
        using var tags = await client.GetFromJsonAsync<JsonDocument>("api/tags", ct)
            ?? throw new InvalidOperationException("Ollama nevrátila zoznam modelov.");
        var names = GetLocalModelNames(tags.RootElement).Order(StringComparer.Ordinal).ToArray();
        return await CheckModelCapabilitiesAsync(client, names, ct);
    }

    private static string? ReadString(JsonElement entry, string key) =>
        entry.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (ownsHttp) http.Dispose();
    }
}

/// <summary>
/// The model answered, but its output is unusable: unparsable, empty or outside the schema.
/// </summary>
internal class ModelOutputException(string message) : Exception(message);

/// <summary>
/// The model's output stopped at the output limit, so a smaller request may still succeed.
/// </summary>
internal sealed class ModelOutputLimitException(string message) : ModelOutputException(message);
