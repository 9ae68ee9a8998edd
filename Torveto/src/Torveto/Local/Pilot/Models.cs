/*
 * Immutable positional records carry the tool's knowledge data: documents with their passages,
 * per-project results, coverage counts and rebuild plans listing documents with status and reason.
 */
#pragma warning disable CA1819
namespace Torveto.Local.Pilot;

/// <summary>
/// TotalPassages is stored apart from Passages, so nothing here ties it to Passages.Count; the
/// three trailing fields default to null.
/// </summary>
internal sealed record KnowledgeDocument(
    string DocumentId,
    string RelativePath,
    string Sha256,
    string Model,
    int TotalPassages,
    IReadOnlyList<KnowledgePassage> Passages,
    string? SourceWarning = null,
    string? ProcessingMode = null,
    int? UnmappedFacts = null);

/// <summary>
/// DocumentMetadata stays null unless a caller supplies it.
/// </summary>
internal sealed record KnowledgeResult(
    string ProjectId,
    IReadOnlyList<KnowledgeDocument> Documents,
    IReadOnlyDictionary<string, KnowledgeDocumentMetadata>? DocumentMetadata = null);

internal sealed record KnowledgeCoverage(
    int ReadyDocuments,
    int CompletedDocuments,
    int PartialDocuments,
    int StaleDocuments,
    int MissingDocuments,
    int InvalidRecords);

internal sealed record KnowledgeRebuildItem(
    string DocumentId,
    string RelativePath,
    string Status,
    string Reason,
    bool HasLegacy);

/// <summary>
/// The counts are stored independently of the Documents list.
/// </summary>
internal sealed record KnowledgeRebuildPlan(
    string ProjectId,
    int RequestedDocuments,
    int EligibleDocuments,
    int ReadyDocuments,
    int CompletedDocuments,
    int SkippedDocuments,
    IReadOnlyList<KnowledgeRebuildItem> Documents);
#pragma warning restore CA1819
