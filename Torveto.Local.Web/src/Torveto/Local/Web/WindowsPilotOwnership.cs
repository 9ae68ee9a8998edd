/*
 * Gives pilot ownership to the first non-empty user who claims it, by writing that GUID as 32 hex
 * digits to pilot-owner.txt. Every later caller is checked against that file. CreateNew keeps a
 * racing claim from overwriting the first one; the loser's IOException is ignored once the file
 * exists, and its ownership is then read back from the file.
 */
using System.Security.Cryptography;

namespace Torveto.Local.Web;

internal sealed class WindowsPilotOwnership(string directory)
{
    private readonly string path = Path.Combine(directory, "pilot-owner.txt");
    private readonly object gate = new();

    public bool IsOwnerOrClaim(Guid user)
    {
        if (user == Guid.Empty) return false;
        lock (gate)
        {
            if (!File.Exists(path))
                try { using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None); using var writer = new StreamWriter(stream); writer.Write(user.ToString("N")); writer.Flush(); stream.Flush(true); }
                catch (IOException) when (File.Exists(path)) { }
            return IsOwner(user);
        }
    }

    internal bool IsOwner(Guid user)
    {
        var file = new FileInfo(path);
        // The file counts only when it is not a reparse point and is exactly 32 bytes long, as
        // written by IsOwnerOrClaim.
        return user != Guid.Empty && file.Exists && (file.Attributes & FileAttributes.ReparsePoint) == 0
            && file.Length == 32 && Guid.TryParseExact(File.ReadAllText(path), "N", out var owner) && owner == user;
    }
}
