/*
 * Sends bearer-authorized HTTPS requests to the cloud history and answer service and rejects any
 * response whose shape or identifiers differ from what was asked. Every authorized call builds its
 * message through Request, which refuses a malformed token before anything is sent. It then passes
 * through SendAsync, which applies a deadline, maps 401 and 403 to access and permission
 * exceptions, caps the body size and deserializes JSON. Each caller then checks the result against
 * its own project, chat, thread or turn and throws InvalidDataException on any mismatch. The one
 * HttpClient is shared by all calls and released in Dispose.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using Torveto.Local.Licensing;

namespace Torveto.Local.Online;

public sealed class LocalCloudHistoryClient : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The relaxed encoder leaves
    /// non-ASCII text, such as accented letters in questions and documents, unescaped in outgoing
    /// bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    /// <summary>
    /// Byte cap for full thread details and answer replies: 12 * 1024 * 1024 = 12,582,912 bytes.
    /// </summary>
    private const int MaxHistoryBytes = 12 * 1024 * 1024;
    /// <summary>
    /// Requested page length. ListAsync also uses it to reject oversized pages and to decide when a
    /// next cursor is allowed.
    /// </summary>
    private const int PageSize = 50;
    /// <summary>
    /// Byte cap for one history page and for the project job list, 131,072 bytes.
    /// </summary>
    private const int MaxHistoryPageBytes = 128 * 1024;
    private const string HistoryPath = "/api/local/v3/history";
    private const string AnswersPath = "/api/local/v3/cloud-answers";
    private readonly HttpClient http;

    /// <summary>
    /// The default handler neither follows redirects nor stores cookies. Any 3xx therefore reaches
    /// SendAsync as a non-OK status and throws, and no cookie state carries between calls.
    /// </summary>
    public LocalCloudHistoryClient(Uri origin)
        : this(origin, new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        })
    {
    }

    /// <summary>
    /// The HttpClient created here takes ownership of the handler and disposes it along with
    /// itself.
    /// </summary>
    internal LocalCloudHistoryClient(Uri origin, HttpMessageHandler handler)
    {
        if (!origin.IsAbsoluteUri
            || origin.Scheme != Uri.UriSchemeHttps
            || origin.Host.Length == 0
            || origin.UserInfo.Length != 0
            || origin.PathAndQuery != "/"
            || origin.Fragment.Length != 0)
        {
            throw new ArgumentException("Je potrebný dôveryhodný HTTPS origin bez cesty.", nameof(origin));
        }

        // The infinite client timeout leaves all timing to the linked per-call tokens. This lets
        // answer calls wait 115 seconds while others get 15.
        http = new HttpClient(handler)
        {
            BaseAddress = origin,
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    public async Task<LocalCloudSession> OpenSessionAsync(
        string proof,
        string installation,
        Guid subject,
        CancellationToken ct)
    {
        // The proof string travels as the bearer token, so it must pass the same format check as
        // access tokens.
        using var request = Request(
            HttpMethod.Post,
            "/api/local/v2/cloud-session",
            proof);
        request.Content = JsonContent.Create(new { installation });
        var result = await SendAsync<SessionResponse>(request, 8192, ct);
        // ReadSession rejects a session issued for any subject other than the expected one.
        return ReadSession(result, subject);
    }

    public async Task<LocalCloudSession> RefreshSessionAsync(
        LocalCloudSession session,
        string installation,
        Guid subject,
        CancellationToken ct)
    {
        // Checked locally, so an absent or expired refresh token fails with CloudAccessException
        // without a request.
        if (session.RefreshToken is null
            || session.RefreshExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            throw new CloudAccessException();
        }
        using var request = Request(
            HttpMethod.Post,
            "/api/local/v2/cloud-session/refresh",
            session.RefreshToken);
        request.Content = JsonContent.Create(new { installation });
        var result = ReadSession(await SendAsync<SessionResponse>(request, 8192, ct), subject);
        // Only the access token and its expiry may change on refresh. A different device, refresh
        // token or refresh expiry makes the reply invalid.
        if (result.DeviceId != session.DeviceId
            || result.RefreshToken != session.RefreshToken
            || result.RefreshExpiresAtUtc != session.RefreshExpiresAtUtc)
        {
            throw InvalidResponse();
        }
        return result;
    }

    public async Task<LocalCloudDeviceList> ListDevicesAsync(LocalCloudSession session, CancellationToken ct)
    {
        using var request = Request(HttpMethod.Get, "/api/local/v3/cloud-devices", session.AccessToken);
        var result = await SendAsync<LocalCloudDeviceList>(request, 256 * 1024, ct);
        // The list fails if it has no current device, more than 1000 entries, a blank or
        // over-256-character name, an expiry not after creation, or a repeated device ID.
        // Distinct().Count() equals Length only when all IDs are unique.
        if (result.CurrentDeviceId == Guid.Empty || result.Devices is null || result.Devices.Length > 1000
            || result.Devices.Any(d => d.DeviceId == Guid.Empty || string.IsNullOrWhiteSpace(d.Name)
                || d.Name.Length > 256 || d.ExpiresAtUtc <= d.CreatedAtUtc)
            || result.Devices.Select(d => d.DeviceId).Distinct().Count() != result.Devices.Length)
        {
            throw InvalidResponse();
        }
        return result;
    }

    public async Task RevokeDeviceAsync(LocalCloudSession session, Guid device, CancellationToken ct)
    {
        if (device == Guid.Empty) throw new ArgumentException("Chýba zariadenie.");
        // Format D writes the GUID with hyphens, unlike the N format used by the history and
        // answer paths.
        using var request = Request(
            HttpMethod.Post,
            $"/api/local/v3/cloud-devices/{device:D}/revoke",
            session.AccessToken);
        request.Content = JsonContent.Create(new { });
        // A 200 reply without Revoked set to true still counts as failure.
        var result = await SendAsync<RevokeResponse>(request, 1024, ct);
        if (!result.Revoked) throw InvalidResponse();
    }

    private static LocalCloudSession ReadSession(SessionResponse result, Guid subject)
    {
        // The session must name the expected subject, be unexpired and carry a valid access token.
        // Refresh data is all or nothing: either device, refresh token and refresh expiry are all
        // null, or the device is non-empty, the refresh token is valid and exactly 43 characters
        // long, and the refresh expiry is not before the access expiry. A reply with a refresh
        // token but no device fails.
        if (result.Subject != subject || result.ExpiresAtUtc <= DateTimeOffset.UtcNow
            || !ValidBearer(result.AccessToken)
            || (!(result.DeviceId is null && result.RefreshToken is null
                    && result.RefreshExpiresAtUtc is null)
                && (result.DeviceId is not { } device || device == Guid.Empty
                    || !ValidBearer(result.RefreshToken)
                    || result.RefreshToken!.Length != 43
                    || result.RefreshExpiresAtUtc is null
                    || result.RefreshExpiresAtUtc < result.ExpiresAtUtc)))
            throw InvalidResponse();
        return new LocalCloudSession(
            result.AccessToken, result.ExpiresAtUtc, result.DeviceId, result.RefreshToken,
            result.RefreshExpiresAtUtc);
    }

    /// <summary>True when the cloud session service rejects an unauthenticated request.</summary>
    public async Task<bool> SessionServiceAvailableAsync(CancellationToken ct)
    {
        // This call bypasses SendAsync, so it sets its own 15-second deadline linked to the
        // caller's token.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        // Sent without Authorization, so a live service is expected to refuse it with 401 or 403.
        // A 404, 405 or 503 means the endpoint is absent or down and yields false.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/local/v2/cloud-session")
        {
            Content = JsonContent.Create(new { })
        };
        using var response = await http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed
            or HttpStatusCode.ServiceUnavailable)
        {
            return false;
        }
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            return true;
        }
        // Any other status, including 200 or a redirect, matches neither outcome and throws with
        // the status attached. The body is never read.
        throw new HttpRequestException(
            "Dostupnosť cloudového spojenia sa nepodarilo overiť.", null, response.StatusCode);
    }

    public async Task<LocalCloudHistoryPage> ListAsync(
        LocalCloudSession session,
        Guid project,
        string? after,
        CancellationToken ct,
        bool archived = false)
    {
        // A cursor must be a thread ID from the same project, so a page from one project cannot
        // continue another.
        if (project == Guid.Empty
            || after != null && !MatchesProject(after, project)) throw new ArgumentException("Neplatný projekt alebo stránka histórie.");
        // Format N writes the project as 32 hex digits without hyphens.
        var path = $"{HistoryPath}?projectId={project:N}&limit={PageSize}";
        if (after != null) path += "&after=" + after;
        if (archived) path += "&archived=true";
        using var request = Request(HttpMethod.Get, path, session.AccessToken);
        var page = await SendAsync<LocalCloudHistoryPage>(request, MaxHistoryPageBytes, ct);
        // Each thread must be non-null, belong to this project, be created via local and carry the
        // requested archive flag. Its ThreadId must parse back to this project and to its own
        // ChatId. IDs must be unique and, after a cursor, all ordinally greater than it, so paging
        // only moves forward. A NextCursor is allowed only on a full page and must equal the last
        // ID. With 50 threads ending in X the cursor must be X; with 49 threads any cursor fails.
        if (page.Threads is null
            || page.Threads.Length > PageSize
            || page.Threads.Any(thread => thread is null
                || thread.ProjectId != project
                || thread.CreatedVia != "local"
                || thread.Archived != archived
                || !LocalCloudThreadId.TryParse(
                    thread.ThreadId, out var threadProject, out var threadChat)
                || threadProject != project
                || threadChat != thread.ChatId)
            || page.Threads.Select(thread => thread.ThreadId).Distinct(StringComparer.Ordinal).Count()
                != page.Threads.Length
            || (after != null
                && page.Threads.Any(thread => StringComparer.Ordinal.Compare(thread.ThreadId, after) <= 0))
            || (page.NextCursor != null
                && (page.Threads.Length < PageSize
                    || page.NextCursor != page.Threads[^1].ThreadId)))
            throw InvalidResponse();
        return page;
    }

    public async Task<LocalCloudHistoryDetail> ReadAsync(
        LocalCloudSession session,
        Guid project,
        string threadId,
        CancellationToken ct)
    {
        // Project ownership is checked before the request, and ValidateDetail then requires the
        // reply to echo the same thread ID.
        if (!MatchesProject(threadId, project)) throw new ArgumentException("Chat nepatrí do projektu.");
        using var request = Request(HttpMethod.Get, HistoryPath + "/" + threadId, session.AccessToken);
        var result = await SendAsync<LocalCloudHistoryDetail>(request, MaxHistoryBytes, ct);
        ValidateDetail(result, threadId);
        return result;
    }

    public async Task<object> ChangeStateAsync(
        LocalCloudSession session,
        Guid project,
        string threadId,
        string action,
        CancellationToken ct)
    {
        // Only three actions are accepted, and the same string becomes the last path segment.
        if (!MatchesProject(threadId, project)
            || action is not ("archive" or "restore" or "delete")) throw new ArgumentException("Neplatný chat alebo akcia.");
        using var request = Request(
            HttpMethod.Post,
            $"{HistoryPath}/{threadId}/state/{action}",
            session.AccessToken);
        var result = await SendAsync<HistoryChange>(request, 2048, ct);
        // Returned as object. Its runtime type is the private HistoryChange record, echoing the
        // thread and action compared ordinally.
        if (result.ThreadId != threadId || result.Action != action) throw InvalidResponse();
        return result;
    }

    public async Task<bool> AnswersAvailableAsync(
        LocalCloudSession session,
        CancellationToken ct)
        => (await GetAnswersCapabilityAsync(session, ct)).Available;

    /// <summary>
    /// Reads whether cloud questioning and optional document context are allowed for this session.
    /// </summary>
    public async Task<CloudAnswersCapability> GetAnswersCapabilityAsync(
        LocalCloudSession session,
        CancellationToken ct)
    {
        using var request = Request(
            HttpMethod.Get,
            AnswersPath + "/status",
            session.AccessToken);
        var result = await SendAsync<CloudAnswersCapability>(request, 512, ct);
        // An unknown reason makes the whole reply invalid, even when Available is true.
        if (result.Reason is not (null or "capacity" or "status_unavailable"))
            throw InvalidResponse();
        return result;
    }

    /// <summary>
    /// When the server asks for documents instead of answering, History is null, so this shortcut
    /// throws InvalidDataException.
    /// </summary>
    public async Task<LocalCloudHistoryDetail> AskAsync(
        LocalCloudSession session,
        Guid project,
        Guid chat,
        LocalCloudProjectQuestion question,
        CancellationToken ct)
        => (await SubmitQuestionAsync(session, project, chat, question, ct)).History
            ?? throw InvalidResponse();

    public async Task<LocalCloudQuestionResult> SubmitQuestionAsync(
        LocalCloudSession session,
        Guid project,
        Guid chat,
        LocalCloudProjectQuestion question,
        CancellationToken ct)
    {
        using var request = Request(
            HttpMethod.Post,
            $"{AnswersPath}/{project:N}/{chat:N}",
            session.AccessToken);
        // The question is serialized with the relaxed encoder. Its TurnId is what
        // ReceiveQuestionAsync uses to match a document request.
        request.Content = JsonContent.Create(question, options: Json);
        return await ReceiveQuestionAsync(request, project, chat, question.TurnId, ct);
    }

    public async Task<LocalCloudHistoryDetail> SendAnswerDocumentsAsync(
        LocalCloudSession session,
        Guid project,
        Guid chat,
        Guid turn,
        LocalCloudFullDocument[] documents,
        CancellationToken ct)
    {
        using var request = Request(
            HttpMethod.Post,
            $"{AnswersPath}/{project:N}/{chat:N}/{turn:N}/documents",
            session.AccessToken);
        request.Content = JsonContent.Create(documents, options: Json);
        // Only a finished history is accepted here, so a second request for documents on the same
        // turn throws.
        return (await ReceiveQuestionAsync(request, project, chat, turn, ct)).History
            ?? throw InvalidResponse();
    }

    private async Task<LocalCloudQuestionResult> ReceiveQuestionAsync(
        HttpRequestMessage request,
        Guid project,
        Guid chat,
        Guid turn,
        CancellationToken ct)
    {
        // Answer generation gets 115 seconds instead of the default 15.
        var result = await SendAsync<QuestionResponse>(
            request, MaxHistoryBytes, ct, TimeSpan.FromSeconds(115));
        var threadId = LocalCloudThreadId.Create(project, chat);
        if (result.ThreadId != threadId) throw InvalidResponse();
        // This is the document-request branch: documents present, no messages, and the caller's
        // own turn ID. Documents with a missing or different TurnId fall through and fail the next
        // check.
        if (result.RequestedDocuments is { } documents && result.Messages is null
            && result.TurnId == turn)
        {
            ValidateRequestedDocuments(documents);
            return new LocalCloudQuestionResult(null, documents);
        }
        if (result.Messages is null || result.RequestedDocuments is not null)
            throw InvalidResponse();
        var detail = new LocalCloudHistoryDetail(threadId, result.Messages, false);
        ValidateDetail(detail, threadId);
        // The answer must include this turn's message, whose response ID is localresp_ followed by
        // the turn in format N.
        if (!detail.Messages.Any(message => message.ResponseId == $"localresp_{turn:N}"))
            throw InvalidResponse();
        return new LocalCloudQuestionResult(detail, null);
    }

    /// <summary>
    /// A null turn asks for the chat's active job. A 404 returns null, while other failures
    /// propagate.
    /// </summary>
    public async Task<LocalCloudJobStatus?> JobStatusAsync(
        LocalCloudSession session, Guid project, Guid chat,
        Guid? turn, CancellationToken ct)
    {
        // A null turn compares unequal to Guid.Empty, so null passes and only an explicit empty
        // GUID is rejected.
        if (project == Guid.Empty || chat == Guid.Empty || turn == Guid.Empty)
            throw new ArgumentException("Neplatná identita úlohy.");
        var suffix = "active";
        if (turn is { } turnId) suffix = turnId.ToString("N");
        using var request = Request(
            HttpMethod.Get, $"{AnswersPath}/{project:N}/{chat:N}/turns/{suffix}",
            session.AccessToken);
        try
        {
            var result = await SendAsync<LocalCloudJobStatus>(request, 4096, ct);
            // With a null turn, ValidateJob accepts any non-empty TurnId.
            ValidateJob(result, turn);
            return result;
        }
        catch (HttpRequestException exception)
            when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    public async Task<LocalCloudProjectJob[]> ProjectJobsAsync(
        LocalCloudSession session, Guid project, CancellationToken ct)
    {
        if (project == Guid.Empty) throw new ArgumentException("Neplatná identita projektu.");
        using var request = Request(
            HttpMethod.Get, $"{AnswersPath}/{project:N}/jobs", session.AccessToken);
        var result = await SendAsync<LocalCloudProjectJob[]>(request, MaxHistoryPageBytes, ct);
        // Each chat-and-turn pair may appear once. The Select runs only after Any has found no
        // null item or job, because || stops at the first true condition.
        if (result.Length > 100 || result.Any(item => item is null
                || item.ChatId == Guid.Empty || item.Job is null)
            || result.Select(item => (item.ChatId, item.Job.TurnId)).Distinct().Count()
                != result.Length)
            throw InvalidResponse();
        foreach (var item in result) ValidateJob(item.Job, null);
        return result;
    }

    public async Task<LocalCloudJobStatus> RecoverJobAsync(
        LocalCloudSession session, Guid project, Guid chat,
        Guid turn, CancellationToken ct)
    {
        if (project == Guid.Empty || chat == Guid.Empty || turn == Guid.Empty)
            throw new ArgumentException("Neplatná identita úlohy.");
        using var request = Request(
            HttpMethod.Post,
            $"{AnswersPath}/{project:N}/{chat:N}/turns/{turn:N}/recover",
            session.AccessToken);
        request.Content = JsonContent.Create(new { });
        // Recovery may wait as long as answering does, and the returned job must be the requested
        // turn.
        var result = await SendAsync<LocalCloudJobStatus>(
            request, 4096, ct, TimeSpan.FromSeconds(115));
        ValidateJob(result, turn);
        return result;
    }

    private static void ValidateJob(LocalCloudJobStatus result, Guid? turn)
    {
        // State and billing must be known values. CanResume requires pending or preparing, and
        // Recoverable additionally allows awaiting_documents and result_ready. Completed needs a
        // result and billing confirmed or not_required. Closed_without_result must have no result,
        // response ID, resume or recovery, with billing unknown or not_required. Any response ID
        // must be localresp_ plus the TurnId in format N.
        if (result.TurnId == Guid.Empty || turn is { } expectedTurn && result.TurnId != expectedTurn
            || result.State is not ("pending" or "unknown" or "preparing" or "completed"
                or "dispatched" or "awaiting_documents" or "result_ready"
                or "rejected_capacity" or "rejected_access" or "closed_without_result")
            || result.BillingStatus is not ("pending" or "confirmed"
                or "not_required" or "unknown")
            || result.CanResume && result.State is not ("pending" or "preparing")
            || result.Recoverable && result.State is not ("pending" or "preparing"
                or "awaiting_documents" or "result_ready")
            || result.State == "completed"
                && (!result.HasResult || result.BillingStatus is not ("confirmed" or "not_required"))
            || result.State == "closed_without_result"
                && (result.HasResult || result.ResponseId != null || result.CanResume
                    || result.Recoverable
                    || result.BillingStatus is not ("unknown" or "not_required"))
            || result.ResponseId is { } responseId
                && responseId != $"localresp_{result.TurnId:N}")
            throw InvalidResponse();
        // Requested documents belong only to awaiting_documents, where at least one is required;
        // in any other state their presence is invalid.
        if (result.State == "awaiting_documents")
        {
            ValidateRequestedDocuments(result.RequestedDocuments);
        }
        else if (result.RequestedDocuments is not null) throw InvalidResponse();
    }

    private static void ValidateRequestedDocuments(LocalCloudAnswerDocumentRef[]? documents)
    {
        // Between one and eight references are allowed, so a null or empty array fails. Each needs
        // lowercase 64-hex PreparedHash and SourceSha256, and a DocumentId of d- plus 64 lowercase
        // hex, 66 characters in all. No DocumentId may repeat.
        if (documents is not { Length: > 0 and <= 8 }
            || documents.Any(document => document is null
                || !Hex64(document.PreparedHash) || !Hex64(document.SourceSha256)
                || document.DocumentId is not { Length: 66 } id
                || !id.StartsWith("d-", StringComparison.Ordinal)
                || !Hex64(id[2..]))
            || documents.Select(document => document.DocumentId)
                .Distinct(StringComparer.Ordinal).Count() != documents.Length)
            throw InvalidResponse();
    }

    private static void ValidateDetail(LocalCloudHistoryDetail result, string threadId)
    {
        // Messages need a response ID, input, output, creation via local, submission via local or
        // web, and a known scope. Web submissions must use archived_passages with an evidence
        // snapshot whose capture time is set, non-default and at UTC offset zero. Citation lines
        // start at 1, and LastLine may not precede FirstLine: 3–3 passes, 4–3 fails.
        if (result.ThreadId != threadId || result.Messages is null
            || result.Messages.Any(message => message is null
                || string.IsNullOrEmpty(message.ResponseId)
                || message.Input is null || message.Output is null
                || message.CreatedVia != "local"
                || message.SubmittedVia is not ("local" or "web")
                || message.ContextScope is not (null or "local_retrieval" or "archived_passages")
                || (message.SubmittedVia == "web"
                    && (message.ContextScope != "archived_passages" || !message.HasEvidenceSnapshot))
                || (message.HasEvidenceSnapshot
                    && (message.EvidenceCapturedAtUtc is null
                        || message.EvidenceCapturedAtUtc == default(DateTimeOffset)
                        || message.EvidenceCapturedAtUtc.Value.Offset != TimeSpan.Zero))
                || message.Citations is null
                || message.Citations.Any(citation => citation is null
                    || citation.Source is null
                    || citation.FirstLine < 1 || citation.LastLine < citation.FirstLine)))
            throw InvalidResponse();
    }

    /// <summary>
    /// True only when the ID parses and its project part matches; the chat part is ignored.
    /// </summary>
    private static bool MatchesProject(string threadId, Guid project) => LocalCloudThreadId.TryParse(
        threadId, out var threadProject, out _) && threadProject == project;

    private static bool ValidBearer(string? value)
    {
        // Accepts 1 to 2048 ASCII letters, digits, hyphens and underscores, which keeps spaces and
        // control characters out of the Authorization header.
        return value is { Length: > 0 and <= 2048 }
            && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    }

    /// <summary>
    /// Uppercase hex fails, so a hash containing AB is rejected.
    /// </summary>
    internal static bool Hex64(string? value) => value is { Length: 64 }
        && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static HttpRequestMessage Request(HttpMethod method, string path, string? proof)
    {
        // An empty or malformed token throws CloudAccessException before any request exists, which
        // is also how a missing access token surfaces.
        return ValidBearer(proof)
            ? new HttpRequestMessage(method, path)
            {
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", proof) }
            }
            : throw new CloudAccessException();
    }

    private async Task<T> SendAsync<T>(
        HttpRequestMessage request,
        int maxBytes,
        CancellationToken ct,
        TimeSpan? timeout = null)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One linked deadline covers headers, buffering and parsing, and it is cancelled when
        // either it expires or the caller cancels.
        deadline.CancelAfter(timeout ?? TimeSpan.FromSeconds(15));
        using var response = await http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        // 403 and 401 map to distinct exceptions before the generic status check, keeping lost
        // permission apart from an expired session.
        if (response.StatusCode == HttpStatusCode.Forbidden) throw new CloudPermissionException();
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new CloudAccessException();
        if (response.StatusCode != HttpStatusCode.OK)
        {
            throw new HttpRequestException("Cloudová história je nedostupná.", null, response.StatusCode);
        }
        // A declared Content-Length above the cap fails before reading. LoadIntoBufferAsync
        // enforces the same cap when the length is absent or understated.
        if (response.Content.Headers.ContentLength > maxBytes) throw InvalidResponse();
        await response.Content.LoadIntoBufferAsync(maxBytes, deadline.Token);
        try
        {
            // A literal JSON null and malformed JSON both end as the same invalid-data exception.
            return await response.Content.ReadFromJsonAsync<T>(Json, deadline.Token)
                ?? throw InvalidResponse();
        }
        catch (JsonException)
        {
            throw InvalidResponse();
        }
    }

    private static InvalidDataException InvalidResponse() =>
        new("Torveto BE vrátil neplatné údaje cloudovej histórie.");

    public void Dispose()
    {
        // Disposing the client also disposes the handler it owns.
        http.Dispose();
    }

    private sealed record HistoryChange(string ThreadId, string Action);

    /// <summary>
    /// Refresh fields default to null when absent, yielding a session that RefreshSessionAsync
    /// refuses.
    /// </summary>
    private sealed record SessionResponse(
        Guid Subject,
        string AccessToken,
        DateTimeOffset ExpiresAtUtc,
        Guid? DeviceId = null,
        string? RefreshToken = null,
        DateTimeOffset? RefreshExpiresAtUtc = null);

    private sealed record RevokeResponse(bool Revoked);

    /// <summary>
    /// When the reply omits DocumentContext, it defaults to false.
    /// </summary>
    public sealed record CloudAnswersCapability(
        bool Available,
        string? Reason = null,
        bool DocumentContext = false);

    /// <summary>
    /// ReceiveQuestionAsync requires exactly one of Messages or RequestedDocuments to be present.
    /// </summary>
    private sealed record QuestionResponse(
        string ThreadId,
        LocalCloudHistoryMessage[]? Messages,
        Guid? TurnId,
        LocalCloudAnswerDocumentRef[]? RequestedDocuments);
}
