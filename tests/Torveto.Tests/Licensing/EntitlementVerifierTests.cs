/*
 * Tests of EntitlementVerifier's refusals reachable without a valid entitlement: a malformed
 * envelope, key id forms, an unknown or unusable key and a bad signature. The RSA keys are made
 * in memory for the test and thrown away; no test produces a valid decision.
 */
using System.Security.Cryptography;
using System.Text;
using Torveto.Local.Licensing;

namespace Torveto.Tests.Licensing;

public sealed class EntitlementVerifierTests
{
    private static readonly ExpectedEntitlement Expected = new("https://licensing.torveto.example", "subject", "torveto-local", "installation");
    private static readonly TimeEvidence Now = new(DateTimeOffset.UtcNow, null);
    // Not a claims record, so even a wrongly passed signature could not yield a valid decision.
    private static readonly string Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("""{"version":1}"""));

    // Only the public half is kept: nothing in these tests can sign as the trusted key.
    private static readonly string TrustedPem = PublicPem(2048);

    private static string PublicPem(int bits)
    {
        using var rsa = RSA.Create(bits);
        return rsa.ExportSubjectPublicKeyInfoPem();
    }

    private static EntitlementDecision Evaluate(string keyId, string signature, IReadOnlyDictionary<string, string> keys)
        => EntitlementVerifier.Evaluate(new SignedEntitlement(keyId, Payload, signature), keys, Expected, Now);

    [Fact]
    public void Envelope_is_read_and_refused_without_a_trusted_key()
    {
        var bytes = Encoding.UTF8.GetBytes($$"""{"keyId":"k-2025.1","payload":"{{Payload}}","signature":"AAAA"}""");
        Assert.True(EntitlementVerifier.TryParseEnvelope(bytes, out var envelope));
        Assert.Equal(new SignedEntitlement("k-2025.1", Payload, "AAAA"), envelope);
        var decision = EntitlementVerifier.Evaluate(envelope, new Dictionary<string, string>(), Expected, Now);
        Assert.Equal(EntitlementStatus.UnknownKeyId, decision.Status);
        Assert.False(decision.IsValid);
        Assert.Null(decision.Claims);
    }

    [Theory]
    [InlineData("null", false)]
    [InlineData("""["k","p","s"]""", false)]
    [InlineData("""{"keyId":"k","payload":"p"}""", false)]
    [InlineData("""{"keyId":"","payload":"p","signature":"s"}""", false)]
    [InlineData("""{"keyId":"k","payload":"p","signature":"s"}""", true)]
    public void Malformed_or_oversized_envelopes_are_refused(string text, bool padPastLimit)
    {
        var bytes = Encoding.UTF8.GetBytes(padPastLimit ? text.PadRight(EntitlementVerifier.MaximumEnvelopeBytes + 1) : text);
        Assert.False(EntitlementVerifier.TryParseEnvelope(bytes, out _));
    }

    [Theory]
    [InlineData("")]
    [InlineData("key/1")]
    [InlineData("kľúč")]
    [InlineData("k1234567890123456789012345678901234567890123456789012345678901234")]
    public void Key_ids_outside_the_allowed_form_are_refused(string keyId)
    {
        var keys = new Dictionary<string, string> { [keyId] = TrustedPem };
        Assert.Equal(EntitlementStatus.InvalidKeyId, Evaluate(keyId, "AAAA", keys).Status);
    }

    [Theory]
    [InlineData(null, EntitlementStatus.UnknownKeyId)]
    [InlineData(" ", EntitlementStatus.UnknownKeyId)]
    [InlineData("-----BEGIN PUBLIC KEY-----\nAAAA\n-----END PUBLIC KEY-----", EntitlementStatus.UnsupportedAlgorithm)]
    [InlineData("1024", EntitlementStatus.UnsupportedAlgorithm)]
    public void Unknown_or_unusable_keys_are_refused(string? pem, EntitlementStatus status)
    {
        var keys = new Dictionary<string, string>();
        if (pem is not null) keys["k1"] = pem == "1024" ? PublicPem(1024) : pem;
        Assert.Equal(status, Evaluate("k1", "AAAA", keys).Status);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Bad_signatures_are_refused(bool notBase64)
    {
        // Signed by a key other than the trusted one, whose private half is discarded.
        using var signer = RSA.Create(2048);
        var signature = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(Payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        if (notBase64) signature = "!" + signature[1..];
        var keys = new Dictionary<string, string> { ["k1"] = TrustedPem };
        Assert.Equal(EntitlementStatus.InvalidSignature, Evaluate("k1", signature, keys).Status);
    }
}
