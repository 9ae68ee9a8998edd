/*
 * Holds the service's single link to its online account and turns every attempt to get a session
 * into either a usable session or a Status value, without throwing for expected failures. One
 * semaphore serialises GetSessionAsync and TryRejectSessionAsync, so the session, pairing proof
 * and attempt time change under one caller at a time. A session is obtained in a fixed order: a
 * still-valid session, then a pending pairing proof, then the refresh token, and finally only a
 * reachability check. The network work comes in as delegates.
 */
using System.IO;
using System.Net.Http;
using Torveto.Local.Online;

namespace Torveto.Local.Web;

internal sealed partial class CloudAccountConnection(Func<DateTimeOffset>? clock = null)
{
    /// <summary>
    /// Every expiry check and the retry throttle read this clock, so a fixed clock makes them
    /// deterministic.
    /// </summary>
    readonly Func<DateTimeOffset> clock = clock ?? (static () => DateTimeOffset.UtcNow);
    readonly SemaphoreSlim gate = new(1, 1);
    string? pairingProof;
    DateTimeOffset proofExpiresAt;
    /// <summary>
    /// A default value means no attempt has been made yet, which turns the throttle off.
    /// </summary>
    DateTimeOffset lastAttempt;

    internal Guid OwnerId { get; }
    internal LocalCloudSession? Session { get; private set; }
    internal CloudConnectionStatus Status { get; private set; }
    internal string? CurrentPairingProof
        => proofExpiresAt > clock() ? Volatile.Read(ref pairingProof) : null;

    internal async Task<LocalCloudSession?> GetSessionAsync(
        Func<string, CancellationToken, Task<LocalCloudSession?>> open,
        Func<CancellationToken, Task<bool>> serviceAvailable,
        CancellationToken ct,
        bool force = false,
        Func<LocalCloudSession, CancellationToken, Task<LocalCloudSession>>? renew = null,
        LocalCloudSession? rejected = null)
    {
        await gate.WaitAsync(ct);
        try
        {
            // A caller that reports a failed session gets back whatever replaced it, with no new
            // attempt, if another caller already swapped it.
            if (rejected is not null && !ReferenceEquals(Session, rejected)) return Session;
            if (!force && rejected is null && Session is { } s && s.ExpiresAtUtc > clock())
                return s;
            // Non-forced calls are throttled: after an attempt at 10:00:00, a call at 10:00:01.5
            // returns null at once.
            if (!force && rejected is null && lastAttempt != default &&
                clock() - lastAttempt < TimeSpan.FromSeconds(2)) return null;
            lastAttempt = clock();
            try
            {
                // A pending proof is tried before the refresh token.
                if (pairingProof is not null && proofExpiresAt > clock())
                {
                    var opened = await open(pairingProof, ct);
                    if (opened is null)
                    {
                        Status = CloudConnectionStatus.Unavailable;
                        return null;
                    }
                    // A session that has already expired counts as an invalid response, not as a
                    // connection.
                    if (opened.ExpiresAtUtc <= clock()) throw new InvalidDataException();
                    Session = opened;
                    // The proof is single-use and is cleared once it has produced a session.
                    pairingProof = null;
                    Status = CloudConnectionStatus.Connected;
                    return opened;
                }
                pairingProof = null;
                if (Session is { RefreshToken: not null } current
                    && current.RefreshExpiresAtUtc > clock() && renew is not null)
                {
                    var refreshed = await renew(current, ct);
                    if (refreshed.ExpiresAtUtc <= clock()) throw new InvalidDataException();
                    Session = refreshed;
                    Status = CloudConnectionStatus.Connected;
                    return refreshed;
                }
                if (!await serviceAvailable(ct))
                {
                    Status = CloudConnectionStatus.Unavailable;
                    return null;
                }
                // Rejected is kept until a new session succeeds, so the rejection stays visible; a
                // missing session reads as Unknown.
                Status = Status == CloudConnectionStatus.Rejected ? Status
                    : Session is null ? CloudConnectionStatus.Unknown
                    : CloudConnectionStatus.Connected;
            }
            catch (CloudPermissionException) { Status = CloudConnectionStatus.AccessDenied; }
            catch (CloudAccessException) { pairingProof = null; Session = null; Status = CloudConnectionStatus.Rejected; }
            catch (InvalidDataException) { Status = CloudConnectionStatus.InvalidResponse; }
            catch (Exception e) when (e is HttpRequestException
                || (e is OperationCanceledException && !ct.IsCancellationRequested))
            { Status = CloudConnectionStatus.Unavailable; }
            return null;
        }
        finally { gate.Release(); }
    }

    internal async Task<bool> TryRejectSessionAsync(LocalCloudSession expected, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // The reference check stops a stale failure report from discarding a newer session.
            if (!ReferenceEquals(Session, expected)) return false;
            Session = null;
            pairingProof = null;
            Status = CloudConnectionStatus.Rejected;
            return true;
        }
        finally { gate.Release(); }
    }
}
