/*
 * Keeps the pairing attempts the Windows host has started, keyed by a random id the page polls
 * with. Attempts are started for the Windows account the host process runs as (the same account
 * every request is checked against), and an attempt whose verification link does not lead to the
 * configured verification origin is refused before the page can show it.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Torveto.Local.Web;

/// <summary>
/// Start and poll of device pairings through one WindowsPairingService.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsWebPairings(
    WindowsPairingService pairing,
    string installation,
    Uri origin,
    Uri verificationUri)
{
    readonly ConcurrentDictionary<Guid, WindowsPairingAttempt> attempts = new();

    /// <summary>
    /// Starts an attempt and returns what the page shows: the id to poll, the user code, the
    /// verification link, its expiry and the poll interval.
    /// </summary>
    public async Task<object> StartAsync(CancellationToken cancellationToken = default)
    {
        using var identity = WindowsIdentity.GetCurrent();
        var attempt = await pairing.StartAsync(identity, cancellationToken);
        if (!string.Equals(attempt.VerificationUri.GetLeftPart(UriPartial.Authority),
                verificationUri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Párovací odkaz nevedie na overovaciu stránku Torveto.");
        var id = Guid.NewGuid();
        attempts[id] = attempt;
        // Attempts past their expiry are dropped whenever a new one starts.
        foreach (var old in attempts)
            if (old.Value.ExpiresUtc <= DateTimeOffset.UtcNow) attempts.TryRemove(old.Key, out _);
        return new
        {
            id,
            attempt.UserCode,
            verificationUri = attempt.VerificationUri.AbsoluteUri,
            attempt.ExpiresUtc,
            attempt.IntervalSeconds,
            origin = origin.AbsoluteUri,
            installation
        };
    }

    /// <summary>
    /// Polls the attempt `id`; null when no such attempt is kept. A finished attempt (anything but
    /// Pending) is forgotten.
    /// </summary>
    public async Task<WindowsPairingResult?> PollAsync(
        Guid id, CancellationToken cancellationToken = default, string? theme = null)
    {
        if (!attempts.TryGetValue(id, out var attempt)) return null;
        using var identity = WindowsIdentity.GetCurrent();
        var result = await pairing.PollAsync(identity, attempt, cancellationToken, theme);
        if (result.Status != WindowsPairingStatus.Pending) attempts.TryRemove(id, out _);
        return result;
    }
}
