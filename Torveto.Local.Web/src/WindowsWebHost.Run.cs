/*
 * Helpers of the Windows host's Run (WindowsWebHost.Startup.cs) that its routes call besides the
 * handlers of the host scope (WindowsWebHost.ScopeHandlers/.EssHandlers/.ScopeGuards): pages from
 * wwwroot, session and admin answers, the account profile, the end of a session, the court-portal
 * reads that fill the local ESS store, the offline case lists, and the Ollama installation check
 * through winget.
 */
using System.Diagnostics;
using Torveto.Local.Identity;
using Torveto.Local.Identity.Sqlite;
using Torveto.Local.Online;

internal static partial class WindowsWebHost
{
    /// <summary>
    /// Most local sessions the registry keeps at once; one desktop has few users.
    /// </summary>
    private const int SessionCapacity = 64;

    /// <summary>
    /// A page or stylesheet from the wwwroot folder under the application base directory, with a
    /// UTF-8 content type taken from its extension.
    /// </summary>
    private static IResult PageFile(string name) => Results.File(
        Path.Combine(AppContext.BaseDirectory, "wwwroot", name),
        Path.GetExtension(name) == ".css" ? "text/css; charset=utf-8" : "text/html; charset=utf-8");

    /// <summary>
    /// A JSON body with one message property.
    /// </summary>
    private static object Message(string message) => new { message };

    /// <summary>
    /// 401 answer telling the page that it must sign in with Windows (POST /api/windows/login).
    /// </summary>
    private static IResult PartialSessionRequired() => Results.Json(new
    {
        error = "session_required",
        message = "Prihláste sa do Torveto AI Local svojím účtom Windows."
    }, statusCode: StatusCodes.Status401Unauthorized);

    /// <summary>
    /// 403 answer for settings that only the Windows user who runs the application may change.
    /// </summary>
    private static IResult AdminSessionRequired() => Results.Json(new
    {
        error = "admin_session_required",
        message = "Nastavenia môže meniť iba používateľ Windows, ktorý aplikáciu spustil."
    }, statusCode: StatusCodes.Status403Forbidden);

    /// <summary>
    /// Paths under /api that open without a session: the Windows sign-in, pairing (which links the
    /// account whose licence a later sign-in needs) and /api/session/pairings.
    /// </summary>
    private static bool SessionFree(PathString path) =>
        path.Equals("/api/windows/login", StringComparison.OrdinalIgnoreCase)
        || path.Equals("/api/session/pairings", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/api/windows/pairings", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The session of the X-Torveto-Session header: its token must resolve to the active local user
    /// of the caller's Windows identity; otherwise UnauthorizedAccessException.
    /// </summary>
    internal static (string Token, Guid UserId) ResolveSession(SessionRegistry sessions, IdentityStore identities, HttpContext ctx)
    {
        var token = ctx.Request.Headers[SessionHeader].ToString();
        var user = sessions.Resolve(token);
        var external = GetExternal(ctx);
        if (user.HasValue && identities.FindActiveUser(external.Issuer, external.Subject) == user)
            return (token, user.Value);
        throw new UnauthorizedAccessException();
    }

    /// <summary>
    /// Run's /api gate after the Windows identity: every path but the session-free ones needs a
    /// session, whose user becomes the ProjectModeActor the project routes record; then a handler's
    /// failure gets its answer (Failure) once, here.
    /// </summary>
    internal static async Task GateAsync(HttpContext context, SessionRegistry sessions, IdentityStore identities, Func<Task> next)
    {
        try
        {
            if (!SessionFree(context.Request.Path))
                context.Items[typeof(ProjectModeActor)] = new ProjectModeActor(ResolveSession(sessions, identities, context).UserId);
            await next();
        }
        catch (Exception error) when (!context.Response.HasStarted
            && Failure(error, context.Items.ContainsKey(typeof(ProjectModeActor))) is { } answer)
        {
            await answer.ExecuteAsync(context);
        }
    }

    /// <summary>
    /// The answers to a handler's failure: a refusal is "sign in with Windows" only while no
    /// session stands, else 403 (a court portal or folder that refused); 400 with the message for
    /// bad input (a missing folder too, as in pilot mode), 409 for a state conflict (a model
    /// conflict with its code), 502 for a server that failed or answered badly, a problem with
    /// Slovak text on cancellation, 404 for an unknown id. Other failures stay as they are (null).
    /// </summary>
    internal static IResult? Failure(Exception error, bool signedIn) => error switch
    {
        UnauthorizedAccessException when !signedIn => PartialSessionRequired(),
        UnauthorizedAccessException => Results.Json(new
        {
            error = "access_denied",
            message = "Prístup bol odmietnutý: prihlásenie do služby vypršalo alebo chýba oprávnenie."
        }, statusCode: StatusCodes.Status403Forbidden),
        OllamaModelConflictException conflict => Results.Conflict(new { error = conflict.Code, message = conflict.Message }),
        ArgumentException or DirectoryNotFoundException => Results.BadRequest(Message(error.Message)),
        InvalidOperationException => Results.Conflict(Message(error.Message)),
        CloudResearchPolicyException => Results.Json(Message(error.Message), statusCode: StatusCodes.Status502BadGateway),
        InvalidDataException or HttpRequestException => Results.Json(
            Message("Server odpovedal chybou alebo neplatnými údajmi. Skúste to znova."), statusCode: StatusCodes.Status502BadGateway),
        OperationCanceledException => Results.Problem("Operácia bola prerušená. Skúste to znova."),
        KeyNotFoundException => Results.NotFound(),
        _ => null
    };

    /// <summary>
    /// The session's user when the caller is the Windows user who runs this process; otherwise
    /// null. A request without a valid session throws UnauthorizedAccessException.
    /// </summary>
    private static Guid? WindowsAdminSession(HostScope scope, HttpContext context) =>
        scope.RequireSession(context).UserId is var user && IsCurrentUser(context) ? user : null;

    /// <summary>
    /// The installation id and the Torveto account bound to the session's user.
    /// </summary>
    private static IResult AccountProfileData(HostScope scope, HttpContext context) => Results.Json(new
    {
        installation = scope.installation,
        account = SupportFeedbackEndpoints.ReadBoundAccount(
            scope.identities, scope.RequireSession(context).UserId, scope.issuer)
    });

    /// <summary>
    /// Ends the session of the request's token. Logout also drops the court-portal sign-in that
    /// was made under that session.
    /// </summary>
    private static IResult EndSession(HostScope scope, HttpContext context, bool logout)
    {
        var session = scope.RequireSession(context);
        if (logout)
            scope.justiceLogins.Disconnect(session.Token);
        scope.sessions.Revoke(session.Token);
        return Results.NoContent();
    }

    /// <summary>
    /// The login answer: the new session's token, after the session's user has its court-portal
    /// projects provisioned (ProvisionEssAccount) where the licence allows ESS.
    /// </summary>
    private static IResult SignIn(HttpContext context, string token)
    {
        ProvisionEssAccount(context, Scope.sessions.Resolve(token) ?? throw new UnauthorizedAccessException());
        return Results.Json(new { token });
    }

    /// <summary>
    /// Logout that also drops the user's cloud connection and its saved copy; the court-portal
    /// sign-in and the session end even when the saved copy cannot be deleted.
    /// </summary>
    private static IResult LogoutProfile(HostScope scope, HttpContext context)
    {
        lock (scope.sessionGate)
        {
            var session = scope.RequireSession(context);
            scope.cloudSessions.TryRemove(session.UserId, out _);
            try { scope.savedCloudSessions.Delete(session.UserId); }
            finally { scope.justiceLogins.Disconnect(session.Token); scope.sessions.Revoke(session.Token); }
        }
        return Results.NoContent();
    }

    /// <summary>
    /// The cloud state of a licensed session: online while a cloud connection is registered for its
    /// user; this client's sessions carry no assistant warnings, so the list stays empty.
    /// </summary>
    private static object CloudActivity(HostScope scope, HttpContext context)
    {
        var user = scope.RequireSession(context).UserId;
        if (!scope.offline.IsAllowed(user)) throw new UnauthorizedAccessException();
        return new { serviceOnline = scope.cloudSessions.ContainsKey(user), warnings = Array.Empty<string>() };
    }

    /// <summary>
    /// The page's theme from X-Torveto-Theme, "light" or "dark"; any other value is null.
    /// </summary>
    private static string? Theme(HttpContext context) =>
        context.Request.Headers["X-Torveto-Theme"].ToString() is var theme && theme is "light" or "dark" ? theme : null;

    /// <summary>
    /// The court-portal account id of the signed-in portal user of the session.
    /// </summary>
    private static long JusticeUserId(HostScope scope, HttpContext context) =>
        scope.justiceSessions.CurrentUser(scope.RequireJusticeSession(context).Token)?.Id
            ?? throw new UnauthorizedAccessException();

    /// <summary>
    /// Reads the portal user's cases and records them in the local ESS store, so the offline
    /// routes list them later.
    /// </summary>
    private static async Task<IResult> WindowsJusticeCasesAsync(HostScope scope, HttpContext context)
    {
        var session = scope.RequireJusticeSession(context);
        var user = scope.justiceSessions.CurrentUser(session.Token) ?? throw new UnauthorizedAccessException();
        var cases = await scope.justiceSessions.CasesAsync(session.Token, context.RequestAborted);
        EssStorage(context).Local.SaveCases(session.UserId, user, cases.Items, cases.FirstPageCount);
        return Results.Json(cases);
    }

    /// <summary>
    /// Reads one case's documents from the portal and merges them into the local ESS store.
    /// </summary>
    private static async Task<IResult> WindowsJusticeDocumentsAsync(HostScope scope, HttpContext context, long caseId)
    {
        var session = scope.RequireJusticeSession(context);
        var justiceId = JusticeUserId(scope, context);
        var documents = await scope.justiceSessions.DocumentsAsync(session.Token, caseId, context.RequestAborted);
        var local = EssStorage(context).Local;
        var saved = local.SaveDocuments(session.UserId, justiceId, caseId, documents.Items, documents.FirstPageCount);
        // The portal's total is kept beside the list, and the answer names the case folder's
        // project state, as version C's documents route did.
        local.SaveDocumentCount(session.UserId, justiceId, caseId, documents.Total);
        return Results.Json(new
        {
            saved.Folder, saved.Documents, saved.UpdatedUtc, saved.HasDocumentList, saved.FirstPageAvailable,
            documents.Total, project = EssFolderProjectState(context, session.UserId, justiceId, caseId, saved.Folder)
        });
    }

    /// <summary>
    /// Downloads one document from the portal into the case folder of the local ESS store; the
    /// portal session is checked again before the file is kept.
    /// </summary>
    private static async Task<IResult> WindowsJusticeDownloadAsync(HostScope scope, HttpContext context, long caseId, string documentId)
    {
        var session = scope.RequireJusticeSession(context);
        var justiceId = JusticeUserId(scope, context);
        var path = await EssStorage(context).Local.SaveDocumentAsync(
            session.UserId, justiceId, caseId, documentId,
            (destination, ct) => scope.justiceSessions.DownloadAsync(session.Token, caseId, documentId, destination, ct),
            () => scope.RequireJusticeSession(context),
            context.RequestAborted);
        return Results.Json(new { fileName = Path.GetFileName(path) });
    }

    /// <summary>
    /// Cases of one portal account kept in the local ESS store; FirstPage mode sees the first page
    /// only.
    /// </summary>
    private static IReadOnlyList<EssLocalCase> OfflineCases(HostScope scope, HttpContext context, long justiceId)
    {
        var owner = RequireEssSession(context).Owner;
        return EssStorage(context).Local.CaseList(owner, justiceId,
            scope.offline.EssMode(owner) == Torveto.Local.Access.EssAccessMode.FirstPage).Cases;
    }

    /// <summary>
    /// Documents of one stored case; FirstPage mode sees the first page only.
    /// </summary>
    private static EssLocalDocumentList OfflineDocuments(HostScope scope, HttpContext context, long justiceId, long caseId)
    {
        var owner = RequireEssSession(context).Owner;
        RequireProject(EssStorage(context).Local, owner, justiceId, caseId);
        return EssStorage(context).Local.Documents(owner, justiceId, caseId,
            scope.offline.EssMode(owner) == Torveto.Local.Access.EssAccessMode.FirstPage);
    }

    /// <summary>
    /// check reports whether the page may manage Ollama and whether winget is present; install and
    /// uninstall run winget for the Ollama package (Windows only) inside an installation change of
    /// the expected settings revision; confirm reports the settings again. Changing is refused
    /// while the settings do not allow management.
    /// </summary>
    private static async Task<object> OllamaInstallationAsync(WindowsOllamaSettings settings, string action, long? expectedRevision, CancellationToken ct)
    {
        var snapshot = settings.Current;
        var allowed = WindowsOllamaInstallation.AllowsManagement(snapshot);
        if (action is "install" or "uninstall")
        {
            if (!allowed || !WindowsOllamaInstallation.WinGetAvailable)
                throw new InvalidOperationException("Ollamu nie je možné nainštalovať ani odinštalovať z tejto stránky.");
            using var change = settings.BeginInstallationChange(expectedRevision);
            using var process = Process.Start(new ProcessStartInfo("winget", action == "install"
                ? ["install", "--id", "Ollama.Ollama", "--exact", "--silent",
                    "--accept-package-agreements", "--accept-source-agreements"]
                : ["uninstall", "--id", "Ollama.Ollama", "--exact", "--silent"]) { UseShellExecute = false })
                ?? throw new InvalidOperationException("Inštaláciu Ollamy sa nepodarilo spustiť.");
            await process.WaitForExitAsync(ct);
            if (process.ExitCode != 0)
                throw new InvalidOperationException("Inštalácia Ollamy zlyhala.");
        }
        return new { settings = OllamaStatus.Profile(settings.Current, true), allowed, winget = WindowsOllamaInstallation.WinGetAvailable };
    }
}

/// <summary>
/// Decides whether a request comes from the application's own page.
/// </summary>
internal static class ApplicationRequestSource
{
    /// <summary>
    /// True when the request carries no Origin header or one equal to its own scheme and host
    /// (http://127.0.0.1:PORT or http://localhost:PORT), and the browser does not mark it as
    /// cross-site. A page from the backend origin is another origin and is refused like any other.
    /// </summary>
    internal static bool IsSameOrigin(HttpContext context, Uri backend)
    {
        var site = context.Request.Headers["Sec-Fetch-Site"].ToString();
        if (site is "cross-site" or "same-site")
            return false;
        var origin = context.Request.Headers.Origin.ToString();
        if (string.Equals(origin, backend.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
            return false;
        return origin.Length == 0
            || string.Equals(origin, $"{context.Request.Scheme}://{context.Request.Host.Value}", StringComparison.OrdinalIgnoreCase);
    }
}
