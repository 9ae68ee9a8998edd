/*
 * Defines the private record types the research workflow passes between its steps. A snapshot
 * bundles the plan, its documents, per-document units, sections keyed by string and checkpoints
 * keyed by string. Sections, facts and review candidates carry their position as numeric offsets
 * or line ranges rather than copies of the text.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

internal static partial class ResearchWorkflow
{
    private sealed partial record LocalSectionCheckpoint;

    private sealed record LocalSynthesisFact(
        string Id,
        string Text,
        int FirstLine,
        int LastLine);

    private sealed record LocalResearchSection(
        string Id,
        int Offset,
        int Length,
        int FirstLine,
        int LastLine,
        int TextBytes);

    /// <summary>
    /// Section defaults to null, so a unit can be built from only a document and its plan entry.
    /// </summary>
    private sealed partial record LocalWholeUnit(
        WholeDocument Document,
        ResearchPlanUnit Plan,
        LocalResearchSection? Section = null);

    private sealed record LocalReviewCandidate(
        string Statement,
        int QuoteStart,
        int QuoteEnd,
        int WindowStart,
        int WindowEnd);

    /// <summary>
    /// Units is a mutable List, while sections and checkpoints are exposed only through read-only
    /// dictionary views.
    /// </summary>
    private sealed record LocalWholeSnapshot(
        ResearchPlan Plan,
        WholeDocument[] Documents,
        List<LocalWholeUnit> Units,
        IReadOnlyDictionary<string, LocalResearchSection[]> SectionsByDocument,
        IReadOnlyDictionary<string, LocalSectionCheckpoint> Checkpoints);
}
