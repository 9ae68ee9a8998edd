/*
 * The confirmed scope of a research run: a fingerprint over everything that shapes it, document and
 * call counts, token and byte estimates, the per-document plan and its work units. A whole-document
 * summary holds the facts a model found in one document with their verbatim quotes.
 */
using System.Text.Json.Serialization;

/// <summary>
/// Estimates are orientation values, never a price. Cloud and EstimateNote may be replaced on a
/// copy (<c>plan with {}</c>) when a cloud quote is attached.
/// </summary>
internal sealed record ResearchPlan(
    string Fingerprint,
    string ProjectId,
    string Model,
    int EligibleDocuments,
    int ReadyDocuments,
    int IncludedDocuments,
    int AttentionDocuments,
    int GroupedCalls,
    int LocalWholeCalls,
    int SectionCalls,
    int GenerationCalls,
    int RetryCalls,
    int ReviewCalls,
    int EstimatedInputTokens,
    long CachedInputTokens,
    long ReviewInputTokens,
    long OutputTokenBudget,
    string EstimateNote,
    IReadOnlyList<ResearchPlanDocument> Documents,
    IReadOnlyList<ResearchPlanUnit> Units,
    int ModelRequests,
    long SourceBytes,
    long PreparedTextBytes,
    long ReviewedTextBytes,
    ResearchCloudEstimate? Cloud = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ResearchLocalContext? LocalContext = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? SectionDocuments = null)
{
    public string EstimateNote { get; set; } = EstimateNote;
    public ResearchCloudEstimate? Cloud { get; set; } = Cloud;
    /// <summary>The plan's fingerprint under the name the passage build compares.</summary>
    [JsonIgnore] public string PlanFingerprint => Fingerprint;
    /// <summary>Model calls still to run; with none, a stale fingerprint is not refused.</summary>
    [JsonIgnore] public int ReadyComputeTasks => GenerationCalls;
    /// <summary>The most generation calls the plan may make: first calls plus retries.</summary>
    [JsonIgnore] public int GenerationCallsMax => GenerationCalls + RetryCalls;
}

/// <summary>The summary a local model wrote for one whole document, with only the facts whose quotes were found.</summary>
internal sealed record WholeResearchSummary(
    string Subject,
    string Summary,
    IReadOnlyList<WholeResearchFact> Facts,
    string Model,
    DateTime CreatedUtc,
    int PromptVersion,
    int RejectedFacts,
    string? SourceWarning,
    string? ModelDigest,
    string? ErrorMessage,
    IReadOnlyList<WholeResearchFact>? KeyFacts,
    int? EvidenceReviewVersion,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? SectionCount = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? ReviewedSectionTextBytes = null);

/// <summary>Limits and comparisons every research step shares.</summary>
internal static class ResearchIntegrity
{
    /// <summary>Longest quote a synthesized fact may keep, the same bound the review applies.</summary>
    internal const int MaximumQuoteCharacters = 1200;
    /// <summary>Longest summary kept when no fact survived; a longer one is replaced by a notice.</summary>
    internal const int MaximumSummaryCharacters = 4000;
    /// <summary>UTF-8 bytes of fact text shown in a group-reduction prompt.</summary>
    internal const int SynthesisPreviewBytes = 480;

    /// <summary>Two facts cite the same place when quote, offset and lines are equal.</summary>
    internal static bool SameCitation(WholeResearchFact first, WholeResearchFact second) =>
        first.Quote == second.Quote && first.StartOffset == second.StartOffset &&
        first.FirstLine == second.FirstLine && first.LastLine == second.LastLine;
}
internal sealed record ResearchLocalContext(int ContextTokens, int OutputTokens);
