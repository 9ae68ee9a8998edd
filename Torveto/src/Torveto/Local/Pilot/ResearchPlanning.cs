/*
 * Positional records carry research state: a ResearchResult groups per-document ResearchProfile
 * entries, each holding its parts, while the planning records describe documents and the work
 * units that are serialized to JSON.
 */
#pragma warning disable CA1062

using System.Text.Json.Serialization;

namespace Torveto.Local.Pilot;

/// <summary>
/// Omitted trailing arguments default to no warning, zero byte totals and no summary; record
/// equality compares Parts by list reference, not by contents.
/// </summary>
internal sealed record ResearchProfile(
    string DocumentId,
    string RelativePath,
    string SourceSha256,
    string PreparedTextSha256,
    string Status,
    string ProcessingMode,
    int TotalUnits,
    int CompletedUnits,
    int TotalPassages,
    int ProcessedPassages,
    IReadOnlyList<ResearchPart> Parts,
    string? SourceWarning = null,
    long TextBytes = 0,
    long ProcessedTextBytes = 0,
    long ReviewedTextBytes = 0,
    WholeResearchSummary? Summary = null);

internal sealed record ResearchResult(string ProjectId, IReadOnlyList<ResearchProfile> Documents);

internal sealed record ResearchPlanDocument(
    string DocumentId,
    string RelativePath,
    string Status,
    string ProcessingMode,
    int TotalUnits,
    int CompletedUnits,
    string? Reason = null)
{
    /// <summary>
    /// A batched whole-document entry: a ready saved summary, a complete one that needs review, or
    /// none yet; one pass per document.
    /// </summary>
    internal ResearchPlanDocument(string documentId, string relativePath, bool ready, bool complete,
        long textBytes)
        : this(documentId, relativePath, ready ? "ready" : complete ? "needs_review" : "missing",
            "whole_document", 1, complete ? 1 : 0)
    {
        TextBytes = textBytes;
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public long TextBytes { get; init; }
}

/// <summary>
/// FirstLine and LastLine are left out of JSON only when null, so a value of 0 is still written.
/// </summary>
internal sealed record ResearchPlanUnit(
    string Id,
    string Mode,
    IReadOnlyList<string> DocumentIds,
    int InputBytes,
    int EstimatedInputTokens,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? FirstLine = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? LastLine = null)
{
    /// <summary>A batched whole-document unit: one document alone, several grouped.</summary>
    internal ResearchPlanUnit(string id, IReadOnlyList<string> documentIds, int estimatedInputTokens,
        int reservedOutputTokens)
        : this(id, documentIds.Count == 1 ? "whole_document" : "grouped", documentIds, 0,
            estimatedInputTokens)
    {
        EstimatedOutputTokens = reservedOutputTokens;
    }

    /// <summary>The unit's mode under the name the local plan counts by.</summary>
    [JsonIgnore] public string Kind => Mode;
    /// <summary>Output tokens reserved for the unit's answer.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int EstimatedOutputTokens { get; init; }
}
