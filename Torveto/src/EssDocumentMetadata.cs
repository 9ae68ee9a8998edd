/// <summary>
/// Records for an import: each case folder's workbook, and each document's fields with raw and
/// parsed dates side by side. They also carry the workbook hash, sheet and row each document came
/// from, and counted problems per workbook, gathered into a result keyed by string.
/// </summary>
internal sealed record EssMetadataWorkbook(
    string CaseFolderRelativePath,
    string WorkbookRelativePath);

internal sealed record EssMetadataProvenance(
    string WorkbookRelativePath,
    string WorkbookSha256,
    string Sheet,
    int Row);

internal sealed record EssDocumentMetadata(
    string DocumentId,
    string? Name,
    string? Author,
    string? RegisteredRaw,
    DateOnly? RegisteredDate,
    string? CreatedRaw,
    DateOnly? CreatedDate,
    string? Format,
    string? DocumentType,
    string? DocumentKind,
    EssMetadataProvenance Source);

internal sealed record EssMetadataIssue(
    string WorkbookRelativePath,
    string Code,
    int Count);

internal sealed record EssMetadataResult(
    IReadOnlyDictionary<string, EssDocumentMetadata> Documents,
    IReadOnlyList<EssMetadataIssue> Issues);
