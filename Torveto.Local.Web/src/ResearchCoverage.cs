/*
 * Builds a progress snapshot from a ResearchResult in one pass over its documents, counting them
 * by exact status string, summing passage and byte totals, and keying per-document coverage by
 * document id. Status values other than the five matched strings add to no status count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed record ResearchCoverage(
    int ReadyDocuments,
    int CurrentDocuments,
    int PartialDocuments,
    int NeedsReviewDocuments,
    int MissingDocuments,
    int StaleDocuments,
    int TotalPassages = 0,
    int ProcessedPassages = 0,
    long TextBytes = 0,
    long ProcessedTextBytes = 0,
    long ReviewedTextBytes = 0,
    IReadOnlyDictionary<string, ResearchDocumentCoverage> Documents = null)
{
    /// <summary>
    /// From fills CurrentDocuments with the "ready" count, so three documents "ready", "ready",
    /// "needs_review" give 2 + 1 = 3.
    /// </summary>
    public int CompletedDocuments => CurrentDocuments + NeedsReviewDocuments;

    /// <summary>
    /// Arguments are positional, so their order must match the record's parameters. The first
    /// argument is the total document count.
    /// </summary>
    internal static ResearchCoverage From(ResearchResult result)
        => new(
            result.Documents.Count,
            result.Documents.Count(d => d.Status == "ready"),
            result.Documents.Count(d => d.Status == "partial"),
            result.Documents.Count(d => d.Status == "needs_review"),
            result.Documents.Count(d => d.Status == "missing"),
            result.Documents.Count(d => d.Status == "stale"),
            result.Documents.Sum(d => d.TotalPassages),
            result.Documents.Sum(d => d.ProcessedPassages),
            result.Documents.Sum(d => d.TextBytes),
            result.Documents.Sum(d => d.ProcessedTextBytes),
            result.Documents.Sum(d => d.ReviewedTextBytes),
            result.Documents.ToDictionary(
                d => d.DocumentId,
                d => new ResearchDocumentCoverage(
                    d.SourceSha256,
                    d.Status,
                    d.TotalPassages,
                    d.ProcessedPassages,
                    d.TextBytes,
                    d.ProcessedTextBytes,
                    d.Summary is not null || d.Parts.Any(part => part.Points.Count > 0)),
                StringComparer.Ordinal));
}
