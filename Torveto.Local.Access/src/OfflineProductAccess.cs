/*
 * Decides offline whether a local user may use the product and which e-filing access mode they
 * get. Every query looks up the user's active subject, reads the stored envelope, and verifies it
 * against the trusted keys and the expected issuer, subject, product and installation. It also
 * checks the current time against the clock checkpoint. Only a fully valid result advances the
 * checkpoint and yields claims; anything else, including the listed local failures, yields no
 * access.
 */
using Torveto.Local.Identity.Sqlite;
using Torveto.Local.Licensing;
using System.Data.Common;

namespace Torveto.Local.Access;

public sealed class OfflineProductAccess : IProductAccess
{
    private readonly IdentityStore identities;
    private readonly IStoredEntitlements entitlements;
    private readonly IClockCheckpoint checkpoint;
    private readonly IReadOnlyDictionary<string, string> trustedKeys;
    private readonly string issuer;
    private readonly string installation;
    private readonly TimeProvider clock;
    /// <summary>
    /// Serializes verification, so one call's checkpoint read and its later advance never
    /// interleave with another call's.
    /// </summary>
    private readonly object verificationGate = new();
    public OfflineProductAccess(IdentityStore identities, IStoredEntitlements entitlements, IClockCheckpoint checkpoint, IReadOnlyDictionary<string, string> trustedKeys, string issuer, string installation, TimeProvider? clock = null)
    {
        this.identities = identities ?? throw new ArgumentNullException(nameof(identities));
        this.entitlements = entitlements ?? throw new ArgumentNullException(nameof(entitlements));
        this.checkpoint = checkpoint ?? throw new ArgumentNullException(nameof(checkpoint));
        ArgumentNullException.ThrowIfNull(trustedKeys);
        // Copied with ordinal comparison, so later changes to the caller's dictionary do not
        // change which keys are trusted.
        this.trustedKeys = new Dictionary<string, string>(trustedKeys, StringComparer.Ordinal);
        this.issuer = issuer ?? throw new ArgumentNullException(nameof(issuer));
        this.installation = installation ?? throw new ArgumentNullException(nameof(installation));
        this.clock = clock ?? TimeProvider.System;
    }
    public bool IsAllowed(Guid userId) => ReadVerifiedClaims(userId) is not null;
    public Guid? EssAccount(Guid userId)
    {
        var claims = ReadVerifiedClaims(userId);
        // The ESS account is the claims subject only when it parses as an N-format GUID that is
        // not empty; any other subject gives null even when ESS is allowed.
        return claims is not null && claims.AllowsEss && Guid.TryParseExact(claims.Subject, "N", out var account) && account != Guid.Empty
            ? account : null;
    }
    public EssAccessMode EssMode(Guid userId)
    {
        var claims = ReadVerifiedClaims(userId);
        // No claims or no ESS give None; otherwise the first-page flag chooses FirstPage over
        // Full.
        return claims is null || !claims.AllowsEss ? EssAccessMode.None : claims.EssFirstPageOnly ? EssAccessMode.FirstPage : EssAccessMode.Full;
    }
    private EntitlementClaims? ReadVerifiedClaims(Guid userId)
    {
        lock (verificationGate)
        {
            return ReadVerifiedClaimsLocked(userId);
        }
    }

    private EntitlementClaims? ReadVerifiedClaimsLocked(Guid userId)
    {
        if (userId == Guid.Empty)
        {
            return null;
        }
        try
        {
            var subject = identities.FindUniqueActiveSubject(userId, issuer);
            // When no matching subject is found, the file is not read and the result is null.
            var stored = subject is null ? null : entitlements.Read(userId);
            if (stored is null || !EntitlementVerifier.TryParseEnvelope(stored, out var envelope))
            {
                return null;
            }
            // The evaluation receives the present time and the last stored checkpoint, and on
            // success returns the checkpoint to store next.
            var result = EntitlementVerifier.Evaluate(
                envelope,
                trustedKeys,
                new ExpectedEntitlement(issuer, subject!, "TorvetoLocal", installation),
                new TimeEvidence(clock.GetUtcNow(), checkpoint.Read()));
            if (!result.IsValid || result.NextCheckpointUtc is null)
            {
                return null;
            }
            // ID 9.26: persist the checkpoint only after signature, subject, mode, and time all validate.
            checkpoint.Advance(result.NextCheckpointUtc.Value);
            return result.Claims;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or DbException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException or System.Security.Cryptography.CryptographicException or PlatformNotSupportedException)
        {
            // ID 9.34: every local failure denies access without granting trial capacity.
            return null;
        }
    }
}
