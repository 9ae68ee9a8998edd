/*
 * Immutable records that carry findings quoted in chat answers, each tied to a document and its
 * citations, and the per-document results of reviewing those quotes.
 */
using System.Text.Json.Serialization;

namespace Torveto.Local.Pilot;

internal sealed record ResearchChatCitation(string Quote, int StartOffset);

/// <summary>
/// SectionId, FirstLine and LastLine default to null, so a finding can be built without a location
/// in the document.
/// </summary>
internal sealed record ResearchChatFinding(
    string DocumentId,
    string Text,
    IReadOnlyList<ResearchChatCitation> Citations,
    string Kind,
    string? SectionId = null,
    int? FirstLine = null,
    int? LastLine = null);

/// <summary>
/// Quotes here are bare strings without offsets; FactId and Revision stay null unless a caller
/// supplies them.
/// </summary>
internal sealed record ResearchCitationReviewFinding(
    string Text,
    IReadOnlyList<string> Quotes,
    string Kind,
    string? FactId = null,
    int? Revision = null);

internal sealed record ResearchCitationReviewItem(
    string DocumentId,
    string RelativePath,
    string Status,
    IReadOnlyList<ResearchCitationReviewFinding> Findings);

internal sealed record ResearchCitationReviewResult(
    IReadOnlyList<ResearchCitationReviewItem> Items,
    bool Truncated,
    int ReviewCount,
    int PendingCount);
