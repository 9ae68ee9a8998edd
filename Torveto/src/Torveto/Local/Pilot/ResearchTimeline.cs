/*
 * The records a research timeline is shown with: one dated event quoted from a document, a court
 * filing or the user, and the whole timeline view with its hidden events, term groups and group
 * history. A selected document names a prepared document by id and file hash.
 */
using System.Text.Json.Serialization;

namespace Torveto.Local.Pilot;

/// <summary>A document chosen by the user, pinned to the file version it was chosen in.</summary>
internal sealed record SelectedDocument(string Id, string Sha256);

/// <summary>
/// A dated event with the verbatim quote it rests on. Origin is "research" for a finding, "ess" for
/// a court-portal filing date and "manual" for an event the user added; Original holds the value
/// shown before a user correction.
/// </summary>
internal sealed record ResearchTimelineEvent(
    DateOnly Date,
    IReadOnlyList<string> Kinds,
    string Finding,
    string DocumentId,
    string RelativePath,
    string SourceSha256,
    string PreparedTextSha256,
    int FirstLine,
    int StartOffset,
    string Quote)
{
    public string Origin { get; init; } = "research";
    public string? Key { get; init; }
    /// <summary>False when the source document changed or is gone, so the quote is a stored one.</summary>
    public bool SourceCurrent { get; init; } = true;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? EssSource { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public TimelineValue? Original { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public TimelineTermGroup? TermGroup { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public TimelineTermGroup? AutomaticTermGroup { get; init; }
    /// <summary>Null for the automatic group, "manual" or "excluded" after a user assignment.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? TermGroupMode { get; init; }
    /// <summary>True when the user corrected the date or the finding.</summary>
    public bool Edited => Original is not null;
}

internal sealed record ResearchTimelineResult(
    int Documents,
    int WithFindings,
    int WithErrors,
    IReadOnlyList<ResearchTimelineEvent> Events,
    IReadOnlyList<ResearchTimelineEvent> HiddenEvents,
    string Revision,
    int PendingPreparation,
    IReadOnlyList<TimelineTermGroup> TermGroups,
    IReadOnlyList<TimelineGroupHistoryItem> GroupHistory);
