/*
 * Private records for a research workflow: a versioned timeline file, passage-based part
 * definitions, per-document state, and work units that pair documents with parts, gathered into
 * one project snapshot.
 */

internal static partial class ResearchWorkflow
{
    /// <summary>
    /// Groups and GroupHistory default to null, so a timeline file can be built with entries only.
    /// </summary>
    private sealed record TimelineFile(
        int Version,
        string ProjectId,
        string Revision,
        IReadOnlyList<TimelineEntry> Entries,
        IReadOnlyList<TimelineTermGroup>? Groups = null,
        IReadOnlyList<TimelineGroupEdit>? GroupHistory = null);

    private sealed record PartDefinition(string Id, IReadOnlyList<SourcePassage> Passages);

    private sealed record DocumentState(
        ProjectDocument Document,
        string PreparedHash,
        IReadOnlyList<PartDefinition> Definitions,
        IReadOnlyList<ResearchPart> Saved,
        bool Historical,
        bool Small);

    /// <summary>
    /// Each item carries its own document state, so one unit's items may come from different
    /// documents.
    /// </summary>
    private sealed record WorkItem(DocumentState Document, PartDefinition Definition);

    private sealed record WorkUnit(string Id, string Mode, IReadOnlyList<WorkItem> Items);

    private sealed record Snapshot(
        TxtProject Project,
        string ProjectId,
        IReadOnlyList<DocumentState> Documents,
        IReadOnlyList<WorkUnit> Units);
}
