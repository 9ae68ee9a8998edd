/*
 * Keeps the latest trusted time of a successful licence check in one file of the state directory,
 * protected with the Windows data protection API for the current account and bound to the
 * installation, so a copied or edited file does not read back. The time only moves forward: an
 * earlier time is ignored. Writes go through a temporary file and a move, and redirected paths
 * are refused. Where the OS has no such protection, Read and Advance throw
 * PlatformNotSupportedException, which the licence check treats as no access.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Torveto.Local.Access;

public sealed class ProtectedClockCheckpointStore
{
    private const string FileName = "clock-checkpoint.bin";
    /// <summary>A protected 8-byte time is a few hundred bytes; anything larger is not ours.</summary>
    private const int MaximumFileBytes = 4096;
    private readonly string directory;
    private readonly string path;
    private readonly byte[] entropy;
    private readonly object gate = new();

    public ProtectedClockCheckpointStore(string directory, string installation)
    {
        if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("Chýba adresár kontrolného času.", nameof(directory));
        if (string.IsNullOrEmpty(installation)) throw new ArgumentException("Chýba inštalácia.", nameof(installation));
        this.directory = Path.GetFullPath(directory);
        path = Path.Combine(this.directory, FileName);
        entropy = Encoding.UTF8.GetBytes("TorvetoLocal.ClockCheckpoint\n" + installation);
    }

    /// <summary>The stored time, or null when none was stored yet.</summary>
    public DateTimeOffset? Read()
    {
        RequireProtection();
        lock (gate)
            return ReadLocked();
    }

    /// <summary>Stores time when it is later than the stored one; an earlier time changes nothing.</summary>
    public void Advance(DateTimeOffset time)
    {
        RequireProtection();
        lock (gate)
        {
            if (ReadLocked() is { } current && time <= current) return;
            var plain = new byte[8];
            BinaryPrimitives.WriteInt64LittleEndian(plain, time.UtcTicks);
            var bytes = ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);
            var temporary = Path.Combine(directory, $".{FileName}.{Guid.NewGuid():N}.tmp");
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(bytes);
                    stream.Flush(true);
                }
                RejectRedirected();
                File.Move(temporary, path, overwrite: true);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }

    private DateTimeOffset? ReadLocked()
    {
        RejectRedirected();
        if (!File.Exists(path)) return null;
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length is 0 or > MaximumFileBytes) throw new InvalidDataException("Kontrolný čas je poškodený.");
        var plain = ProtectedData.Unprotect(bytes, entropy, DataProtectionScope.CurrentUser);
        if (plain.Length != 8) throw new InvalidDataException("Kontrolný čas je poškodený.");
        var ticks = BinaryPrimitives.ReadInt64LittleEndian(plain);
        if (ticks < DateTimeOffset.MinValue.UtcTicks || ticks > DateTimeOffset.MaxValue.UtcTicks) throw new InvalidDataException("Kontrolný čas je poškodený.");
        return new DateTimeOffset(ticks, TimeSpan.Zero);
    }

    /// <summary>The directory, each of its parents and the file itself must not be reparse points.</summary>
    private void RejectRedirected()
    {
        if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("Adresár kontrolného času chýba.");
        for (string? current = path; current is not null; current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Kontrolný čas nesmie byť na presmerovanej ceste.");
        }
    }

    private static void RequireProtection()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Ochrana kontrolného času je dostupná len vo Windows.");
    }
}
