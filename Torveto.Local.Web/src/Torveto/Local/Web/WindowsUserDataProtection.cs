/*
 * Wraps the Windows user's data protection (DPAPI, CurrentUser scope) for small settings files:
 * one call protects or unprotects a buffer and refuses input or output above a size cap. Off
 * Windows the protection API throws PlatformNotSupportedException.
 */
using System.IO;
using System.Security.Cryptography;

namespace Torveto.Local.Web;

/// <summary>
/// DPAPI protection bound to the current Windows user.
/// </summary>
internal static class WindowsUserDataProtection
{
    static readonly byte[] Entropy = "TorvetoLocal.UserData"u8.ToArray();

    /// <summary>
    /// Protects `data` (unprotect false) or unprotects it (unprotect true). Input or output over
    /// `maximumBytes` is an InvalidDataException.
    /// </summary>
    public static byte[] Transform(byte[] data, bool unprotect, int maximumBytes)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length > maximumBytes) throw new InvalidDataException("Chránené údaje sú príliš veľké.");
        var result = unprotect
            ? ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser)
            : ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
        if (result.Length > maximumBytes)
        {
            CryptographicOperations.ZeroMemory(result);
            throw new InvalidDataException("Chránené údaje sú príliš veľké.");
        }
        return result;
    }
}
