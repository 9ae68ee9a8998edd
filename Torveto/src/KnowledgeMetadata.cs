/// <summary>
/// Builds one metadata record per selected project file, keyed by file id, for knowledge
/// extraction. Collect walks the project files in their stored order and skips any file outside the
/// validated selection or, when preparedOnly is set, any file without a prepared document. For each
/// remaining file it derives a display file name and where the last-write time came from, either
/// the file itself or its archive parent.
/// </summary>
internal sealed record KnowledgeDocumentMetadata(
    string? DocumentId,
    string FileName,
    string RelativePath,
    string Extension,
    long? SizeBytes,
    DateTime? LastWriteUtc,
    string? LastWriteSource,
    string? LastWriteSourcePath,
    string? DocumentVersionSha256,
    string? OriginalSha256,
    ProjectFileStatus Status,
    string? SourceWarning,
    EssDocumentMetadata? Ess);

internal static class KnowledgeMetadata
{
    public static IReadOnlyDictionary<string, KnowledgeDocumentMetadata> Collect(
        TxtProject project,
        IReadOnlyList<SelectedDocument> selection,
        bool preparedOnly = false,
        bool failIfUnsupported = false)
    {
        // A null result keeps every file, as the check in the loop shows.
        var selected = DocumentFiltering.ValidateSelection(project, selection);
        var projectFilesById = project.Files.ToDictionary(file => file.Id, StringComparer.Ordinal);
        var preparedIds = preparedOnly
            ? project.Documents.Select(d => d.Id).ToHashSet(StringComparer.Ordinal)
            : null;
        var documents = new Dictionary<string, KnowledgeDocumentMetadata>(StringComparer.Ordinal);
        foreach (var file in project.Files)
        {
            if (selected is not null && !selected.Contains(file.Id))
                continue;
            if (preparedIds is not null && !preparedIds.Contains(file.Id))
                continue;
            // With failIfUnsupported, a selected file of an unsupported type stops the collection.
            if (failIfUnsupported && file.Status == ProjectFileStatus.NotSupported)
                throw new ArgumentException("Vybraný dokument má nepodporovaný formát.");
            // An archive entry takes its parent's path and a top-level file is its own source, but
            // a parent id missing from the project yields null.
            var parentRelativePath = file.ParentId is not null && projectFilesById.TryGetValue(file.ParentId, out var parent)
                ? parent.RelativePath
                : file.ParentId is null
                    ? file.RelativePath
                    : null;
            // The label is "file" for top-level files and "archive" for entries whose parent was
            // found; otherwise it is null, and the time and source path are then dropped below.
            var lastWriteSource = file.LastWriteUtc is null
                ? null
                : file.ParentId is null
                    ? "file"
                    : parentRelativePath is not null
                        ? "archive"
                        : null;
            var entryPath = file.ArchiveEntryPath ?? file.RelativePath;
            // Both slash kinds count, so "a/b\c.pdf" gives index 3 and "c.pdf"; with no separator
            // the index is -1 and the whole path is kept.
            var separatorIndex = Math.Max(entryPath.LastIndexOf('/'), entryPath.LastIndexOf('\\'));
            var entryFileName = entryPath[(separatorIndex + 1)..];
            documents.Add(file.Id, new KnowledgeDocumentMetadata(
                DocumentId: file.Id,
                FileName: entryFileName,
                RelativePath: file.RelativePath,
                Extension: file.Extension,
                SizeBytes: file.SizeBytes,
                LastWriteUtc: lastWriteSource is null ? null : file.LastWriteUtc,
                LastWriteSource: lastWriteSource,
                LastWriteSourcePath: lastWriteSource is null ? null : parentRelativePath,
                DocumentVersionSha256: file.Sha256,
                OriginalSha256: file.OriginalSha256,
                Status: file.Status,
                SourceWarning: file.Reason,
                Ess: project.Metadata.Documents.GetValueOrDefault(file.Id)));
        }
        return documents;
    }
}
