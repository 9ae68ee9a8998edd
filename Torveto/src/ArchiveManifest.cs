/// <summary>
/// Manifest records nest: the manifest holds snapshots, and each snapshot holds a hash, an outcome,
/// an optional error and stored entries.
/// </summary>
internal sealed record ArchiveStoredEntry(string Name, string Blob, string Sha256, long Size);

internal sealed record ArchiveSnapshot(string RelativePath, string Sha256, bool Success, string? Error, ArchiveStoredEntry[] Entries);

internal sealed record ArchiveManifest(int Version, ArchiveSnapshot[] Archives);
