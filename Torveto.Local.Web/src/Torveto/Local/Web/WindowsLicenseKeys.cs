/*
 * Reads the licence verification public key the Windows package ships beside the program: one PEM
 * file holding one RSA public key, returned under its key id the way the entitlement verifier
 * looks trusted keys up. It reads a public key only; a file holding a private key is refused.
 */
using System.IO;
using System.Security.Cryptography;

namespace Torveto.Local.Web;

/// <summary>
/// Loads the trusted licence key (key id → PEM) for the Windows mode.
/// </summary>
internal static class WindowsLicenseKeys
{
    const int MaximumFileBytes = 32 * 1024;

    /// <summary>
    /// The single key `keyId` read from `path`. A missing or oversized file, an empty key id, a
    /// private key, or anything but an RSA key of 2048 to 16384 bits is an InvalidDataException.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Read(string path, string keyId)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length is <= 0 or > MaximumFileBytes || string.IsNullOrWhiteSpace(keyId))
            throw new InvalidDataException("Verejný licenčný kľúč chýba alebo je neplatný.");
        var pem = File.ReadAllText(info.FullName);
        if (pem.Contains("PRIVATE KEY", StringComparison.Ordinal))
            throw new InvalidDataException("Súbor licenčného kľúča nesmie obsahovať súkromný kľúč.");
        using var rsa = RSA.Create();
        try { rsa.ImportFromPem(pem); }
        catch (ArgumentException) { throw new InvalidDataException("Verejný licenčný kľúč je neplatný."); }
        if (rsa.KeySize is < 2048 or > 16384)
            throw new InvalidDataException("Verejný licenčný kľúč má nepodporovanú dĺžku.");
        return new Dictionary<string, string>(StringComparer.Ordinal) { [keyId] = pem };
    }
}
