/*
 * Immutable positional records carry review data: proposals with actions, flagged history entries,
 * a view holding both lists, and passage-targeted lookup hints.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

internal sealed record ReviewProposal(
    string ProposalId,
    string DocumentId,
    string PassageId,
    string Kind,
    int Index,
    int Revision,
    string Status,
    string CurrentText,
    IReadOnlyList<ReviewAction> Actions);
/// <summary>
/// The two flags are set independently; nothing here ties one to the other.
/// </summary>
internal sealed record ReviewHistoryItem(
    ReviewRecord Record,
    bool SourceCurrent,
    bool InCurrentView);
internal sealed record ReviewView(
    IReadOnlyList<ReviewProposal> Proposals,
    IReadOnlyList<ReviewHistoryItem> History);
internal sealed record KnowledgeRetrievalHint(
    string DocumentId,
    string PassageId,
    string Text,
    bool UserPriority);
