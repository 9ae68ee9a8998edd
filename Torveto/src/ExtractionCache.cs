/*
 * Looks up a cached text-extraction result for a document's bytes, keyed by the content hash, the
 * lowercased extension and the extractor version for that extension. The file name is derived from
 * those three values. The file holds an envelope of a base64 payload plus its SHA-256 digest. The
 * payload must hash to that digest and repeat the same three values before it is used. Any
 * missing, oversized, linked, corrupt or mismatched file is reported as a miss rather than an
 * error. A hit carries no pages.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal static class ExtractionCache
{
    /// <summary>
    /// 32 &lt;&lt; 20 is 33,554,432 bytes. Larger cache files are rejected by length before any
    /// byte is read.
    /// </summary>
    private const int MaxCacheBytes = 32 << 20;

    internal static bool TryRead(
        ProjectPaths paths,
        byte[] bytes,
        string extension,
        out DocumentExtractionResult? result,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        result = null;
        var sourceHash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        // Lowercasing makes ".HTML" and ".html" share one key, and it must match the stored
        // Extension exactly.
        extension = extension.ToLowerInvariant();
        var version = DocumentExtractor.VersionFor(extension);
        try
        {
            var file = FileFor(paths, sourceHash, extension, version);
            // A reparse point standing in for the cache file is not followed; it counts as a miss.
            if (!File.Exists(file)
                || File.GetAttributes(file).HasFlag(FileAttributes.ReparsePoint)
                || new FileInfo(file).Length > MaxCacheBytes)
            {
                return false;
            }

            var envelope = JsonSerializer.Deserialize<Envelope>(File.ReadAllBytes(file));
            if (envelope?.Payload is null || envelope.Digest is null)
            {
                return false;
            }

            var payload = Convert.FromBase64String(envelope.Payload);
            // A payload whose bytes no longer hash to the stored digest is rejected before it is
            // deserialized.
            if (Convert.ToHexStringLower(SHA256.HashData(payload)) != envelope.Digest)
            {
                return false;
            }

            var value = JsonSerializer.Deserialize<Payload>(payload);
            // Fields are compared with the request, so a readable file must still describe this
            // exact source, extension and version. Enum.IsDefined rejects numeric status values
            // that are outside the enum.
            if (value?.Text is null
                || value.Warnings is null
                || value.SourceHash != sourceHash
                || value.Extension != extension
                || value.ExtractorVersion != version
                || !Enum.IsDefined(value.Status)
                || value.Warnings.Any(w => w is null))
            {
                return false;
            }

            cancellationToken.ThrowIfCancellationRequested();
            result = new DocumentExtractionResult(
                value.Text,
                Array.Empty<ExtractedPage>(),
                value.Status,
                value.Warnings,
                true);
            return true;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException
            or JsonException or FormatException or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// Stores a cacheable result under the same key TryRead looks up, through a temporary file
    /// moved into place. A write that fails leaves no entry; the next preparation extracts again.
    /// </summary>
    internal static void Write(ProjectPaths paths, byte[] bytes, string extension, DocumentExtractionResult result)
    {
        if (!result.Cacheable) return;
        var sourceHash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        extension = extension.ToLowerInvariant();
        var version = DocumentExtractor.VersionFor(extension);
        try
        {
            var file = FileFor(paths, sourceHash, extension, version);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var payload = JsonSerializer.SerializeToUtf8Bytes(new Payload(sourceHash, extension, version, result.Text, result.Status, [.. result.Warnings]));
            var envelope = JsonSerializer.SerializeToUtf8Bytes(new Envelope(Convert.ToBase64String(payload), Convert.ToHexStringLower(SHA256.HashData(payload))));
            if (envelope.Length > MaxCacheBytes) return;
            var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporary, envelope);
            File.Move(temporary, file, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The key is the lowercase hex SHA-256 of "1:{version}:{extension}:{sourceHash}". The name is
    /// therefore 64 hex characters plus ".json", and it changes when any part changes.
    /// </summary>
    private static string FileFor(
        ProjectPaths paths,
        string sourceHash,
        string extension,
        string version)
    {
        var directory = Path.Combine(paths.StateDirectory, "extraction-cache");
        if (Directory.Exists(directory)
            && File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint))
        {
            throw new IOException("Vyrovnávacia pamäť extrakcie obsahuje presmerovanie.");
        }

        var key = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"1:{version}:{extension}:{sourceHash}")));
        return Path.Combine(directory, key + ".json");
    }

    private sealed record Payload(
        string SourceHash,
        string Extension,
        string ExtractorVersion,
        string Text,
        DocumentExtractionStatus Status,
        string[] Warnings);
    private sealed record Envelope(string Payload, string Digest);
}
