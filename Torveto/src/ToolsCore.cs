/*
 * Declares shared status enums for document extraction, response point selection, project files
 * and a folder kind. Also declares contracts for scoping a research unit and for a local model
 * that returns typed output.
 */
using System.Text.Json.Serialization;

internal enum DocumentExtractionStatus { Success, Partial, Empty, Failed, Unsupported }
internal enum ResponsePointOutcome { NoCandidates, PromptLimit, NoExcerpts, ModelReview, InvalidResponse, InvalidSelection, Accepted }
/// <summary>
/// Stores this status as its member name in JSON rather than as a number.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ProjectFileStatus>))]
internal enum ProjectFileStatus { Ready, PendingExtraction, EmptyText, InvalidText, Unreadable, SkippedLink, NotSupported, Failed, Oversized, Excluded, Ocr, Transcribing,
    Text = Ready, Indexed = Ready, Supported = Ready, RecognizedDocument = Ready, UnchangedDocument = Ready, Pending = PendingExtraction, Scan = PendingExtraction, Queued = PendingExtraction }
internal enum EssFolderKind { None, Ambiguous, Confirmed }
internal interface IResearchUnitScope { void SetResearchUnit(string scope); }

internal interface ILocalModel
{
    string ModelName { get; }
    Task<T> GenerateAsync<T>(string system, string input, string schema, CancellationToken cancellationToken);
}
