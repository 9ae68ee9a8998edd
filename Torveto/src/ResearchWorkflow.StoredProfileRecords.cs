/*
 * Declares the records the research workflow uses for a stored per-document profile, a saved
 * whole-document summary, a document prepared for summarizing, a unit grouping documents into one
 * input, and a snapshot linking them to a plan.
 */
using System.Security.Cryptography;
using System.Text.Json;

static partial class ResearchWorkflow
{
    /// <summary>
    /// Records both the source file's SHA-256 and the prepared text's SHA-256, together with a
    /// version number and the profile's parts.
    /// </summary>
    private sealed record StoredProfile(
        int Version,
        string ProjectId,
        string DocumentId,
        string RelativePath,
        string SourceSha256,
        string PreparedTextSha256,
        int TotalUnits,
        int TotalPassages,
        IReadOnlyList<ResearchPart> Parts);

    private sealed record WholeStoredSummary(
        string ProjectId,
        string DocumentId,
        string RelativePath,
        string SourceSha256,
        string PreparedHash,
        long TextBytes,
        int Passages,
        WholeResearchSummary Summary);

    /// <summary>
    /// Pairs the prepared text and its hash with the stored summary record, kept in Saved.
    /// </summary>
    private sealed partial record WholeDocument(
        ProjectDocument Document,
        string Text,
        string PreparedHash,
        int TextBytes,
        int Passages,
        string SourceWarning,
        WholeStoredSummary Saved);

    /// <summary>
    /// Holds several documents combined into one Input string, along with its byte size and
    /// estimated token count.
    /// </summary>
    private sealed partial record WholeUnit(
        string Id,
        WholeDocument[] Documents,
        string Input,
        int InputBytes,
        int EstimatedInputTokens);

    private sealed partial record WholeSnapshot(
        string ProjectId,
        WholeDocument[] Documents,
        WholeUnit[] Units,
        ResearchPlan Plan);
}
