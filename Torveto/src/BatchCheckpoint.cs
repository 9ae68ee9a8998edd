/*
 * Immutable records with no behavior of their own; a BatchPart and its BatchPartResult share
 * DocumentId and Number, and BatchReport gathers per-document coverage alongside every part
 * result.
 */
using System.Text.Json;

internal sealed record BatchPart(string DocumentId, int Number, IReadOnlyList<SourcePassage> Passages)
{
}

internal sealed record BatchPlan(int Documents, int Passages, int Batches)
{
}

internal sealed record BatchPartResult(
    string DocumentId,
    int Number,
    IReadOnlyList<string> PassageIds,
    string Status,
    int StatementCount)
{
}

internal sealed record BatchDocumentCoverage(
    string DocumentId,
    string RelativePath,
    int TotalPassages,
    int ProcessedPassages,
    int FailedPassages,
    int Statements,
    string Status)
{
}

/// <summary>
/// Complete is stored as given rather than derived from the batch counts, so callers must keep it
/// consistent with them.
/// </summary>
internal sealed record BatchReport(
    int TotalBatches,
    int CompletedBatches,
    int FailedBatches,
    bool Complete,
    IReadOnlyList<BatchDocumentCoverage> Documents,
    IReadOnlyList<BatchPartResult> Parts)
{
}
