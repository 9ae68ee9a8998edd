/*
 * Helpers of the Windows host's Run (WindowsWebHost.2.cs) that its routes call besides the
 * handlers of the host scope (WindowsWebHost.3/.4/.5): pages from wwwroot, session and admin
 * answers, the account profile, the end of a session, the court-portal reads that fill the local
 * ESS store, the offline case lists, and the Ollama installation check through winget.
 */
using System.Diagnostics;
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
        return Results.Json(EssStorage(context).Local.SaveDocuments(
            session.UserId, justiceId, caseId, documents.Items, documents.FirstPageCount));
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
    /// check reports whether the page may manage Ollama and whether winget is present; install
    /// runs winget for the Ollama package (Windows only); confirm reports the settings again.
    /// Installing is refused while the settings do not allow management.
    /// </summary>
    private static async Task<object> OllamaInstallationAsync(WindowsOllamaSettings settings, string action, CancellationToken ct)
    {
        var snapshot = settings.Current;
        var allowed = WindowsOllamaInstallation.AllowsManagement(snapshot);
        if (action == "install")
        {
            if (!allowed || !WindowsOllamaInstallation.WinGetAvailable)
                throw new InvalidOperationException("Ollamu nie je možné nainštalovať z tejto stránky.");
            using var process = Process.Start(new ProcessStartInfo("winget",
                ["install", "--id", "Ollama.Ollama", "--exact", "--silent",
                    "--accept-package-agreements", "--accept-source-agreements"]) { UseShellExecute = false })
                ?? throw new InvalidOperationException("Inštaláciu Ollamy sa nepodarilo spustiť.");
            await process.WaitForExitAsync(ct);
            if (process.ExitCode != 0)
                throw new InvalidOperationException("Inštalácia Ollamy zlyhala.");
        }
        return new { settings = settings.Current, allowed, winget = WindowsOllamaInstallation.WinGetAvailable };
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
