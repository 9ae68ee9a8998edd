/*
 * Gathers the events a research timeline is built from and resolves a finding a caller names. The
 * events are the dated findings of every selected document's current research (whole summary,
 * section checkpoints, passage profile) and the court-portal filing dates of its files; each gets a
 * key from what it says and where, so stored corrections, hides and groups find it again. A
 * finding reference is resolved only against the document version and prepared text it names.
 */
using System.Text.Json;

internal static partial class ResearchWorkflow
{
    private static TimelineSources ReadTimelineSources(TxtProject project, string projectId,
        IReadOnlyList<SelectedDocument>? selection, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        ValidateProfileProject(project.Paths, projectId);
        var included = DocumentFiltering.ValidateSelection(project, selection);
        var documents = project.Documents.Where(d => included is null || included.Contains(d.Id))
            .OrderBy(d => d.Id, StringComparer.Ordinal).ToArray();
        var events = new List<ResearchTimelineEvent>();
        int withFindings = 0, withErrors = 0;
        foreach (var document in documents)
        {
            ct.ThrowIfCancellationRequested();
            var text = project.ReadFullText(document.Id);
            var hash = Hash(text);
            var partial = false;
            try
            {
                // A stored profile that no longer fits the text counts the document as an error
                // instead of failing the whole timeline.
                var findings = ReadVerifiedDocumentFindings(project, projectId, document, text, hash,
                    MaxTimelineFindingsPerDocument, ct, () => partial = true).ToArray();
                if (findings.Length > 0) withFindings++;
                events.AddRange(ResearchEventDates.FromDocument(document, text, hash, findings, ct));
            }
            catch (Exception error) when (IsChatEvidenceReadError(error) || error is InvalidOperationException)
            {
                partial = true;
            }
            if (partial) withErrors++;
        }
        events.AddRange(ResearchEssTimeline.FromInventory(project)
            .Where(item => included is null || included.Contains(item.DocumentId)));
        var keyed = events.Select(item => item with
        {
            Key = Hash(string.Join('\n', "timeline-event-v1", item.Origin, item.DocumentId, item.SourceSha256,
                item.Date.ToString("yyyy-MM-dd"), item.StartOffset, item.Quote, item.Finding,
                string.Join(',', item.Kinds)))
        }).DistinctBy(item => item.Key).ToList();
        TimelineTermGrouping.Assign(project, keyed, ct);
        var pending = project.Files.Count(file => file.Status == ProjectFileStatus.PendingExtraction &&
            (included is null || included.Contains(file.Id)));
        // The fingerprint changes whenever a document version, an event or a group changes.
        var fingerprint = Hash(JsonSerializer.Serialize(new
        {
            projectId,
            whole = selection is null,
            documents = documents.Select(d => new { d.Id, d.Sha256 }),
            events = keyed.Select(e => new { e.Key, e.TermGroup?.Id, e.TermGroup?.Label }),
            pending
        }, WholeWireJson));
        return new TimelineSources(projectId, documents, included is null, withFindings, withErrors, pending,
            keyed, fingerprint);
    }

    /// <summary>
    /// Resolves a finding against the document version and prepared text it names. A passage
    /// profile point is found by its part, passage and index; any other finding among the
    /// document's current verified findings by its text and quote. Anything else is
    /// MissingResearchFinding.
    /// </summary>
    internal static ResolvedResearchFinding ResolveCurrentFinding(ProjectPaths paths,
        ResearchFindingReference reference, bool preferWhole, CancellationToken ct)
    {
        if (reference is null || reference.DocumentId is not { Length: 66 } documentId ||
            !documentId.StartsWith("d-", StringComparison.Ordinal) || !ValidHash(documentId[2..]) ||
            !ValidHash(reference.SourceSha256) || !ValidHash(reference.PreparedTextSha256) ||
            string.IsNullOrWhiteSpace(reference.Text) || reference.Citation is null ||
            string.IsNullOrWhiteSpace(reference.Citation.Quote))
            throw new ArgumentException("Neplatné zistenie rešerše.");
        var memory = ProjectMemory.OpenPreparedForValidation(paths, out var project, ct);
        var document = project.Documents.SingleOrDefault(d => d.Id == documentId && d.Sha256 == reference.SourceSha256)
            ?? throw new InvalidOperationException(MissingResearchFinding);
        var text = project.ReadFullText(document.Id);
        var hash = Hash(text);
        if (hash != reference.PreparedTextSha256) throw new InvalidOperationException(MissingResearchFinding);
        var cited = reference.Citation;
        if (reference.PartId is { } partId)
        {
            var profile = ReadProfile(project, memory.ProjectId, document, ct);
            var point = profile.Parts.FirstOrDefault(part => part.Id == partId)?.Points.FirstOrDefault(p =>
                    p.Text == reference.Text && p.Citations.Any(c => c.PassageId == cited.PassageId &&
                        c.StartIndex == cited.StartIndex && c.Quote == cited.Quote))
                ?? throw new InvalidOperationException(MissingResearchFinding);
            var ranges = LocateChatPassages(project, document.Id, ct);
            var citations = point.Citations.Select(c => ResolveProfilePassageCitation(project, text, ranges, c)).ToArray();
            var index = point.Citations.ToList().FindIndex(c => c.PassageId == cited.PassageId &&
                c.StartIndex == cited.StartIndex && c.Quote == cited.Quote);
            return new(project, document, point.Text, hash, citations[index], citations);
        }
        // The current findings already put a whole summary first, so preferWhole changes nothing here.
        var findings = ReadVerifiedDocumentFindings(project, memory.ProjectId, document, text, hash,
            MaxTimelineFindingsPerDocument, ct, () => { });
        foreach (var finding in findings.Where(f => f.Text == reference.Text))
        {
            if (finding.Citations.FirstOrDefault(c => c.Quote == cited.Quote &&
                    (cited.StartOffset is null || c.StartOffset == cited.StartOffset)) is { } citation)
                return new(project, document, finding.Text, hash, citation, finding.Citations);
        }
        throw new InvalidOperationException(MissingResearchFinding);
    }

    /// <summary>A reference to a finding of the profile's document version.</summary>
    private static ResearchFindingReference Reference(ResearchProfile profile, string text,
        ResearchFindingCitationReference citation, string? partId) =>
        new(profile.DocumentId, profile.SourceSha256, profile.PreparedTextSha256, text, citation, partId);

    /// <summary>
    /// A history entry's group name: the one label all the events shared, or a neutral name when
    /// they had none or several.
    /// </summary>
    private static string NeutralGroup(HashSet<TimelineTermGroup> groups) =>
        SingleLabel(groups) ?? (groups.Count > 1 ? "Viac skupín" : "Bez skupiny");

    /// <summary>
    /// A stored finding that no longer matches its source is a read error of that source, like a
    /// damaged file, so one stale profile does not fail the reader.
    /// </summary>
    private static IReadOnlyList<ResearchChatFinding> RejectMissingProfileEvidence(
        Func<IReadOnlyList<ResearchChatFinding>> read)
    {
        try { return read(); }
        catch (InvalidOperationException error) when (error.Message == MissingResearchFinding)
        {
            throw new IOException(error.Message, error);
        }
    }
}
