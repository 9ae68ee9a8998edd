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

    /// <summary>StartOffset and EndOffset bound the part in the document's prepared text.</summary>
    private sealed record PartDefinition(string Id, IReadOnlyList<SourcePassage> Passages)
    {
        public int StartOffset { get; init; }
        public int EndOffset { get; init; }
    }

    private sealed record DocumentState(
        ProjectDocument Document,
        string PreparedHash,
        IReadOnlyList<PartDefinition> Definitions,
        IReadOnlyList<ResearchPart> Saved,
        bool Historical,
        bool Small)
    {
        /// <summary>True when parts saved as needs_review are to be generated again.</summary>
        public bool RetryNeedsReview { get; init; }
        /// <summary>The first pending review of a saved part, or null when none waits.</summary>
        public PartReview? Review => Saved.Select(part => ResearchWorkflow.Review(this, part))
            .FirstOrDefault(review => review is not null);
    }

    /// <summary>
    /// Each item carries its own document state, so one unit's items may come from different
    /// documents.
    /// </summary>
    private sealed record WorkItem(DocumentState Document, PartDefinition Definition)
    {
        public string Id => Definition.Id;
        public int StartOffset => Definition.StartOffset;
        public int EndOffset => Definition.EndOffset;
        public PartReview? Review => ResearchWorkflow.Review(Document, Definition);
        /// <summary>The item is a whole document that goes to the model alone.</summary>
        public bool TotalInput => Document.Definitions.Count == 1 && !Document.Small;
    }

    private sealed record WorkUnit(string Id, string Mode, IReadOnlyList<WorkItem> Items)
    {
        /// <summary>Each item's span of prepared text, in item order.</summary>
        public IReadOnlyList<WorkSegment> Segments =>
            [.. Items.Select(item => new WorkSegment(item, item.StartOffset, item.EndOffset))];
    }

    private sealed record WorkSegment(WorkItem Item, int Offset, int End);

    private sealed record Snapshot(
        TxtProject Project,
        string ProjectId,
        IReadOnlyList<DocumentState> Documents,
        IReadOnlyList<WorkUnit> Units)
    {
        public string SystemMessage => ResearchModel.Instructions;
        /// <summary>The model input of each unit, in unit order, built once.</summary>
        public IReadOnlyList<string> UnitPrompts =>
            field ??= [.. Units.Select(unit => ResearchModel.BuildInput(Inputs(unit.Items)).Json)];
    }
}
