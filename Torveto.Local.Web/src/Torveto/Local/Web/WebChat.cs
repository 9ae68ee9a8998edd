/*
 * The chat records ChatStore keeps as JSON (a chat, its turns and its list summary) and the named
 * project modes that the stores compare against WebProject.Mode (1 search, 2 local model, 3 cloud).
 */
namespace Torveto.Local.Web;

/// <summary>One chat of a project; Documents null means the whole project.</summary>
internal sealed record WebChat(
    string Id,
    string ProjectId,
    string Title,
    DateTime CreatedUtc,
    DateTime UpdatedUtc,
    SelectedDocument[]? Documents,
    ChatTurn[] Turns,
    int OriginMode,
    bool Archived);

/// <summary>
/// One question and its answer; Status is queued, completed, failed or cancelled. ScopeKey and
/// ScopeDocuments record the documents the answer was grounded on.
/// </summary>
internal sealed record ChatTurn(
    string Id,
    DateTime CreatedUtc,
    string Question,
    AskResult? Answer,
    string Status,
    string? ScopeKey,
    ProjectDocument[]? ScopeDocuments,
    bool? AllDocuments = null);

/// <summary>A chat in the project's chat list; MessageCount counts questions and answers.</summary>
internal sealed record ChatSummary(
    string Id,
    string ProjectId,
    string Title,
    DateTime CreatedUtc,
    DateTime UpdatedUtc,
    int MessageCount,
    int OriginMode,
    bool Archived);

/// <summary>Project modes as the chat store names them.</summary>
internal static class AppMode
{
    /// <summary>Mode 1: search and reading without a model.</summary>
    public const int OnlineReader = 1;
    /// <summary>Mode 2: the local Ollama model.</summary>
    public const int LocalModel = 2;
}

/// <summary>Project modes as the research routes name them.</summary>
internal static class ProjectMode
{
    /// <summary>Mode 3: cloud AI reading whole files.</summary>
    public const int OnlineWholeFiles = 3;
}

/// <summary>Project modes as the knowledge routes name them.</summary>
internal static class AiKnowledgeMode
{
    /// <summary>Mode 3: knowledge sent to the cloud only in sanitized form.</summary>
    public const int SanitizedCloud = 3;
}

/// <summary>A preparation stage (archives, documents, verifying) and its counts.</summary>
internal sealed record PreparationProgress(
    string Phase,
    string? RelativePath,
    int Processed,
    int Total);

/// <summary>A local research plan or start request.</summary>
internal sealed record ResearchRequest(
    string Model,
    SelectedDocument[]? Documents = null,
    bool PassagesOnly = false,
    bool RetryNeedsReview = false,
    string? ExpectedPlanFingerprint = null);

/// <summary>Research coverage of one document, keyed by its id in ResearchCoverage.</summary>
internal sealed record ResearchDocumentCoverage(
    string SourceSha256,
    string Status,
    int TotalPassages,
    int ProcessedPassages,
    long TextBytes,
    long ProcessedTextBytes,
    bool HasFindings);
