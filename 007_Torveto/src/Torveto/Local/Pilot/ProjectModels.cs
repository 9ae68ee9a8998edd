/*
 * Sealed positional records hold document, passage and progress values; being records, they are
 * immutable after construction and compare by value, field by field.
 */
namespace Torveto.Local.Pilot;

internal sealed record ProjectDocument(
    string Id,
    string RelativePath,
    string Sha256,
    int LineCount);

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
