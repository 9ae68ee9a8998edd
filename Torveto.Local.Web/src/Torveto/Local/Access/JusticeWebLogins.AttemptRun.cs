/*
 * The background run of one court-portal login attempt: the browser opens the portal sign-in in a
 * throw-away profile, the credentials it yields connect the verified session, and the attempt's
 * state tells the page how it ended. A replaced, cancelled or no longer authorized attempt
 * connects nothing.
 */
using System.IO;
using Torveto.Local.Online;

namespace Torveto.Local.Access;

internal sealed partial class JusticeWebLogins
{
    private async Task RunAsync(string verifiedSession, string key, Attempt attempt, string browser,
        Func<bool> stillAuthorized)
    {
        var profile = Path.Combine(Path.GetTempPath(), "torveto-justice-" + Guid.NewGuid().ToString("N"));
        var ct = attempt.Cancellation.Token;
        try
        {
            Directory.CreateDirectory(profile);
            var credentials = await JusticeBrowserLogin.SignInAsync(browser, profile, ct);
            if (!Current(key, attempt) || !stillAuthorized())
            {
                Finish(attempt, "denied", "Prihlásenie do Justice už nie je povolené.");
                return;
            }
            await sessions.ConnectAsync(verifiedSession, credentials, attempt.Mode, ct);
            // A newer attempt or a sign-out during the connect drops what this one connected.
            if (!Current(key, attempt)) return;
            Finish(attempt, "ready", "Prihlásenie do Justice je pripravené.");
        }
        catch (OperationCanceledException)
        {
            Finish(attempt, "cancelled", "Prihlásenie do Justice vypršalo alebo bolo zrušené.");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or HttpRequestException
            or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception
            or PlatformNotSupportedException or ArgumentException)
        {
            Finish(attempt, "failed", "Prihlásenie do Justice sa nepodarilo. Skúste to znova.");
        }
        finally
        {
            try { Directory.Delete(profile, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// True while `attempt` is still the live attempt under `key`.
    /// </summary>
    private bool Current(string key, Attempt attempt)
    {
        lock (gate)
            return !disposed && attempts.TryGetValue(key, out var live) && ReferenceEquals(live, attempt);
    }

    private void Finish(Attempt attempt, string state, string message)
    {
        lock (gate)
        {
            attempt.State = state;
            attempt.Message = message;
        }
    }
}
