/*
 * Immutable records with value equality and no behavior; each pairs a source and line range with
 * optional identifiers and hashes that default to null when omitted.
 */
using Torveto.Local.Licensing;

namespace Torveto.Local.Online;

public sealed record LocalCloudProjectJob(Guid ChatId, LocalCloudJobStatus Job);

/// <summary>
/// Records built without the trailing arguments get "local" for both origin fields, no evidence
/// capture time, and HasEvidenceSnapshot false.
/// </summary>
public sealed record LocalCloudHistoryMessage(
    string DateTime,
    string ResponseId,
    string Title,
    string Input,
    string Output,
    string Model,
    LocalCloudHistoryCitation[] Citations,
    string CreatedVia = "local",
    string SubmittedVia = "local",
    string? ContextScope = null,
    DateTimeOffset? EvidenceCapturedAtUtc = null,
    bool HasEvidenceSnapshot = false);

public sealed record LocalCloudHistoryCitation(
    string Source,
    int FirstLine,
    int LastLine,
    string? DocumentId = null,
    string? SourceSha256 = null,
    string? PreparedTextSha256 = null);

public sealed record LocalCloudProjectPassage(
    string Source,
    int FirstLine,
    int LastLine,
    string Text,
    string? DocumentId = null,
    string? DocumentSha256 = null,
    string? PassageId = null);
