/*
 * Links an authenticated Windows account to a remote account through a two-step device pairing.
 * StartAsync asks the remote service for an attempt tied to this installation, and the caller then
 * calls PollAsync with the same Windows identity until the remote side authorizes, denies or
 * expires it. An authorized poll yields an issuer, subject and access token. CompleteAsync turns
 * these into a prepared local link, a saved entitlement refresh, a committed link, an optional
 * cloud connection and usage report, and finally a local session. The constructor chosen fixes
 * whether an instance uses the current pairing client or the legacy one, and an attempt is
 * accepted only by the instance that created it.
 */
using System.Security.Principal;
using Torveto.Local.Identity;
using Torveto.Local.Identity.Windows;
using Torveto.Local.Online;

namespace Torveto.Local.Access;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsPairingService {
    /// <summary>
    /// Token stamped into every attempt this instance creates and compared on each poll, so an
    /// attempt from another service instance is rejected even for the same Windows user.
    /// </summary>
    private readonly object owner = new();
    private readonly PairingClient? pairing;
    private readonly LegacyDesktopPairingClient? legacyPairing;
    private readonly OnlineEntitlementClient? legacyIdentity;
    private readonly OnlineEntitlementRefresh refresh;
    private readonly WindowsSessionService sessions;
    private readonly TimeProvider clock;
    private readonly Func<Guid, string, string?, CancellationToken, Task<int>>? reportUsage;
    private readonly Func<Guid, Guid, string, DateTimeOffset, CancellationToken, Task>? connectCloud;

    /// <summary>
    /// True only when the legacy constructor was used, which also sends Start and Poll through the
    /// legacy client and its separate identity lookup.
    /// </summary>
    public bool IsLegacyTest => legacyPairing is not null;

    public WindowsPairingService(PairingClient pairing, OnlineEntitlementRefresh refresh,
        WindowsSessionService sessions, TimeProvider? clock = null,
        Func<Guid, string, string?, CancellationToken, Task<int>>? reportUsage = null,
        Func<Guid, Guid, string, DateTimeOffset, CancellationToken, Task>? connectCloud = null) {
        this.pairing = pairing ?? throw new ArgumentNullException(nameof(pairing));
        this.refresh = refresh ?? throw new ArgumentNullException(nameof(refresh));
        this.sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        this.clock = clock ?? TimeProvider.System;
        this.reportUsage = reportUsage;
        this.connectCloud = connectCloud;
    }

    public WindowsPairingService(LegacyDesktopPairingClient pairing, OnlineEntitlementClient identity,
        OnlineEntitlementRefresh refresh, WindowsSessionService sessions, TimeProvider? clock = null,
        Func<Guid, string, string?, CancellationToken, Task<int>>? reportUsage = null,
        Func<Guid, Guid, string, DateTimeOffset, CancellationToken, Task>? connectCloud = null) {
        legacyPairing = pairing ?? throw new ArgumentNullException(nameof(pairing));
        legacyIdentity = identity ?? throw new ArgumentNullException(nameof(identity));
        this.refresh = refresh ?? throw new ArgumentNullException(nameof(refresh));
        // Legacy pairing is accepted only when both the refresh issuer and the identity client's
        // origin equal one fixed test issuer; any other configuration throws here.
        if (refresh.Issuer != "https://test-issuer.example" ||
            identity.Origin.AbsoluteUri != "https://test-issuer.example/") {
            throw new ArgumentException("Legacy pairing is restricted to the test issuer.", nameof(refresh));
        }
        this.sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        this.clock = clock ?? TimeProvider.System;
        this.reportUsage = reportUsage;
        this.connectCloud = connectCloud;
    }

    public Task<WindowsPairingAttempt> StartAsync(WindowsIdentity identity,
        CancellationToken cancellationToken = default)
        => StartFromVerifiedIdentityAsync(RequireWindowsIdentity(identity), cancellationToken);

    /// <summary>
    /// An attempt that has already expired throws InvalidDataException instead of being returned,
    /// so callers never start polling an attempt that cannot succeed.
    /// </summary>
    internal async Task<WindowsPairingAttempt> StartFromVerifiedIdentityAsync(ExternalIdentity windows,
        CancellationToken cancellationToken = default) {
        if (legacyPairing is not null) {
            var legacy = await legacyPairing.StartForInstallationAsync(refresh.Installation,
                cancellationToken).ConfigureAwait(false);
            if (legacy.ExpiresUtc <= clock.GetUtcNow()) throw new InvalidDataException("Pairing has expired.");
            return new WindowsPairingAttempt(owner, windows, legacy);
        }
        var attempt = await pairing!.StartAsync(refresh.Installation, cancellationToken).ConfigureAwait(false);
        if (attempt.ExpiresUtc <= clock.GetUtcNow()) throw new InvalidDataException("Pairing has expired.");
        return new WindowsPairingAttempt(owner, windows, attempt);
    }

    public Task<WindowsPairingResult> PollAsync(WindowsIdentity identity, WindowsPairingAttempt attempt,
        CancellationToken cancellationToken = default, string? theme = null)
        => PollFromVerifiedIdentityAsync(RequireWindowsIdentity(identity), attempt, cancellationToken, theme);

    internal async Task<WindowsPairingResult> PollFromVerifiedIdentityAsync(ExternalIdentity windows,
        WindowsPairingAttempt attempt,
        CancellationToken cancellationToken = default, string? theme = null) {
        ArgumentNullException.ThrowIfNull(attempt);
        // The caller's Windows identity must match the one captured at start, and the attempt must
        // come from this instance, before any remote call is made.
        if (attempt.Owner != owner || windows != attempt.Windows) {
            throw new UnauthorizedAccessException("Pairing does not belong to this Windows identity.");
        }
        // Checked before the network call so a stale attempt costs no round trip; expiry is
        // checked again after the poll because the await can outlast it.
        if (attempt.ExpiresUtc <= clock.GetUtcNow()) return new(WindowsPairingStatus.Expired);
        if (attempt.Legacy is not null) {
            var legacy = await legacyPairing!.PollAsync(attempt.Legacy, cancellationToken).ConfigureAwait(false);
            var legacyNow = clock.GetUtcNow();
            if (attempt.ExpiresUtc <= legacyNow || legacy.Status == LegacyDesktopPairingStatus.Expired) {
                return new(WindowsPairingStatus.Expired);
            }
            if (legacy.Status == LegacyDesktopPairingStatus.Pending) return new(WindowsPairingStatus.Pending);
            // Any status other than Pending, Expired or Authorized, or an authorized reply without
            // a token, counts as Denied.
            if (legacy.Status != LegacyDesktopPairingStatus.Confirmed || legacy.AccessToken is null) {
                return new(WindowsPairingStatus.Denied);
            }
            // The token's expiry is separate from the attempt's; a missing token expiry is treated
            // as expired, not as unlimited.
            if (legacy.ExpiresUtc is not DateTimeOffset legacyExpiry || legacyExpiry <= legacyNow) {
                return new(WindowsPairingStatus.Expired);
            }
            var identity = await legacyIdentity!.ResolveIdentityAsync(legacy.AccessToken,
                refresh.Issuer, cancellationToken).ConfigureAwait(false);
            // Legacy polls carry no identity, so it is resolved from the token; only a verified
            // identity from the configured issuer with a subject continues.
            if (identity.Status != TorvetoIdentityStatus.Resolved || identity.Issuer != refresh.Issuer ||
                identity.Subject is null) return new(WindowsPairingStatus.IdentityUnavailable);
            // Checked again because the identity lookup is another await during which either
            // deadline may pass.
            if (attempt.ExpiresUtc <= clock.GetUtcNow() || legacyExpiry <= clock.GetUtcNow()) {
                return new(WindowsPairingStatus.Expired);
            }
            return await CompleteAsync(windows, identity.Issuer, identity.Subject, legacy.AccessToken,
                legacyExpiry, cancellationToken, theme).ConfigureAwait(false);
        }
        var poll = await pairing!.PollAsync(attempt.Remote!, cancellationToken).ConfigureAwait(false);
        var now = clock.GetUtcNow();
        if (attempt.ExpiresUtc <= now) return new(WindowsPairingStatus.Expired);
        if (poll.Status == PairingStatus.Pending) return new(WindowsPairingStatus.Pending);
        if (poll.Status == PairingStatus.Expired) return new(WindowsPairingStatus.Expired);
        // An authorized reply must name the configured issuer and carry both subject and token;
        // anything else is Denied here, where the legacy path reports IdentityUnavailable.
        if (poll.Status != PairingStatus.Authorized || poll.Issuer != refresh.Issuer ||
            poll.Subject is null || poll.AccessToken is null) return new(WindowsPairingStatus.Denied);
        if (poll.TokenExpiresUtc is not DateTimeOffset proofExpires || proofExpires <= now) {
            return new(WindowsPairingStatus.Expired);
        }
        return await CompleteAsync(windows, poll.Issuer, poll.Subject, poll.AccessToken, proofExpires,
            cancellationToken, theme).ConfigureAwait(false);
    }

    /// <summary>
    /// Entitlements must be saved before the link is committed, and the session is issued last, so
    /// a failed refresh leaves no committed link and no session.
    /// </summary>
    private async Task<WindowsPairingResult> CompleteAsync(ExternalIdentity windows, string issuer,
        string subject, string accessToken, DateTimeOffset proofExpires,
        CancellationToken cancellationToken, string? theme) {
        cancellationToken.ThrowIfCancellationRequested();
        var torveto = new ExternalIdentity(issuer, subject);
        // A null user id from the identity store ends pairing as IdentityConflict before any
        // profile or entitlement call.
        var userId = refresh.Identities.PrepareVerifiedWindowsPairing(torveto, windows);
        if (userId is null) return new(WindowsPairingStatus.IdentityConflict);
        TorvetoIdentityStatus? profileStatus = null;
        // When the Windows identity already resolves to this same user, the profile is refreshed
        // before entitlements; otherwise it waits until after the commit.
        if (refresh.Identities.FindActiveUser(windows.Issuer, windows.Subject) == userId) {
            profileStatus = await RefreshProfileAsync(userId.Value, accessToken, cancellationToken)
                .ConfigureAwait(false);
        }
        var entitlements = await refresh.RefreshAsync(userId.Value, accessToken, cancellationToken)
            .ConfigureAwait(false);
        // Any status other than Saved, for example LicenseExpired, is returned to the caller with
        // whatever profile status was obtained, and the link is not committed.
        if (entitlements != EntitlementRefreshStatus.Saved) {
            return new(WindowsPairingStatus.EntitlementUnavailable, entitlementStatus: entitlements,
                profileStatus: profileStatus);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // A false commit is reported as IdentityConflict, the same as a failed preparation.
        if (!refresh.Identities.CommitVerifiedWindowsPairing(userId.Value, torveto, windows)) {
            return new(WindowsPairingStatus.IdentityConflict);
        }
        // Runs only when the profile was not refreshed before entitlements, because ??= keeps an
        // earlier status.
        profileStatus ??= await RefreshProfileAsync(userId.Value, accessToken, cancellationToken)
            .ConfigureAwait(false);
        // Cloud connection needs the subject as 32 hex digits without hyphens, the "N" Guid
        // format; a hyphenated Guid or a plain name skips it. Exceptions from connectCloud are not
        // caught and stop sign-in.
        if (connectCloud is not null && Guid.TryParseExact(subject, "N", out var remoteUser)) {
            await connectCloud(userId.Value, remoteUser, accessToken, proofExpires, cancellationToken)
                .ConfigureAwait(false);
        }
        int? usage = null;
        if (reportUsage is not null) {
            try {
                // The theme is forwarded only when it is exactly "light" or "dark"; "Dark" or
                // "system" send null.
                usage = await reportUsage(userId.Value, accessToken, theme is "light" or "dark" ? theme : null,
                    cancellationToken).ConfigureAwait(false);
            } catch (Exception ex) when (ex is not OperationCanceledException ||
                                         !cancellationToken.IsCancellationRequested) {
                usage = 0;
            }
        }
        // The session service looks the Windows identity up again and requires it to resolve to
        // this user with product access; if not, it throws UnauthorizedAccessException instead of
        // returning a result.
        var sessionToken = sessions.StartFromVerifiedIdentity(windows, userId.Value);
        return new(WindowsPairingStatus.SignedIn, sessionToken, profileStatus: profileStatus,
            usageStatusCode: usage);
    }

    /// <summary>
    /// Storage, access, data, operation and argument failures map to CheckpointFailure so a profile
    /// problem does not abort pairing; other exception types, including cancellation, propagate.
    /// </summary>
    private async Task<TorvetoIdentityStatus> RefreshProfileAsync(Guid userId, string accessToken,
        CancellationToken cancellationToken) {
        try {
            return await refresh.TryRefreshProfileAsync(userId, accessToken, cancellationToken)
                .ConfigureAwait(false);
        } catch (Exception ex) when (ex is IOException or System.Data.Common.DbException or
                                         UnauthorizedAccessException or InvalidDataException or
                                         InvalidOperationException or ArgumentException) {
            return TorvetoIdentityStatus.CheckpointFailure;
        }
    }

    /// <summary>
    /// Only a token the binding turns into an ExternalIdentity is accepted; a null result is
    /// refused before the remote service is contacted.
    /// </summary>
    private static ExternalIdentity RequireWindowsIdentity(WindowsIdentity identity)
        => WindowsIdentityBinding.FromAuthenticatedToken(identity) ??
           throw new UnauthorizedAccessException("An authenticated Windows identity is required.");
}
/// <summary>
/// Pending means no decision yet; SignedIn is the only status whose result carries a session.
/// </summary>
public enum WindowsPairingStatus {
    Pending,
    Denied,
    Expired,
    IdentityConflict,
    IdentityUnavailable,
    EntitlementUnavailable,
    SignedIn
}

/// <summary>
/// Result of the entitlement refresh; only Saved lets CompleteAsync commit the pairing, and every
/// other value is returned inside an EntitlementUnavailable result.
/// </summary>
public enum EntitlementRefreshStatus {
    Saved,
    Rejected,
    Unavailable,
    InvalidResponse,
    InvalidEntitlement,
    CheckpointFailure,
    IdentityUnavailable,
    Conflict,
    StorageFailure,
    CacheWriteFailure,
    UnknownSigningKey,
    InvalidSignature,
    LicenseClockRollback,
    LicenseNotYetValid,
    LicenseExpired,
    LicenseIdentityMismatch,
    LicenseMalformed
}
