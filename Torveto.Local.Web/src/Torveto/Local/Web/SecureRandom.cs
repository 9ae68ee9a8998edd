/*
 * Random bytes from the operating system's cryptographic generator, for ids that must not be
 * guessed (such as preview ids).
 */
using System.Security.Cryptography;

namespace Torveto.Local.Web;

internal static class SecureRandom
{
    /// <summary>
    /// `count` cryptographically random bytes; a negative count is ArgumentOutOfRangeException.
    /// </summary>
    internal static byte[] Bytes(int count) => RandomNumberGenerator.GetBytes(count);
}
