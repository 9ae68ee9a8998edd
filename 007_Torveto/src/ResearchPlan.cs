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
    int EvidenceReviewVersion,
    int SectionCount = 0,
    long ReviewedSectionTextBytes = 0);

/// <summary>Limits and comparisons every research step shares.</summary>
internal static class ResearchIntegrity
{
}
internal sealed record ResearchLocalContext(int ContextTokens, int OutputTokens);
