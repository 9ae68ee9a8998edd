/*
 * Sealed positional records hold document, passage and progress values; being records, they are
 * immutable after construction and compare by value, field by field.
 */
namespace Torveto.Local.Pilot;

internal sealed record ProjectDocument(
    string Id,
    string RelativePath,
    string Sha256,
    int LineCount)
{
    /// <summary>Every listed document has prepared text; the open leaves the others as files only.</summary>
    public DocumentLifecycle Lifecycle { get; init; } = DocumentLifecycle.Prepared;
}

internal enum DocumentLifecycle { Prepared }

internal sealed record SourcePassage(
    string Id,
    string DocumentId,
    string RelativePath,
    int StartLine,
    int EndLine,
    string Text);

internal sealed record DocumentPreparationProgress(
    string RelativePath,
    int ProcessedDocuments,
    int TotalDocuments);
