/*
 * Keeps each local user's cloud session in its own file under the state directory, encrypted with
 * the Windows user's data protection (DPAPI) and bound by entropy to the installation and the
 * service origin, so a file copied to another installation, origin or Windows account cannot be
 * read. Writes go through a temporary file and a move; reparse points on the path are refused.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Torveto.Local.Web;

/// <summary>
/// DPAPI-protected store of saved cloud sessions, one file per local user id.
/// </summary>
internal sealed class ProtectedCloudSessionStore
{
    const int MaximumFileBytes = 64 * 1024;
    readonly string directory;
    readonly byte[] entropy;
    readonly object gate = new();

    sealed record Stored(
        Guid CloudUser, string AccessToken, DateTimeOffset ExpiresAtUtc, Guid? DeviceId,
        string? RefreshToken, DateTimeOffset? RefreshExpiresAtUtc);

    public ProtectedCloudSessionStore(string directory, string installation, Uri origin)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentException.ThrowIfNullOrEmpty(installation);
        ArgumentNullException.ThrowIfNull(origin);
        this.directory = Path.GetFullPath(directory);
        entropy = Encoding.UTF8.GetBytes("TorvetoLocal.CloudSession\n" + installation + "\n" + origin.AbsoluteUri);
    }

    /// <summary>
    /// The saved session of `user` when it belongs to `cloudUser` and can still be renewed after
    /// `notBefore`; otherwise null. A damaged file is an InvalidDataException, a foreign one a
    /// CryptographicException.
    /// </summary>
    public LocalCloudSession? Read(Guid user, Guid cloudUser, DateTimeOffset notBefore)
    {
        lock (gate)
        {
            var path = PathOf(user);
            if (!File.Exists(path)) return null;
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length is 0 or > MaximumFileBytes) throw new InvalidDataException("Uložené cloudové prihlásenie je poškodené.");
            var plain = ProtectedData.Unprotect(bytes, entropy, DataProtectionScope.CurrentUser);
            try
            {
                var stored = JsonSerializer.Deserialize<Stored>(plain)
                    ?? throw new InvalidDataException("Uložené cloudové prihlásenie je poškodené.");
                if (stored.CloudUser != cloudUser) return null;
                var usableUntil = stored.RefreshExpiresAtUtc is { } refresh && refresh > stored.ExpiresAtUtc
                    ? refresh : stored.ExpiresAtUtc;
                return usableUntil <= notBefore ? null : new LocalCloudSession(
                    stored.AccessToken, stored.ExpiresAtUtc, stored.DeviceId,
                    stored.RefreshToken, stored.RefreshExpiresAtUtc);
            }
            catch (JsonException) { throw new InvalidDataException("Uložené cloudové prihlásenie je poškodené."); }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
    }

    /// <summary>
    /// Saves `session` for `user`, replacing the earlier one.
    /// </summary>
    public void Save(Guid user, Guid cloudUser, LocalCloudSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        lock (gate)
        {
            var path = PathOf(user);
            Directory.CreateDirectory(directory);
            var plain = JsonSerializer.SerializeToUtf8Bytes(new Stored(
                cloudUser, session.AccessToken, session.ExpiresAtUtc, session.DeviceId,
                session.RefreshToken, session.RefreshExpiresAtUtc));
            byte[] bytes;
            try { bytes = ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser); }
            finally { CryptographicOperations.ZeroMemory(plain); }
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes);
                    stream.Flush(true);
                }
                RejectRedirected(path);
                File.Move(temporary, path, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }

    /// <summary>
    /// Removes the saved session of `user`; a missing file is no error.
    /// </summary>
    public void Delete(Guid user)
    {
        lock (gate)
        {
            var path = PathOf(user);
            if (File.Exists(path)) File.Delete(path);
        }
    }

    string PathOf(Guid user)
    {
        if (user == Guid.Empty) throw new ArgumentException("Chýba používateľ.", nameof(user));
        var path = Path.Combine(directory, "cloud-session-" + user.ToString("N") + ".bin");
        RejectRedirected(path);
        return path;
    }

    /// <summary>
    /// The file and each of its parents must not be reparse points.
    /// </summary>
    static void RejectRedirected(string path)
    {
        for (string? current = path; current is not null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current))
                && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Cloudové prihlásenie nesmie byť na presmerovanej ceste.");
    }
}
