/*
 * Stands in for the Ollama server (the local language-model server, https://ollama.com), which
 * cannot be had here. It listens on 127.0.0.1 only and answers the HTTP calls Torveto makes:
 * GET api/version, GET api/tags, POST api/show, GET api/ps, POST api/pull (NDJSON progress),
 * DELETE api/delete and POST api/chat. Its models are a list it keeps: the names given on the
 * command line (default qwen3:4b), extended by pull and shortened by delete; an unknown model gets
 * 404 {"error":"model 'x' not found"}. A chat reply has no fixed answers: SchemaFiller fills the
 * JSON schema the request carries (format) from the request's own text, so ids come only from
 * those the prompt offers and every text is copied verbatim from the offered passage that shares
 * most words with the question. options.num_predict is honoured: a longer reply is cut and marked
 * done_reason "length", as Ollama does.
 *
 * Usage: OllamaStub [port] [model ...]; the port defaults to TORVETO_LOCAL_OLLAMA_PORT, else 11434.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var port = args.Length > 0 && int.TryParse(args[0], out var given) ? given
    : int.TryParse(Environment.GetEnvironmentVariable("TORVETO_LOCAL_OLLAMA_PORT"), out var configured) ? configured : 11434;
var models = new List<string>(args.SkipWhile(arg => int.TryParse(arg, out _)).Select(Models.Normalize).Distinct());
if (models.Count == 0) models.Add("qwen3:4b");
var loaded = new Dictionary<string, int>();
var gate = new object();

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{port}");

string? Find(string? name)
{
    if (name is null) return null;
    lock (gate) return models.FirstOrDefault(model => model == Models.Normalize(name));
}
IResult NotFound(string? name) => Results.Json(new { error = $"model '{name}' not found" }, statusCode: 404);
async Task<JsonObject> Body(HttpRequest request) =>
    await JsonNode.ParseAsync(request.Body) as JsonObject ?? throw new BadHttpRequestException("JSON object expected");
string? NameOf(JsonObject body) => (string?)(body["model"] ?? body["name"]);

app.MapGet("/api/version", () => Results.Json(new { version = "0.12.6" }));
app.MapGet("/api/tags", () =>
{
    lock (gate) return Results.Json(new { models = models.Select(Models.Entry).ToArray() });
});
app.MapGet("/api/ps", () =>
{
    lock (gate)
        return Results.Json(new
        {
            models = loaded.Select(pair =>
            {
                var entry = Models.Entry(pair.Key);
                entry["size_vram"] = 0;
                entry["context_length"] = pair.Value;
                entry["expires_at"] = DateTime.UtcNow.AddMinutes(5).ToString("O");
                return entry;
            }).ToArray()
        });
});
app.MapPost("/api/show", async (HttpRequest request) =>
{
    var body = await Body(request);
    if (Find(NameOf(body)) is not { } model) return NotFound(NameOf(body));
    var entry = Models.Entry(model);
    return Results.Json(new
    {
        modelfile = $"FROM {model}",
        parameters = "",
        template = "{{ .Prompt }}",
        details = entry["details"],
        model_info = new Dictionary<string, object> { ["general.architecture"] = "stub", ["stub.context_length"] = 40960 },
        capabilities = model.Contains("embed") ? new[] { "embedding" } : new[] { "completion" },
        modified_at = entry["modified_at"]
    });
});
app.MapPost("/api/pull", async (HttpContext context) =>
{
    var body = await Body(context.Request);
    var name = NameOf(body);
    if (name is null || !Regex.IsMatch(name, @"\A[A-Za-z0-9][A-Za-z0-9._/-]*(?::[A-Za-z0-9._-]+)?\z"))
        return Results.Json(new { error = "invalid model name" }, statusCode: 400);
    var model = Models.Normalize(name);
    var total = (long)Models.Entry(model)["size"]!;
    var digest = "sha256:" + Models.Digest(model);
    var events = new List<object> { new { status = "pulling manifest" } };
    events.AddRange(new[] { 0, total / 2, total }.Select(done => (object)new { status = "pulling " + digest[7..19], digest, total, completed = done }));
    events.AddRange([new { status = "verifying sha256 digest" }, new { status = "writing manifest" }, new { status = "success" }]);
    lock (gate) if (!models.Contains(model)) models.Add(model);
    if ((bool?)body["stream"] == false) return Results.Json(new { status = "success" });
    context.Response.ContentType = "application/x-ndjson";
    foreach (var item in events)
    {
        await context.Response.WriteAsync(JsonSerializer.Serialize(item) + "\n");
        await context.Response.Body.FlushAsync();
        await Task.Delay(50);
    }
    return Results.Empty;
});
app.MapDelete("/api/delete", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (gate)
    {
        if (Find(NameOf(body)) is not { } model) return NotFound(NameOf(body));
        models.Remove(model);
        loaded.Remove(model);
    }
    return Results.Ok();
});
app.MapPost("/api/chat", async (HttpRequest request) =>
{
    var body = await Body(request);
    if (Find(NameOf(body)) is not { } model) return NotFound(NameOf(body));
    var messages = body["messages"] as JsonArray ?? [];
    var input = messages.LastOrDefault(m => (string?)m?["role"] == "user")?["content"]?.GetValue<string>() ?? "";
    var options = body["options"] as JsonObject;
    lock (gate) loaded[model] = (int?)options?["num_ctx"] ?? 4096;
    var content = SchemaFiller.Answer(input, body["format"]);
    // Ollama counts tokens; the stand-in charges one token per four UTF-8 bytes.
    var limit = (int?)options?["num_predict"] ?? -1;
    var bytes = Encoding.UTF8.GetBytes(content);
    var cut = limit > 0 && bytes.Length > limit * 4L;
    if (cut) content = Encoding.UTF8.GetString(bytes, 0, limit * 4).TrimEnd('\uFFFD');
    return Results.Json(new
    {
        model,
        created_at = DateTime.UtcNow.ToString("O"),
        message = new { role = "assistant", content },
        done = true,
        done_reason = cut ? "length" : "stop",
        prompt_eval_count = (messages.ToJsonString().Length + 3) / 4,
        eval_count = (Encoding.UTF8.GetByteCount(content) + 3) / 4
    });
});
app.Run();

/// <summary>
/// Names and the listing entry of a kept model; sizes and digests are derived from the name.
/// </summary>
static class Models
{
    internal static string Normalize(string name) =>
        name.LastIndexOf(':') > name.LastIndexOf('/') ? name.ToLowerInvariant() : name.ToLowerInvariant() + ":latest";

    internal static string Digest(string name) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(name)));

    internal static JsonObject Entry(string name)
    {
        var size = Regex.Match(name, @":(\d+(?:\.\d+)?)([bm])", RegexOptions.IgnoreCase);
        return new JsonObject
        {
            ["name"] = name,
            ["model"] = name,
            ["modified_at"] = "2025-01-01T00:00:00Z",
            ["size"] = 1_000_000_000L + Convert.ToInt64(Digest(name)[..6], 16) * 100,
            ["digest"] = Digest(name),
            ["details"] = new JsonObject
            {
                ["format"] = "gguf",
                ["family"] = name.Split(':')[0].Split('/')[^1],
                ["parameter_size"] = size.Success ? size.Groups[1].Value + size.Groups[2].Value.ToUpperInvariant() : null,
                ["quantization_level"] = "Q4_K_M"
            }
        };
    }
}

/// <summary>
/// Fills a JSON schema from the prompt. The prompt's JSON objects that carry an "id" are its
/// offered items (documents, sources, lines, claims, excerpts); their text fields are the passages.
/// Ids are taken only from those items (or from the schema's enum), texts are the segment of the
/// best-matching passage that shares most words with the question, booleans are true, and arrays
/// hold one item per offered item where the items carry an id, else one item.
/// </summary>
static class SchemaFiller
{
    sealed record Item(string Id, string Text, string[] Refs, List<Item> Children, string Collection);
    sealed record Scope(Item? Bound, Item? Focus);
    static readonly JsonSerializerOptions Relaxed = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly string[] TextKeys = ["text", "line", "context", "quote", "linkedQuote", "content", "excerpt"];

    internal static string Answer(string input, JsonNode? format)
    {
        JsonNode? root = null;
        try { root = JsonNode.Parse(input); } catch (JsonException) { }
        var items = new List<Item>();
        if (root is not null) Walk(root, "", null, items);
        else
            foreach (Match line in Regex.Matches(input, @"^\W*([A-Z][A-Za-z]?\d+(?:L\d+)?)[\]:)]\s*(.+)$", RegexOptions.Multiline))
                items.Add(new(line.Groups[1].Value, line.Groups[2].Value.Trim(), [], [], ""));
        var question = (root as JsonObject)?["question"] is JsonValue q && q.TryGetValue<string>(out var text) ? text
            : (root as JsonObject)?["task"] is JsonValue t && t.TryGetValue<string>(out var task) ? task : "";
        var filler = new Filler(items, (root as JsonObject)?["id"] is JsonValue ? items.FirstOrDefault() : null,
            Words(question), input);
        if (format is not JsonObject schema) return filler.Segment(filler.Best(filler.Passages(null)), int.MaxValue);
        return (filler.Value(schema, "", new Scope(filler.RootBound, null)) ?? new JsonObject()).ToJsonString(Relaxed);
    }

    static void Walk(JsonNode node, string collection, Item? parent, List<Item> items)
    {
        if (node is JsonArray array)
        {
            foreach (var element in array) if (element is not null) Walk(element, collection, parent, items);
            return;
        }
        if (node is not JsonObject obj) return;
        var owner = parent;
        if (obj["id"] is JsonValue id && id.TryGetValue<string>(out var value))
        {
            var text = string.Join("\n", obj.Where(p => TextKeys.Contains(p.Key, StringComparer.OrdinalIgnoreCase)
                && p.Value is JsonValue v && v.GetValueKind() == JsonValueKind.String).Select(p => (string)p.Value!));
            var refs = obj.Where(p => p.Key.EndsWith("Id") || p.Key.EndsWith("Ids"))
                .SelectMany(p => p.Value is JsonArray list ? list.Select(x => x?.ToString()) : [p.Value?.ToString()])
                .OfType<string>().Where(r => r.Length > 0).ToArray();
            owner = new Item(value, text, refs, [], collection);
            (parent?.Children ?? items).Add(owner);
        }
        foreach (var (key, child) in obj) if (child is not null) Walk(child, key, owner, items);
    }

    static string[] Words(string text) => Regex.Matches(text.ToLowerInvariant(), @"\p{L}[\p{L}\p{N}]{2,}|\p{N}+")
        .Select(m => char.IsDigit(m.Value[0]) ? m.Value : m.Value[..Math.Min(5, m.Value.Length)]).Distinct().ToArray();

    sealed class Filler(List<Item> top, Item? rootBound, string[] question, string input)
    {
        internal Item? RootBound => rootBound;
        IEnumerable<Item> All => top.SelectMany(Flatten);
        static IEnumerable<Item> Flatten(Item item) => item.Children.SelectMany(Flatten).Prepend(item);

        /// <summary>
        /// The passages a field may cite: the bound item's own passages or those it refers to,
        /// otherwise every offered passage that is not itself a claim about others.
        /// </summary>
        internal List<Item> Passages(Item? bound)
        {
            List<Item> found;
            if (bound is not null)
            {
                found = Flatten(bound).Skip(1).Where(i => i.Text.Length > 0 && i.Children.Count == 0).ToList();
                if (found.Count == 0 && bound.Refs.Length > 0)
                    found = bound.Refs.Select(r => All.FirstOrDefault(i => i.Id == r && i.Text.Length > 0)
                        ?? new Item(r, bound.Text, [], [], "")).ToList();
                if (found.Count == 0) found = [bound];
                return found;
            }
            found = All.Where(i => i.Text.Length > 0 && i.Children.Count == 0 && i.Refs.Length == 0).ToList();
            if (found.Count == 0) found = All.Where(i => i.Text.Length > 0).ToList();
            return found.Count > 0 ? found : [new Item("", input, [], [], "")];
        }

        int Score(string text, Item? bound) =>
            Words(text).Intersect(bound is null ? question : question.Concat(Words(bound.Text))).Count();

        List<Item> Ranked(Scope scope) =>
            Passages(scope.Bound).OrderByDescending(p => p == scope.Focus ? int.MaxValue : Score(p.Text, scope.Bound)).ToList();

        internal Item Best(List<Item> passages) => passages.OrderByDescending(p => Score(p.Text, null)).First();

        /// <summary>
        /// The line or sentence of the passage that shares most words with the question, cut at a
        /// word boundary to the schema's maxLength; it is always a verbatim part of the passage.
        /// </summary>
        internal string Segment(Item passage, int maxLength, Item? bound = null)
        {
            var segments = passage.Text.Split('\n')
                .SelectMany(line => line.Length > 300 ? Regex.Split(line, @"(?<=[.!?;])\s+") : [line])
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            if (segments.Count == 0) return "";
            var best = segments.OrderByDescending(s => Score(s, bound)).ThenByDescending(s => s.Length).First();
            if (best.Length <= maxLength) return best;
            var cut = best.LastIndexOf(' ', Math.Max(0, maxLength - 1));
            return best[..(cut > 0 ? cut : maxLength)].TrimEnd();
        }

        internal JsonNode? Value(JsonObject schema, string name, Scope scope)
        {
            var type = schema["type"] is JsonArray types
                ? types.Select(x => (string?)x).FirstOrDefault(x => x != "null") : (string?)schema["type"];
            if (schema["enum"] is JsonArray members) return JsonValue.Create(Choose(members, 1, scope).FirstOrDefault());
            var focus = scope.Focus ?? Ranked(scope)[0];
            return (type ?? (schema["properties"] is null ? "string" : "object")) switch
            {
                "object" => Object(schema, scope with { Focus = focus }),
                "array" => Array(schema, name, scope with { Focus = focus }),
                "boolean" => JsonValue.Create(true),
                "integer" or "number" => JsonValue.Create((double?)schema["minimum"] ?? 0),
                "null" => null,
                _ => JsonValue.Create(name == "id" && scope.Bound is not null ? scope.Bound.Id
                    : IsId(name) ? focus.Id : Segment(focus, (int?)schema["maxLength"] ?? int.MaxValue, scope.Bound))
            };
        }

        JsonObject Object(JsonObject schema, Scope scope)
        {
            var result = new JsonObject();
            if (schema["properties"] is JsonObject properties)
                foreach (var (key, property) in properties)
                    if (property is JsonObject propertySchema) result[key] = Value(propertySchema, key, scope);
            return result;
        }

        JsonArray Array(JsonObject schema, string name, Scope scope)
        {
            var min = (int?)schema["minItems"] ?? 0;
            var max = (int?)schema["maxItems"] ?? int.MaxValue;
            var count = Math.Min(Math.Max(min, 1), max);
            if (schema["items"] is not JsonObject items) return [];
            if (items["enum"] is JsonArray members)
                return [.. Choose(members, count, scope).Select(member => (JsonNode?)JsonValue.Create(member))];
            if (items["properties"] is JsonObject properties && properties.ContainsKey("id"))
            {
                // One record per offered item: the bound item's own children, the top-level items
                // named like this array, those that refer to others (claims), or all top-level items.
                var offered = scope.Bound?.Children is { Count: > 0 } children ? children
                    : top.Where(i => i.Collection == name).ToList() is { Count: > 0 } named ? named
                    : top.Where(i => i.Refs.Length > 0).ToList() is { Count: > 0 } claims ? claims : top;
                return [.. offered.Take(max).Select(item => (JsonNode?)Object(items, new Scope(item, null)))];
            }
            var ranked = Ranked(scope);
            if (IsId(name)) return [.. ranked.Take(count).Select(p => (JsonNode?)JsonValue.Create(p.Id))];
            return [.. Enumerable.Range(0, count).Select(index => Value(items, name, scope with { Focus = ranked[index % ranked.Count] }))];
        }

        /// <summary>
        /// Enum members that are offered ids are ranked like passages; other members (roles,
        /// relations) by the words they share with the question and the focused passage.
        /// </summary>
        IEnumerable<string> Choose(JsonArray members, int count, Scope scope)
        {
            var values = members.Select(m => m?.ToString()).OfType<string>().ToList();
            var offered = Ranked(scope).Concat(All).Select(p => p.Id).Where(values.Contains).Distinct().ToList();
            var focusText = scope.Focus?.Text ?? "";
            var rest = values.Where(v => v.Length > 0 && !offered.Contains(v))
                .OrderByDescending(v => Words(v).Intersect(question.Concat(Words(focusText))).Count());
            return offered.Concat(rest).Concat(values.Where(v => v.Length == 0)).Take(count);
        }

        static bool IsId(string name) => name == "id" || name.EndsWith("Id") || name.EndsWith("Ids");
    }
}
