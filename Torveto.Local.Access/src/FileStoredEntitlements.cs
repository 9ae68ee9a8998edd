/*
 * Reads and writes one signed entitlement envelope per user as a JSON file named by the user's ID
 * in a fixed directory. Read returns the raw bytes, or null when the ID is empty or the file or
 * directory is missing; a bad size or a redirected path throws instead. Save checks that the
 * envelope parses before writing it to a temporary file and moving it into place. Both paths first
 * walk the directory and all its ancestors and refuse any reparse point.
 */
using System.IO;
using System.Text.Json;
using Torveto.Local.Licensing;

namespace Torveto.Local.Access;

public sealed class FileStoredEntitlements : IStoredEntitlements
{
    /// <summary>
    /// Empty envelopes and envelopes larger than this are refused on read, so a stray file cannot
    /// force a large allocation.
    /// </summary>
    private const int MaximumEnvelopeBytes = 16 * 1024;
    private readonly string root;

    public FileStoredEntitlements(string directory)
    {
        root = Path.GetFullPath(directory);
    }

    public byte[]? Read(Guid userId)
    {
        if (userId == Guid.Empty)
        {
            return null;
        }
        try
        {
            ValidateRoot();
            // The N format gives 32 hex digits without hyphens, so the file name cannot contain
            // path separators.
            var path = Path.Combine(root, $"{userId:N}.json");
            RejectReparseIfPresent(path);
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length <= 0 || stream.Length > MaximumEnvelopeBytes)
            {
                throw new InvalidDataException("Stored entitlement has invalid size.");
            }
            var buffer = new byte[checked((int)stream.Length)];
            stream.ReadExactly(buffer);
            return buffer;
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
    }

    public void Save(Guid userId, SignedEntitlement envelope)
    {
        if (userId == Guid.Empty)
        {
            throw new ArgumentException("A user ID is required.", nameof(userId));
        }
        ArgumentNullException.ThrowIfNull(envelope);
        // Serializes with web defaults and parses the bytes back with the verifier, so any file
        // written here already has a shape the verifier accepts.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        if (!EntitlementVerifier.TryParseEnvelope(bytes, out _))
        {
            throw new InvalidDataException("Invalid entitlement envelope.");
        }
        ValidateRoot();
        var path = Path.Combine(root, $"{userId:N}.json");
        RejectReparseIfPresent(path);
        // The leading dot and the random suffix keep the temporary file apart from every envelope
        // name, and CreateNew fails rather than reuse an existing file.
        var temporary = Path.Combine(root, $".{userId:N}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                // Flush(true) pushes the bytes to disk before the move, so the envelope path only
                // ever receives a complete write.
                stream.Flush(true);
            }
            // Checked again just before the move, because the target can change while the
            // temporary file is being written.
            RejectReparseIfPresent(path);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // The temporary file is still present here only when writing or moving failed.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    private void ValidateRoot()
    {
        for (var directory = new DirectoryInfo(root); directory is not null; directory = directory.Parent)
        {
            RejectReparseIfPresent(directory.FullName);
        }
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException("Entitlement directory is unavailable.");
        }
    }

    private static void RejectReparseIfPresent(string path)
    {
        try
        {
            if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            {
                throw new IOException("Stored entitlement must not use a redirected path.");
            }
        }
        catch (FileNotFoundException)
        {
        }
        catch (DirectoryNotFoundException)
        {
            // A missing private parent is handled by the file operation.
        }
    }
}
