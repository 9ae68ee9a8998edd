/*
 * Immutable records carry data through an offline licence check: a signed licence with its key id,
 * the terms it grants, the values they must match, clock readings, and the outcome.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Torveto.Local.Licensing;

public sealed record SignedEntitlement(
    string KeyId,
    string Payload,
    string Signature);

public sealed record EntitlementClaims(
    int Version,
    string EntitlementId,
    string Issuer,
    string KeyId,
    string Subject,
    string Product,
    string Installation,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset ValidUntilUtc,
    DateTimeOffset SubscriptionValidUntilUtc)
{
    /// <summary>
    /// These flags are not constructor parameters, and only code in this assembly can set them, yet
    /// record equality still compares them.
    /// </summary>
    public bool AllowsEss { get; internal init; }
    public bool EssFirstPageOnly { get; internal init; }
}

public sealed record ExpectedEntitlement(
    string Issuer,
    string Subject,
    string Product,
    string Installation);

/// <summary>
/// Only the local reading is required; the other two may be null.
/// </summary>
public sealed record TimeEvidence(
    DateTimeOffset LocalUtc,
    DateTimeOffset? LastKnownUtc,
    DateTimeOffset? ServerUtc = null);

/// <summary>
/// Claims and both times default to null, so a decision can carry a status alone.
/// </summary>
public sealed record EntitlementDecision(
    EntitlementStatus Status,
    EntitlementClaims? Claims = null,
    DateTimeOffset? EvaluatedAtUtc = null,
    DateTimeOffset? NextCheckpointUtc = null)
{
    public bool IsValid => Status == EntitlementStatus.Valid;
}
