/*
 * Wraps the court portal's JSON API behind bearer-token requests and turns its responses into
 * user, case and document records. Every call goes through RequestAsync, which may refresh
 * credentials before attaching the current access token. For JSON calls, GetJsonAsync then reads a
 * size-capped body, and GetPagesAsync walks list pages until the count from the first page is
 * reached. All the lock-guarded state (credentials, refreshAt, expiresAt) is shared with the
 * background refresh loop started by the constructor. Dispose cancels that loop through lifetime.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Torveto.Local.Online;

public sealed partial class JusticeClient : IJusticeClient, IDisposable
{
    /// <summary>
    /// Page size is sent in every list query, and any page with more rows than this is rejected as
    /// malformed; TotalPages divides by it too.
    /// </summary>
    private const int PageSize = 50;
    /// <summary>
    /// Cap on a buffered JSON body, enforced both against Content-Length and while reading.
    /// </summary>
    private const int MaxJsonBytes = 32 * 1024 * 1024;
    private const long MaxDownloadBytes = 100L * 1024 * 1024;
    private readonly HttpClient http;
    /// <summary>
    /// Guards credentials, refreshAt and expiresAt, which request building, SessionExpired and the
    /// refresh code all touch.
    /// </summary>
    private readonly object credentialGate = new();
    /// <summary>
    /// One-slot semaphore, so at most one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim refreshGate = new(1, 1);
    /// <summary>
    /// Cancelled only by Dispose; its token is what the refresh loop receives.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private JusticeCredentials credentials;
    private DateTimeOffset refreshAt;
    private DateTimeOffset expiresAt;
    /// <summary>
    /// Nonzero marks the session as ended regardless of expiry time; read with Volatile because it
    /// is used as a flag across threads.
    /// </summary>
    private int revoked;
    private int refreshFailures;
    /// <summary>
    /// When set, list calls return after the first page even if the total count is larger.
    /// </summary>
    private readonly bool firstPageOnly;

    public bool SessionExpired
    {
        get
        {
            // True once revoked, or once expiresAt has passed and no refresh can help: there is no
            // refresh token, or refreshing has already failed at least twice.
            lock (credentialGate)
                return Volatile.Read(ref revoked) != 0 || (DateTimeOffset.UtcNow >= expiresAt && (credentials.RefreshToken is null || Volatile.Read(ref refreshFailures) >= 2));
        }
    }

    /// <summary>
    /// Wraps a bare token with no refresh token and an assumed 240-second lifetime, so no refresh
    /// loop is started.
    /// </summary>
    public JusticeClient(string accessToken, bool firstPageOnly)
        : this(new JusticeCredentials(accessToken, null, 240), firstPageOnly)
    {
    }

    /// <summary>
    /// Disables redirects and cookies, so the Authorization header is only sent where BaseAddress
    /// points and no session state is kept between requests.
    /// </summary>
    public JusticeClient(JusticeCredentials credentials, bool firstPageOnly)
        : this(credentials, firstPageOnly, new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false })
    {
    }

    internal JusticeClient(string accessToken, bool firstPageOnly, HttpMessageHandler handler)
        : this(new JusticeCredentials(accessToken, null, 240), firstPageOnly, handler)
    {
    }

    internal JusticeClient(JusticeCredentials credentials, bool firstPageOnly, HttpMessageHandler handler)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        // Tokens must pass ValidToken, and lifetimes are limited to 1 second through 24 hours;
        // this range also keeps NextRefresh's arithmetic in bounds.
        if (!ValidToken(credentials.AccessToken) || (credentials.RefreshToken is not null && !ValidToken(credentials.RefreshToken)) || credentials.ExpiresInSeconds is < 1 or > 86400)
            throw new ArgumentException("Neplatný prihlasovací dôkaz Justice.", nameof(credentials));
        ArgumentNullException.ThrowIfNull(handler);
        this.credentials = credentials;
        // Both times are computed from the same lifetime, so refreshAt always lands before
        // expiresAt, as the NextRefresh example shows.
        refreshAt = NextRefresh(credentials.ExpiresInSeconds);
        expiresAt = DateTimeOffset.UtcNow.AddSeconds(credentials.ExpiresInSeconds);
        this.firstPageOnly = firstPageOnly;
        // The client owns and later disposes the handler, including one passed in by a caller.
        http = new HttpClient(handler, disposeHandler: true)
        {
            BaseAddress = new Uri("https://obcan.justice.sk/"),
            Timeout = TimeSpan.FromSeconds(45)
        };
        // Started without awaiting and runs until lifetime is cancelled; the discard keeps the
        // constructor synchronous.
        if (credentials.RefreshToken is not null)
            _ = RefreshLoopAsync(lifetime.Token);
    }

    public async Task<JusticeUser> GetUserAsync(CancellationToken cancellationToken = default)
    {
        using var data = await GetJsonAsync("/pilot/api/essp-service/api/user", cancellationToken);
        var row = data.RootElement;
        var id = RequiredId(row, "id");
        var name = Text(row, "meno");
        // An empty name or one over 500 characters fails the whole call, even though Text allows
        // up to 4096.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 500)
            throw Invalid();
        return new(id, name);
    }

    public async Task<JusticeList<JusticeCase>> GetCasesAsync(CancellationToken cancellationToken = default)
        => await GetPagesAsync("/pilot/api/essp-service/api/spisy", "spisy", "datumPodania",
            ParseCase, maxPages: 1000, progress: null, cancellationToken);

    public async Task<JusticeList<JusticeCase>> GetCasesAsync(Action<JusticeProgress>? progress, CancellationToken cancellationToken = default)
        => await GetPagesAsync("/pilot/api/essp-service/api/spisy", "spisy", "datumPodania",
            ParseCase, maxPages: 1000, progress, cancellationToken);

    public Task<JusticeList<JusticeDocument>> GetDocumentsAsync(long caseId, CancellationToken cancellationToken = default)
    {
        // Checked before GetPagesAsync runs, so a bad id throws right away and not from the
        // returned task.
        if (caseId <= 0)
            throw new ArgumentOutOfRangeException(nameof(caseId));
        return GetPagesAsync(
            $"/pilot/api/essp-service/api/spisy/{caseId}/dokumenty",
            "dokumenty",
            "datum_vytvorenia",
            row => ParseDocument(row, caseId),
            maxPages: 2000,
            progress: null,
            cancellationToken);
    }

    public Task<JusticeList<JusticeDocument>> GetDocumentsAsync(long caseId, Action<JusticeProgress>? progress, CancellationToken cancellationToken = default)
    {
        if (caseId <= 0)
            throw new ArgumentOutOfRangeException(nameof(caseId));
        return GetPagesAsync(
            $"/pilot/api/essp-service/api/spisy/{caseId}/dokumenty",
            "dokumenty",
            "datum_vytvorenia",
            row => ParseDocument(row, caseId),
            maxPages: 2000,
            progress,
            cancellationToken);
    }

    public async Task DownloadAsync(long caseId, string downloadId, Stream destination, CancellationToken cancellationToken = default)
    {
        if (caseId <= 0)
            throw new ArgumentOutOfRangeException(nameof(caseId));
        // Control characters are refused; everything else is percent-escaped below, so the id
        // stays a single path segment.
        if (string.IsNullOrWhiteSpace(downloadId) || downloadId.Length > 512 || downloadId.Any(char.IsControl))
            throw new ArgumentException("Neplatný identifikátor dokumentu.", nameof(downloadId));
        ArgumentNullException.ThrowIfNull(destination);
        if (!destination.CanWrite) throw new ArgumentException("Cieľ nie je zapisovateľný.", nameof(destination));
        var uri = $"/pilot/api/essp-service/api/spisy/{caseId}/dokumenty/{Uri.EscapeDataString(downloadId)}/download";
        using var request = await RequestAsync(uri, cancellationToken);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // Throws before any byte is written if the status is not a success.
        EnsureSuccess(response);
        // A declared length over the cap fails early; missing or wrong headers are still caught by
        // the running total below.
        if (response.Content.Headers.ContentLength is > MaxDownloadBytes)
            throw new InvalidDataException("Dokument je príliš veľký.");
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        var buffer = new byte[64 * 1024];
        long total = 0;
        while (await source.ReadAsync(buffer, cancellationToken) is var count && count > 0)
        {
            total += count;
            // The check comes after earlier chunks were already written, so an oversized body
            // leaves a partial copy in destination.
            if (total > MaxDownloadBytes)
                throw new InvalidDataException("Dokument je príliš veľký.");
            await destination.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
        }
    }

    /// <summary>
    /// Collects rows from all pages into one list. Progress is reported once before each request
    /// (the total is unknown until page 1 arrives) and once after the count is known. A page that
    /// returns no rows before the total is reached throws, and so does running past maxPages.
    /// </summary>
    private async Task<JusticeList<T>> GetPagesAsync<T>(string path, string property, string sort,
        Func<JsonElement, T> parse, int maxPages, Action<JusticeProgress>? progress, CancellationToken cancellationToken)
    {
        var results = new List<T>();
        // Taken only from the first page, so later changes in the server count don't move the
        // goal.
        long? total = null;
        int? firstPageCount = null;
        for (var page = 0; page < maxPages; page++)
        {
            progress?.Invoke(new(page + 1, total is null ? null : TotalPages(total.Value), results.Count));
            var uri = $"{path}?page={page}&size={PageSize}&sortDirection=DESC&sortProperty={sort}";
            JsonDocument data;
            try
            {
                data = await GetJsonAsync(uri, cancellationToken);
            }
            catch (HttpRequestException exception)
            {
                throw new HttpRequestException(
                    $"Stranu {page + 1} sa nepodarilo načítať z Justice" +
                    (exception.StatusCode is { } status ? $" (HTTP {(int)status})" : " kvôli spojeniu") + ".",
                    exception,
                    exception.StatusCode);
            }
            catch (InvalidDataException exception)
            {
                throw new InvalidDataException($"Strana {page + 1}: {exception.Message}", exception);
            }
            catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
            {
                throw new HttpRequestException($"Stranu {page + 1} sa nepodarilo načítať z Justice: vypršal časový limit.", exception);
            }
            using (data)
            {
                var root = data.RootElement;
                // Every page must carry its row array and a non-negative pageParams.totalCount;
                // anything else fails the whole listing.
                if (root.ValueKind != JsonValueKind.Object ||
                    !root.TryGetProperty(property, out var rows) || rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() > PageSize ||
                    !root.TryGetProperty("pageParams", out var pageParams) || pageParams.ValueKind != JsonValueKind.Object ||
                    !pageParams.TryGetProperty("totalCount", out var count) || count.ValueKind != JsonValueKind.Number ||
                    !count.TryGetInt64(out var value) || value < 0)
                    throw new InvalidDataException($"Strana {page + 1}: neplatný formát zoznamu Justice.");
                total ??= value;
                progress?.Invoke(new(page + 1, TotalPages(total.Value), results.Count));
                try
                {
                    foreach (var row in rows.EnumerateArray())
                        results.Add(parse(row));
                }
                catch (InvalidDataException exception)
                {
                    throw new InvalidDataException($"Strana {page + 1}: neplatné údaje v zozname Justice.", exception);
                }
                // The first page's row count is returned so callers can tell how much a
                // first-page-only result covers.
                if (page == 0)
                    firstPageCount = rows.GetArrayLength();
                // Example with total 120 and full pages: 50 and then 100 are below 120, so the
                // loop continues; after 120 rows it returns on the third page.
                if (!firstPageOnly && results.Count < total.Value && rows.GetArrayLength() != 0) continue;
                if (!firstPageOnly && results.Count < total.Value) throw new InvalidDataException("Neúplný zoznam z portálu Justice.");
                return new(results, total.Value, firstPageOnly, firstPageCount);
            }
        }
        throw new InvalidDataException("Zoznam z portálu Justice prekročil limit strán.");
    }

    /// <summary>
    /// Rounds up and never returns 0: 120 rows gives 2 + 1 = 3 pages, 100 gives 2, and 0 gives 1.
    /// </summary>
    private static long TotalPages(long total) => Math.Max(1, total / PageSize + (total % PageSize == 0 ? 0 : 1));

    /// <summary>
    /// Caller owns and must dispose the returned document.
    /// </summary>
    private async Task<JsonDocument> GetJsonAsync(string path, CancellationToken cancellationToken)
    {
        using var request = await RequestAsync(path, cancellationToken);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        EnsureSuccess(response);
        if (response.Content.Headers.ContentLength is > MaxJsonBytes)
            throw new InvalidDataException("Odpoveď jednej strany prekročila limit 32 MB.");
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        // The body is buffered whole because JsonDocument.Parse is given a byte array, which is
        // why the running cap is needed.
        using var data = new MemoryStream();
        var buffer = new byte[16 * 1024];
        while (await source.ReadAsync(buffer, cancellationToken) is var count and > 0)
        {
            if (data.Length + count > MaxJsonBytes)
                throw new InvalidDataException("Odpoveď jednej strany prekročila limit 32 MB.");
            data.Write(buffer, 0, count);
        }
        try
        {
            // Nesting deeper than 32 levels fails as a JsonException and becomes
            // InvalidDataException below.
            return JsonDocument.Parse(data.ToArray(), new JsonDocumentOptions { MaxDepth = 32 });
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Neplatná odpoveď portálu Justice.", exception);
        }
    }

    private async Task<HttpRequestMessage> RequestAsync(string path, CancellationToken cancellationToken)
    {
        bool refreshNeeded;
        // The check runs under the lock, but the refresh is awaited outside it, since a lock
        // cannot span an await.
        lock (credentialGate)
            refreshNeeded = credentials.RefreshToken is not null && DateTimeOffset.UtcNow >= refreshAt;
        if (refreshNeeded)
            await RefreshAsync(true, cancellationToken);
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        // Reads the token again after any refresh, so the request carries the newest one.
        lock (credentialGate)
            request.Headers.Authorization = new("Bearer", credentials.AccessToken);
        return request;
    }

    private static bool ValidToken(string token)
        => !string.IsNullOrWhiteSpace(token) && token.Length <= 16384 && !token.Any(ch => ch is < '!' or > '~');

    /// <summary>
    /// Schedules the refresh a fifth of the lifetime early, but at least 1 and at most 60 seconds
    /// early, and never more than 240 seconds ahead. For 240 that is 240 - 48 = 192; for 3600 it is
    /// 3540, capped to 240; for 1 it is 1 - 1 = 0, raised to 1.
    /// </summary>
    private static DateTimeOffset NextRefresh(int seconds)
        => DateTimeOffset.UtcNow.AddSeconds(Math.Max(1, Math.Min(240,
            seconds - Math.Min(60, Math.Max(1, seconds / 5)))));

    internal Task RefreshNowAsync(CancellationToken cancellationToken = default)
        => RefreshAsync(false, cancellationToken);

    private static void EnsureSuccess(HttpResponseMessage response)
    {
        // Both 401 and 403 map to one exception type, so callers can treat either as a lost
        // session.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException("Prihlásenie do portálu Justice vypršalo alebo prístup nie je povolený.");
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException("Portál Justice požiadavku nespracoval.", null, response.StatusCode);
    }

    private static JusticeCase ParseCase(JsonElement row)
    {
        var id = RequiredId(row, "id");
        var caseNumber = Text(row, "spisovaZnacka");
        if (string.IsNullOrWhiteSpace(caseNumber))
            throw Invalid();
        // With no court object this is a default element; Text returns null for it because its
        // kind is not Object.
        var court = row.TryGetProperty("sud", out var item) && item.ValueKind == JsonValueKind.Object ? item : default;
        // A count that is missing, negative or not an integer becomes null and does not fail the
        // row.
        long? documents = row.TryGetProperty("pocetDokumentov", out var documentCount)
            && documentCount.ValueKind == JsonValueKind.Number && documentCount.TryGetInt64(out var count) && count >= 0 ? count : null;
        return new(id, caseNumber, Text(row, "predmetKonania"), Text(court, "kod"), Text(court, "nazov"), Text(row, "datumPodania"), documents);
    }

    private static JusticeDocument ParseDocument(JsonElement row, long caseId)
    {
        // A row whose spisId differs from the requested case throws, which fails the whole page.
        if (RequiredId(row, "spisId") != caseId) throw Invalid();
        long? size = null;
        // Size may arrive as a JSON number or as a numeric string; negative or unparsable values
        // become null.
        if (row.TryGetProperty("velkost", out var rawSize) &&
            ((rawSize.ValueKind == JsonValueKind.Number && rawSize.TryGetInt64(out var number)) ||
             (rawSize.ValueKind == JsonValueKind.String && long.TryParse(rawSize.GetString(), out number))) &&
            number >= 0)
            size = number;
        return new(Text(row, "downloadGuid"), caseId, Text(row, "nazov"), Text(row, "nazovAutor"), Text(row, "datumZaevidovane"),
            Text(row, "typFormat"), Text(row, "typDokumentu"), Text(row, "druhDokumentu"), size);
    }

    private static long RequiredId(JsonElement row, string field)
    {
        if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty(field, out var item)
            || item.ValueKind != JsonValueKind.Number || !item.TryGetInt64(out var id) || id <= 0)
            throw Invalid();
        return id;
    }

    private static string? Text(JsonElement row, string field)
    {
        // A missing field and an explicit JSON null both become null.
        if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty(field, out var item) || item.ValueKind == JsonValueKind.Null)
            return null;
        string? value;
        // Any other kind, such as a number, or a string over 4096 characters throws and fails the
        // row.
        if (item.ValueKind != JsonValueKind.String || (value = item.GetString())?.Length > 4096)
            throw Invalid();
        return value;
    }

    private static InvalidDataException Invalid() => new("Neplatná odpoveď portálu Justice.");

    public void Dispose()
    {
        // Cancelling first stops the refresh loop from using the HttpClient after it is disposed.
        lifetime.Cancel();
        http.Dispose();
    }
}
