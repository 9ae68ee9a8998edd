/*
 * Tracks one Justice portal login attempt per verified web session, keyed by the SHA-256 hex hash
 * of the session string. Start checks the access mode and that the caller is the Windows account
 * running this process, finds Chrome or Edge, replaces any earlier attempt, and runs the login on
 * a background task. Status reports the attempt's state until it is ready, then asks
 * JusticeSessions to revalidate. Every dictionary change happens under one lock, and Dispose
 * cancels all attempts before disposing the sessions.
 */
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Torveto.Local.Online;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;

namespace Torveto.Local.Access;
using Torveto.Local.App;

[SupportedOSPlatform("windows")]
internal sealed partial class JusticeWebLogins : IDisposable
{
    private readonly JusticeSessions sessions;
    private readonly object gate = new();
    private readonly Dictionary<string, Attempt> attempts = new(StringComparer.Ordinal);
    private bool disposed;

    public JusticeWebLogins(JusticeSessions sessions) => this.sessions = sessions;

    /// <summary>
    /// The stillAuthorized callback is handed to the background run rather than checked here.
    /// </summary>
    public IResult Start(string verifiedSession, WindowsIdentity identity,
        EssAccessMode mode, Func<bool> stillAuthorized)
    {
        if (mode is not (EssAccessMode.FirstPage or EssAccessMode.Full))
            return Results.Forbid();
        // Users are compared by SID, so a verified session that belongs to another Windows account
        // still gets 403.
        using var current = WindowsIdentity.GetCurrent();
        if (identity.User is null || current.User is null || !identity.User.Equals(current.User))
            return Results.Json(new { message = "Prihlásenie Justice musí spustiť používateľ, ktorý má otvorenú túto aplikáciu vo Windows." }, statusCode: StatusCodes.Status403Forbidden);
        var browser = FindBrowser();
        if (browser is null)
            return Results.Json(new { message = "Nenašiel sa Chrome ani Edge potrebný na prihlásenie do Justice." }, statusCode: StatusCodes.Status503ServiceUnavailable);
        return Begin(verifiedSession, mode, browser, stillAuthorized);
    }

    /// <summary>
    /// Replaces the session's attempt with one that signs in through the given browser.
    /// </summary>
    internal IResult Begin(string verifiedSession, EssAccessMode mode, string browser, Func<bool> stillAuthorized)
    {
        var key = SessionKey(verifiedSession);
        var attempt = new Attempt(mode);
        // The old attempt is cancelled and its Justice session dropped before the new one is
        // added, so each key has at most one live attempt.
        lock (gate)
        {
            // After Dispose this throws instead of adding an attempt nobody will cancel.
            ObjectDisposedException.ThrowIf(disposed, this);
            if (attempts.Remove(key, out var old)) old.Cancellation.Cancel();
            sessions.Disconnect(verifiedSession);
            attempts.Add(key, attempt);
        }
        // The task is not awaited, so the caller gets "pending" at once and then polls Status.
        _ = Task.Run(() => RunAsync(verifiedSession, key, attempt, browser, stillAuthorized));
        return Results.Ok(new { state = "pending", message = attempt.Message });
    }

    public object Status(string verifiedSession, EssAccessMode currentMode)
    {
        if (currentMode is not (EssAccessMode.FirstPage or EssAccessMode.Full))
        {
            Disconnect(verifiedSession);
            return new { state = "denied", message = "Prístup k ESS nie je povolený." };
        }
        var key = SessionKey(verifiedSession);
        lock (gate)
        {
            if (attempts.TryGetValue(key, out var attempt))
            {
                // If the mode changed after the attempt started, for example from Full to Json,
                // the attempt is cancelled and a new login is required.
                if (attempt.Mode != currentMode)
                {
                    attempts.Remove(key);
                    attempt.Cancellation.Cancel();
                    sessions.Disconnect(verifiedSession);
                    return new { state = "disconnected", message = "Oprávnenie ESS sa zmenilo. Prihláste sa do Justice znova." };
                }
                // Only a "ready" attempt falls through to the revalidation below, which runs
                // outside the lock.
                if (!string.Equals(attempt.State, "ready", StringComparison.Ordinal))
                    return new { state = attempt.State, message = attempt.Message };
            }
        }
        var user = sessions.Revalidate(verifiedSession, currentMode)
            ? sessions.CurrentUser(verifiedSession) : null;
        return user is null
            ? new { state = "disconnected", message = "Prihláste sa do portálu Justice." }
            : new
            {
                state = "ready",
                id = user.Id.ToString(CultureInfo.InvariantCulture),
                name = user.Name,
                firstPageOnly = currentMode == EssAccessMode.FirstPage
            };
    }

    public void Disconnect(string verifiedSession)
    {
        lock (gate)
        {
            if (attempts.Remove(SessionKey(verifiedSession), out var attempt))
                attempt.Cancellation.Cancel();
            sessions.Disconnect(verifiedSession);
        }
    }
    public void Dispose()
    {
        Attempt[] all;
        lock (gate)
        {
            // Repeated calls do nothing, and cancellation runs after the lock is released.
            if (disposed) return;
            disposed = true;
            all = [.. attempts.Values];
            attempts.Clear();
        }
        foreach (var attempt in all) attempt.Cancellation.Cancel();
        sessions.Dispose();
    }

    /// <summary>
    /// Roots are searched in order: Program Files, then x86, then LocalAppData, with Chrome before
    /// Edge in each; the first file that exists wins.
    /// </summary>
    private static string? FindBrowser() => new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
    }.Where(root => !string.IsNullOrEmpty(root))
        .SelectMany(root => new[] { "Google\\Chrome\\Application\\chrome.exe", "Microsoft\\Edge\\Application\\msedge.exe" }
        .Select(path => Path.Combine(root, path)))
        .FirstOrDefault(File.Exists);

    /// <summary>
    /// The dictionary holds only this hash, never the session string itself.
    /// </summary>
    private static string SessionKey(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    private sealed class Attempt(EssAccessMode mode)
    {
        public EssAccessMode Mode { get; } = mode;
        /// <summary>
        /// Each attempt cancels itself five minutes after it is created.
        /// </summary>
        public CancellationTokenSource Cancellation { get; } = new(TimeSpan.FromMinutes(5));
        public string State { get; set; } = "pending";
        public string Message { get; set; } = "Prihláste sa v otvorenom okne portálu Justice.";
    }
}
