/*
 * Reads, registers and pages projects against a fixed HTTPS origin, and rejects any reply that
 * does not match exactly. Each public method checks its arguments first. Request then checks the
 * session and attaches the bearer token. SendAsync enforces a deadline, maps the status code, caps
 * the body size, rejects duplicate JSON keys and deserializes strictly. ValidateProject then
 * checks each returned project against the identities the caller expects. ListAsync also requires
 * items to come in strictly ascending id order and the cursor to agree with the last item.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torveto.Local.Online;

public sealed record LocalCloudProjectQuestion(
    Guid TurnId,
    string? PreviousResponseId,
    string ProjectName,
    string Question,
    LocalCloudProjectPassage[] Passages,
    string? ScopeKey = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    LocalCloudAnswerContext? Context = null);

public sealed record LocalCloudQuestionResult(
    LocalCloudHistoryDetail History,
    LocalCloudAnswerDocumentRef[] RequestedDocuments);

public sealed record LocalCloudProject(
    Guid OwnerId,
    Guid ProjectId,
    string Name,
    int Mode,
    DateTimeOffset CreatedAtUtc);

public sealed record LocalCloudProjectPage(
    LocalCloudProject[] Projects,
    string? NextCursor);

public sealed class LocalCloudProjectClient : IDisposable
{
    private const string ProjectsPath = "/api/local/v3/projects";
    private const int PageSize = 50;
    private readonly HttpClient http;

    /// <summary>
    /// The default handler disables redirects and cookies, so a 3xx reply reaches SendAsync as a
    /// non-200 status and fails there.
    /// </summary>
    public LocalCloudProjectClient(Uri origin)
        : this(origin, new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false }) { }

    internal LocalCloudProjectClient(Uri origin, HttpMessageHandler handler)
    {
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentNullException.ThrowIfNull(handler);
        if (!origin.IsAbsoluteUri || origin.Scheme != Uri.UriSchemeHttps ||
            origin.Host.Length == 0 || origin.UserInfo.Length != 0 ||
            origin.PathAndQuery != "/" || origin.Fragment.Length != 0)
        {
            throw new ArgumentException("Je potrebný dôveryhodný HTTPS origin bez cesty.", nameof(origin));
        }
        // The timeout is infinite because SendAsync applies its own 15-second deadline to each
        // call, and that deadline also covers reading the body.
        http = new HttpClient(handler) { BaseAddress = origin, Timeout = Timeout.InfiniteTimeSpan };
    }

    public async Task<LocalCloudProject> GetAsync(LocalCloudSession session, Guid owner, Guid project, CancellationToken ct)
    {
        ValidateIds(owner, project);
        using var request = Request(HttpMethod.Get, $"{ProjectsPath}/{project:N}", session);
        var value = await SendAsync<LocalCloudProject>(request, 4096, ct);
        // The owner is never sent in the request, so it is checked only against the reply, which
        // must echo both the owner and the project.
        ValidateProject(value, owner, project);
        return value;
    }

    public async Task<LocalCloudProject> RegisterAsync(LocalCloudSession session, Guid owner, Guid project, string name, CancellationToken ct)
    {
        ValidateIds(owner, project);
        // A null name becomes empty and then fails ValidName; "  Alpha  " is sent as "Alpha".
        name = name?.Trim() ?? "";
        if (!ValidName(name)) throw new ArgumentException("Názov projektu musí obsahovať 1 až 120 znakov bez riadiacich znakov.", nameof(name));
        using var request = Request(HttpMethod.Post, $"{ProjectsPath}/register", session);
        request.Content = JsonContent.Create(new { projectId = project, name });
        var value = await SendAsync<LocalCloudProject>(request, 4096, ct);
        ValidateProject(value, owner, project);
        return value;
    }

    public async Task<LocalCloudProjectPage> ListAsync(LocalCloudSession session, Guid owner, string? after, CancellationToken ct)
    {
        // The cursor must be a canonical lowercase 32-hex-digit id, so it can be appended to the
        // query below without escaping.
        if (owner == Guid.Empty || after is not null && !ValidCursor(after))
            throw new ArgumentException("Neplatný účet alebo stránka projektov.");
        var path = $"{ProjectsPath}?limit={PageSize}" + (after is null ? "" : "&after=" + after);
        using var request = Request(HttpMethod.Get, path, session);
        var page = await SendAsync<LocalCloudProjectPage>(request, 128 * 1024, ct);
        if (page.Projects is null || page.Projects.Length > PageSize) throw InvalidResponse();
        // Ordering starts from the requested cursor, so the first item must sort after it.
        string? previous = after;
        foreach (var item in page.Projects)
        {
            if (item is null) throw InvalidResponse();
            ValidateProject(item, owner, item.ProjectId);
            string itemCursor = item.ProjectId.ToString("N");
            // Ids must rise strictly by ordinal comparison of their "N" form; a repeated id or a
            // step backwards fails.
            if (previous is not null && StringComparer.Ordinal.Compare(itemCursor, previous) <= 0)
                throw InvalidResponse();
            previous = itemCursor;
        }
        // A next cursor is allowed only on a full page of 50 and must equal the last item's id. A
        // short or empty page that still carries a cursor is rejected.
        if (page.NextCursor is not null && (page.Projects.Length != PageSize || page.NextCursor != previous))
            throw InvalidResponse();
        return page;
    }

    private static void ValidateProject(LocalCloudProject? value, Guid owner, Guid project)
    {
        // The reply must have Mode 3, a non-default creation time with a zero offset, and a name
        // that passes the same rule as input names.
        if (value is null || value.OwnerId != owner || value.ProjectId != project ||
            project == Guid.Empty || value.Mode != 3 || value.CreatedAtUtc == default ||
            value.CreatedAtUtc.Offset != TimeSpan.Zero || !ValidName(value.Name))
            throw InvalidResponse();
    }

    /// <summary>
    /// Accepts 1 to 120 characters with no leading or trailing whitespace and no control
    /// characters.
    /// </summary>
    private static bool ValidName(string? value) => value is { Length: > 0 and <= 120 }
        && value == value.Trim() && !string.IsNullOrWhiteSpace(value) && !value.Any(char.IsControl);

    private static bool ValidCursor(string value) =>
        Guid.TryParseExact(value, "N", out var guid) && guid != Guid.Empty && guid.ToString("N") == value;

    private static void ValidateIds(Guid owner, Guid project)
    {
        if (owner == Guid.Empty || project == Guid.Empty)
            throw new ArgumentException("Chýba platná identita účtu alebo projektu.");
    }

    private static HttpRequestMessage Request(HttpMethod method, string path, LocalCloudSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var token = session.AccessToken;
        // An expired session, or a token that is empty, longer than 2048 characters, or contains
        // anything other than ASCII letters, digits, '-' or '_', throws before any request is
        // sent.
        if (session.ExpiresAtUtc <= DateTimeOffset.UtcNow || token is not { Length: > 0 and <= 2048 }
            || token.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
            throw new CloudAccessException();
        return new(method, path)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
        };
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage request, int maxBytes, CancellationToken ct) where T : class
    {
        // The linked source stops the call when either the caller cancels or 15 seconds pass,
        // whichever comes first.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        if (response.StatusCode == HttpStatusCode.Forbidden) throw new CloudPermissionException();
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new CloudAccessException();
        if (response.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException("Cloudový register projektov nie je dostupný.", null, response.StatusCode);
        // A missing Content-Length compares as false here, so a body with no declared length is
        // capped only by the read loop below.
        if (response.Content.Headers.ContentLength > maxBytes) throw InvalidResponse();
        await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var buffer = new MemoryStream();
        var bytes = new byte[4096];
        int count;
        while ((count = await stream.ReadAsync(bytes, deadline.Token)) > 0)
        {
            // With a 4096-byte cap, 4000 bytes already buffered plus a further 200-byte read gives
            // 4200, which is rejected before the write.
            if (buffer.Length + count > maxBytes) throw InvalidResponse();
            buffer.Write(bytes, 0, count);
        }
        try
        {
            // Parsing into a document first lets duplicate keys at any depth be rejected before
            // deserialization. Malformed JSON or an unmapped member surfaces as a JsonException
            // and is rethrown as InvalidDataException.
            using var document = JsonDocument.Parse(buffer.ToArray());
            RejectDuplicates(document.RootElement);
            return JsonSerializer.Deserialize<T>(document.RootElement, Json) ?? throw InvalidResponse();
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Cloud vrátil neplatný register projektov.", exception);
        }
    }

    /// <summary>
    /// Web defaults give camelCase names. With case-insensitive matching off and unmapped members
    /// disallowed, a property in the wrong case or any extra field fails deserialization.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    private static void RejectDuplicates(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                // Names are compared ordinally, so only exact repeats count as duplicates here.
                if (!names.Add(property.Name)) throw InvalidResponse();
                RejectDuplicates(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var element in value.EnumerateArray()) RejectDuplicates(element);
    }

    private static InvalidDataException InvalidResponse() =>
        new("Cloud vrátil neplatnú identitu alebo stránku projektov.");

    /// <summary>
    /// Disposing the HttpClient also disposes the handler it was constructed with.
    /// </summary>
    public void Dispose() => http.Dispose();
}
