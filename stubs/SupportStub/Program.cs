/*
 * Stands in for the maker's support receiver (the online service that takes support feedback from
 * the local web program), which cannot be had here. It listens on 127.0.0.1 only and answers the
 * two calls SupportFeedbackEndpoints makes: GET api/local/v2/support/feedback/capabilities (the
 * diagnostics version it takes: 2, so the local program sends the message without an online
 * identity check) and POST api/local/v2/support/feedback. Each message with a kind, subject and
 * text is kept, exactly as received, as a JSON file in the folder it prints, and the receipt
 * confirms it; an incomplete one gets 400 and is not kept. It checks no account proofs, so a
 * message sent under an account (a bearer token) is refused with 401.
 *
 * Usage: SupportStub [port] [folder]; the port defaults to 5089, the folder to a new one under the
 * temporary folder. Point the web program at it with TORVETO_LOCAL_SUPPORT_URL=http://127.0.0.1:PORT.
 */
using System.Text.Json.Nodes;

var port = args.Length > 0 && int.TryParse(args[0], out var given) ? given : 5089;
var folder = Path.GetFullPath(args.Length > 1 ? args[1]
    : Path.Combine(Path.GetTempPath(), "torveto-support-" + Guid.NewGuid().ToString("N")));
Directory.CreateDirectory(folder);

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{port}");

app.MapGet("/api/local/v2/support/feedback/capabilities", () => Results.Json(new { diagnosticsVersion = 2 }));
app.MapPost("/api/local/v2/support/feedback", async (HttpRequest request) =>
{
    if (request.Headers.Authorization.Count > 0) return Results.Json(new { error = "account proofs are not checked here" }, statusCode: 401);
    using var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    var message = JsonNode.Parse(body.ToArray()) as JsonObject;
    if (new[] { "kind", "subject", "message" }.Any(name => string.IsNullOrWhiteSpace((string?)message?[name])))
        return Results.Json(new { error = "kind, subject and message are required" }, statusCode: 400);
    // Written through a temporary file, then moved, so the folder never holds half a message.
    var file = Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMddTHHmmssfff}-{Guid.NewGuid():N}.json");
    await File.WriteAllBytesAsync(file + ".tmp", body.ToArray());
    File.Move(file + ".tmp", file);
    Console.WriteLine($"Received {Path.GetFileName(file)}: {(string?)message!["kind"]}, {(string?)message["subject"]}");
    return Results.Json(new { sent = true, userId = (Guid?)null });
});
Console.WriteLine($"Support stand-in: http://127.0.0.1:{port}, messages in {folder}");
app.Run();
