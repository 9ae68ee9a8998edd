/*
 * Fetches a signed entitlement for a local user from the online client and records the result in
 * SqliteEntitlementCache. The user's unique active subject for the configured issuer supplies the
 * expected issuer, subject, product and installation. A per-user lock and a cache attempt stamp
 * bracket the network call, and the subject is read again before anything is stored. Each outcome
 * is reported as an EntitlementRefreshStatus, and the listed storage and crypto exceptions are
 * folded into StorageFailure. A separate call refreshes the account profile with the same
 * expectations.
 */
using System.Data.Common;
using System.IO.Pipes;
using System.Security.Cryptography;
using Torveto.Local.Identity;
using Torveto.Local.Identity.Sqlite;
using Torveto.Local.Licensing;
using Torveto.Local.Online;
using Microsoft.Data.Sqlite;

namespace Torveto.Local.Access;

public sealed class OnlineEntitlementRefresh
{
    private readonly IdentityStore identities;
    private readonly SqliteEntitlementCache cache;
    private readonly OnlineEntitlementClient client;
    private readonly IClockCheckpoint checkpoint;
    private readonly IReadOnlyDictionary<string, string> keys;
    private readonly string issuer;
    private readonly string installation;

    internal IdentityStore Identities => identities;
    internal string Issuer => issuer;
    internal string Installation => installation;

    public OnlineEntitlementRefresh(IdentityStore identities, SqliteEntitlementCache cache,
        OnlineEntitlementClient client, IClockCheckpoint checkpoint,
        IReadOnlyDictionary<string, string> keys, string issuer, string installation)
    {
        this.identities = identities ?? throw new ArgumentNullException(nameof(identities));
        this.cache = cache ?? throw new ArgumentNullException(nameof(cache));
        this.client = client ?? throw new ArgumentNullException(nameof(client));
        this.checkpoint = checkpoint ?? throw new ArgumentNullException(nameof(checkpoint));
        ArgumentNullException.ThrowIfNull(keys);
        // The keys are copied into an ordinal dictionary, so later changes to the caller's
        // dictionary do not reach the client.
        this.keys = new Dictionary<string, string>(keys, StringComparer.Ordinal);
        this.issuer = issuer ?? throw new ArgumentNullException(nameof(issuer));
        this.installation = installation ?? throw new ArgumentNullException(nameof(installation));
    }

    /// <summary>Requests a fresh entitlement for the explicit authenticated user.</summary>
    public async Task<EntitlementRefreshStatus> RefreshAsync(Guid userId, string verifiedProof,
        CancellationToken cancellationToken = default)
    {
        if (userId == Guid.Empty) throw new ArgumentException("An authenticated user is required.", nameof(userId));
        // Cancellation here throws; a later OperationCanceledException is not among the caught
        // types and also propagates.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            string? subject = identities.FindUniqueActiveSubject(userId, issuer);
            if (subject is null) return EntitlementRefreshStatus.IdentityUnavailable;
            // A per-user Windows lock prevents two shells from talking with different proofs.
            using FileStream? refreshLock = cache.TryAcquireRefreshLock(userId);
            // The lock stays held until the method returns, across the awaited network call; null
            // means another holder and is reported as Conflict.
            if (refreshLock is null) return EntitlementRefreshStatus.Conflict;
            var expected = new ExpectedEntitlement(issuer, subject, "TorvetoLocal", installation);
            // From here until CompleteRefresh, Read returns null for this user, and a second
            // BeginRefresh would make this attempt's completion fail.
            Guid attempt = cache.BeginRefresh(userId);
            OnlineEntitlementResult result = await client.IssueAsync(verifiedProof, expected,
                keys, checkpoint, cancellationToken);
            if (result.Status == OnlineEntitlementStatus.Verified && result.Entitlement is not null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The subject may have changed or been deactivated during the call; in that case
                // the issued entitlement is discarded and the cached envelope is cleared rather
                // than kept.
                if (identities.FindUniqueActiveSubject(userId, issuer) != subject)
                    return cache.CompleteRefresh(userId, attempt, null, false)
                        ? EntitlementRefreshStatus.IdentityUnavailable : EntitlementRefreshStatus.CacheWriteFailure;
                // False means the stamp was replaced or the row removed, for example by
                // InvalidateForRecovery, so nothing was written.
                return cache.CompleteRefresh(userId, attempt, result.Entitlement)
                    ? EntitlementRefreshStatus.Saved : EntitlementRefreshStatus.CacheWriteFailure;
            }
            // Verification failures map to specific statuses; for example Expired becomes
            // LicenseExpired, and an unlisted verification status becomes InvalidEntitlement.
            EntitlementRefreshStatus failure = result.Status switch
            {
                OnlineEntitlementStatus.Rejected => EntitlementRefreshStatus.Rejected,
                OnlineEntitlementStatus.Unavailable => EntitlementRefreshStatus.Unavailable,
                OnlineEntitlementStatus.InvalidResponse => result.VerificationStatus switch
                {
                    EntitlementStatus.UnknownKeyId or EntitlementStatus.InvalidKeyId
                        => EntitlementRefreshStatus.UnknownSigningKey,
                    EntitlementStatus.InvalidSignature => EntitlementRefreshStatus.InvalidSignature,
                    EntitlementStatus.ClockRollbackDetected => EntitlementRefreshStatus.LicenseClockRollback,
                    EntitlementStatus.NotYetValid => EntitlementRefreshStatus.LicenseNotYetValid,
                    EntitlementStatus.Expired => EntitlementRefreshStatus.LicenseExpired,
                    EntitlementStatus.WrongIssuer or EntitlementStatus.WrongSubject
                        or EntitlementStatus.WrongProduct or EntitlementStatus.WrongInstallation
                        or EntitlementStatus.ProductUnavailable => EntitlementRefreshStatus.LicenseIdentityMismatch,
                    EntitlementStatus.MalformedPayload or EntitlementStatus.UnsupportedVersion
                        or EntitlementStatus.UnsupportedAlgorithm => EntitlementRefreshStatus.LicenseMalformed,
                    _ => EntitlementRefreshStatus.InvalidEntitlement
                },
                OnlineEntitlementStatus.CheckpointFailure => EntitlementRefreshStatus.CheckpointFailure,
                _ => EntitlementRefreshStatus.InvalidResponse
            };
            // Only Rejected clears the cached envelope; any other failure, such as Unavailable,
            // keeps the previous one readable. In both cases the stamp is removed.
            return cache.CompleteRefresh(userId, attempt, null,
                failure != EntitlementRefreshStatus.Rejected)
                ? failure : EntitlementRefreshStatus.CacheWriteFailure;
        }
        catch (Exception ex) when (ex is IOException or DbException or UnauthorizedAccessException
            or InvalidDataException or CryptographicException or InvalidOperationException
            or PlatformNotSupportedException)
        {
            // An envelope that breaks the table's size CHECK arrives here as a DbException.
            return EntitlementRefreshStatus.StorageFailure;
        }
    }

    public async Task<TorvetoIdentityStatus> TryRefreshProfileAsync(Guid userId, string verifiedProof,
        CancellationToken cancellationToken = default)
    {
        // A user with no unique active subject is reported as UnexpectedResponse; exceptions from
        // the client or the store propagate unchanged.
        string? subject = identities.FindUniqueActiveSubject(userId, issuer);
        if (subject is null) return TorvetoIdentityStatus.UnexpectedResponse;
        TorvetoProfileResult result = await client.ReadProfileAsync(verifiedProof,
            new ExpectedEntitlement(issuer, subject, "TorvetoLocal", installation),
            cancellationToken);
        if (result.Status != TorvetoIdentityStatus.Resolved) return result.Status;
        // Only a successful read is saved, and the profile's last field is always null here.
        identities.SaveVerifiedAccountProfile(userId, issuer, subject,
            new TorvetoAccountProfile(result.DisplayName, result.Email, result.Plan, result.ValidUntilUtc, null));
        return TorvetoIdentityStatus.Resolved;
    }
}
