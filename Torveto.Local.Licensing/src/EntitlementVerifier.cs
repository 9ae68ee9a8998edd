/*
 * Verifies a signed entitlement offline: the envelope's form, the key id, the RSA signature over
 * the payload, the payload's version and terms against the expected values, and the time against
 * the last clock checkpoint. Only a fully valid entitlement yields claims and a next checkpoint.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Torveto.Local.Licensing;

public enum EntitlementStatus
{
    Valid,
    UnknownKeyId,
    InvalidKeyId,
    InvalidSignature,
    ClockRollbackDetected,
    NotYetValid,
    Expired,
    WrongIssuer,
    WrongSubject,
    WrongProduct,
    WrongInstallation,
    ProductUnavailable,
    MalformedPayload,
    UnsupportedVersion,
    UnsupportedAlgorithm
}

/// <summary>A monotonic store of the latest trusted time seen by a successful check.</summary>
public interface IClockCheckpoint
{
    DateTimeOffset? Read();
    void Advance(DateTimeOffset time);
}

public static class EntitlementVerifier
{
    /// <summary>Envelopes are small JSON objects; anything larger is refused before parsing.</summary>
    public const int MaximumEnvelopeBytes = 16 * 1024;
    public const int SupportedVersion = 1;
    /// <summary>A local clock this far behind the checkpoint counts as rolled back.</summary>
    private static readonly TimeSpan RollbackTolerance = TimeSpan.FromMinutes(5);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Reads <c>{keyId, payload, signature}</c>; false for oversized, malformed or incomplete input.</summary>
    public static bool TryParseEnvelope(byte[] bytes, out SignedEntitlement envelope)
    {
        envelope = null!;
        if (bytes is null || bytes.Length == 0 || bytes.Length > MaximumEnvelopeBytes) return false;
        try
        {
            var parsed = JsonSerializer.Deserialize<SignedEntitlement>(bytes, Json);
            if (parsed is null || string.IsNullOrEmpty(parsed.KeyId) || string.IsNullOrEmpty(parsed.Payload) || string.IsNullOrEmpty(parsed.Signature))
                return false;
            envelope = parsed;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The signature is RSA PKCS#1 v1.5 with SHA-256 over the UTF-8 bytes of the payload text,
    /// base64-encoded; the payload is base64-encoded JSON claims.
    /// </summary>
    public static EntitlementDecision Evaluate(SignedEntitlement envelope, IReadOnlyDictionary<string, string> trustedKeys, ExpectedEntitlement expected, TimeEvidence time)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(trustedKeys);
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(time);
        if (!IsKeyIdForm(envelope.KeyId)) return new(EntitlementStatus.InvalidKeyId);
        if (!trustedKeys.TryGetValue(envelope.KeyId, out var pem) || string.IsNullOrWhiteSpace(pem)) return new(EntitlementStatus.UnknownKeyId);

        using var rsa = RSA.Create();
        try
        {
            rsa.ImportFromPem(pem);
        }
        catch (Exception exception) when (exception is ArgumentException or CryptographicException)
        {
            return new(EntitlementStatus.UnsupportedAlgorithm);
        }
        if (rsa.KeySize is < 2048 or > 16384) return new(EntitlementStatus.UnsupportedAlgorithm);
        var signature = new byte[rsa.KeySize / 8];
        if (!Convert.TryFromBase64String(envelope.Signature, signature, out var written) || written != signature.Length
            || !rsa.VerifyData(Encoding.UTF8.GetBytes(envelope.Payload), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            return new(EntitlementStatus.InvalidSignature);

        var claims = ReadClaims(envelope.Payload);
        if (claims is null || claims.KeyId != envelope.KeyId) return new(EntitlementStatus.MalformedPayload);
        if (claims.Version != SupportedVersion) return new(EntitlementStatus.UnsupportedVersion);
        if (claims.Issuer != expected.Issuer) return new(EntitlementStatus.WrongIssuer);
        if (claims.Subject != expected.Subject) return new(EntitlementStatus.WrongSubject);
        if (claims.Product != expected.Product) return new(EntitlementStatus.WrongProduct);
        if (claims.Installation != expected.Installation) return new(EntitlementStatus.WrongInstallation);

        if (time.LastKnownUtc is { } last && time.LocalUtc < last - RollbackTolerance) return new(EntitlementStatus.ClockRollbackDetected);
        // A server reading, when one was given, is the trusted time; the checkpoint never moves back.
        var now = time.ServerUtc ?? time.LocalUtc;
        if (now < claims.NotBeforeUtc) return new(EntitlementStatus.NotYetValid);
        if (now >= claims.ValidUntilUtc) return new(EntitlementStatus.Expired);
        var next = time.LastKnownUtc is { } known && known > now ? known : now;
        return new(EntitlementStatus.Valid, claims, now, next);
    }

    private static bool IsKeyIdForm(string? keyId)
        => keyId is { Length: > 0 and <= 64 } && keyId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    private static EntitlementClaims? ReadClaims(string payload)
    {
        try
        {
            var wire = JsonSerializer.Deserialize<WireClaims>(Convert.FromBase64String(payload), Json);
            if (wire is null || wire.EntitlementId is null || wire.Issuer is null || wire.KeyId is null || wire.Subject is null
                || wire.Product is null || wire.Installation is null || wire.NotBeforeUtc is null || wire.ValidUntilUtc is null)
                return null;
            return new EntitlementClaims(wire.Version, wire.EntitlementId, wire.Issuer, wire.KeyId, wire.Subject, wire.Product, wire.Installation,
                wire.IssuedAtUtc ?? wire.NotBeforeUtc.Value, wire.NotBeforeUtc.Value, wire.ValidUntilUtc.Value, wire.SubscriptionValidUntilUtc ?? wire.ValidUntilUtc.Value)
            {
                AllowsEss = wire.AllowsEss,
                EssFirstPageOnly = wire.EssFirstPageOnly
            };
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            return null;
        }
    }

    private sealed record WireClaims(
        int Version, string? EntitlementId, string? Issuer, string? KeyId, string? Subject, string? Product, string? Installation,
        DateTimeOffset? IssuedAtUtc, DateTimeOffset? NotBeforeUtc, DateTimeOffset? ValidUntilUtc, DateTimeOffset? SubscriptionValidUntilUtc,
        bool AllowsEss, bool EssFirstPageOnly);
}
