/*
 * Reads locally stored research summaries for case documents and labels each one ready, needs
 * review, stale, partial or missing. A lookup first tries the v2 whole-document summary whose file
 * name comes from the project id and the source and prepared-text hashes. It then falls back to
 * the newest v2 file, and after that to the newest legacy v1 profile. Each stored file is checked
 * against its expected identity before use, and a mismatch or bad JSON comes out as an IOException
 * rather than being skipped. The remaining helpers check model JSON text and timeline assignment
 * edits.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

internal static partial class ResearchWorkflow
{
    /// <summary>
    /// These are strict reading options: required constructor parameters, nullable annotations and
    /// unknown members are enforced. A stored summary with a missing field, an unexpected null or
    /// an extra property therefore fails to deserialize, and ReadWholeFile turns that into an
    /// IOException.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    private static readonly JsonSerializerOptions WholeWireJson = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Opens the project through ProjectMemory, which supplies both the project and the id its
    /// summaries are stored under, then delegates.
    /// </summary>
    internal static ResearchResult ReadWhole(ProjectPaths paths, IReadOnlyList<SelectedDocument> selection,
        CancellationToken ct = default)
    {
        var memory = ProjectMemory.OpenPreparedForValidation(paths, out TxtProject project, ct);
        return ReadWhole(project, memory.ProjectId, selection, ct);
    }
    internal static ResearchResult ReadWhole(TxtProject project, string projectId,
        IReadOnlyList<SelectedDocument>? selection = null, CancellationToken ct = default)
    {
        // included is null when no selection restricts the set, and then every project document is
        // reported.
        var included = DocumentFiltering.ValidateSelection(project, selection);
        var results = new List<ResearchProfile>();
        foreach (var doc in project.Documents.Where(d => included is null || included.Contains(d.Id)))
        {
            ct.ThrowIfCancellationRequested();
            var text = project.ReadFullText(doc.Id);
            // Together with doc.Sha256, this hash of the current full text decides whether a
            // stored summary is still current.
            var prepared = Hash(text);
            // The exact match is tried first. If that file is absent, the newest v2 summary is
            // used anyway, and WholeProfile marks it stale because the hashes differ. Legacy v1 is
            // consulted only when no v2 summary exists.
            var saved = ReadCurrentWhole(project.Paths, projectId, doc, prepared)
                ?? LatestWhole(project.Paths, projectId, doc.Id);
            var profile = saved is null
                ? LatestLegacy(project.Paths, projectId, doc.Id, doc.Sha256, prepared)
                : WholeProfile(saved, doc.Sha256, prepared);
            // TextBytes always reflects the current text's UTF-8 size, replacing the stored value
            // even on stale profiles.
            var bytes = Encoding.UTF8.GetByteCount(text);
            // With nothing saved, a "missing" row still carries the passage count from
            // ReadDocument.
            results.Add(profile is null
                ? new(
                    doc.Id, doc.RelativePath, doc.Sha256, prepared, "missing", "whole_document",
                    Version, 0, project.ReadDocument(doc.Id).Count, 0, [], null, bytes, 0, 0, null)
                : profile with { TextBytes = bytes });
        }
        return new(projectId, results);
    }

    internal static ResearchProfile? ReadLatest(ProjectPaths paths,
        string projectId, string documentId, CancellationToken ct)
    {
        var saved = LatestWhole(paths, projectId, documentId);
        string? source = null, prepared = null;
        // A failure to open the project or read its text is tolerated, and source and prepared
        // stay null. Stored hashes must be valid, so none can equal null, and any saved profile is
        // then reported as stale instead of the call failing. The same happens when documentId is
        // no longer in the project.
        try
        {
            var project = TxtProject.OpenPreparedForValidation(paths, ct);
            var doc = project.Documents.SingleOrDefault(d => d.Id == documentId);

            if (doc != null)
            {
                source = doc.Sha256;
                prepared = Hash(project.ReadFullText(documentId));
            }
        }
        catch (Exception ex) when (ex is
            IOException or UnauthorizedAccessException or ArgumentException)
        {
        }

        return saved != null
            ? WholeProfile(saved, source, prepared)
            : LatestLegacy(paths, projectId, documentId, source, prepared);
    }
    internal static ResearchResult ReadSavedSummaries(ProjectPaths paths,
        string projectId, IReadOnlyList<SelectedDocument>? selection,
        CancellationToken ct)
    {
        // Without a selection, ids come from the per-document directory names in both the v2 and
        // v1 stores. They are deduplicated so that a document present in both is read once.
        var ids = selection?.Select(item => item.Id).Distinct(StringComparer.Ordinal).ToArray()
            ?? SavedIds("v2").Concat(SavedIds("v1")).Distinct(StringComparer.Ordinal).ToArray();
        var profiles = new List<ResearchProfile>();
        foreach (var id in ids)
        {
            ct.ThrowIfCancellationRequested();
            var saved = LatestWhole(paths, projectId, id);
            // No project text is read here and null hashes are passed, so every profile returned
            // is stale.
            var profile = saved is null
                ? LatestLegacy(paths, projectId, id, null, null)
                : WholeProfile(saved, null, null);
            if (profile is not null) profiles.Add(profile);
        }
        // Ordinal ordering by path keeps the output order stable.
        return new(projectId, profiles.OrderBy(p => p.RelativePath, StringComparer.Ordinal).ToArray());

        IEnumerable<string> SavedIds(string version)
        {
            // A per-document path is built for a placeholder id only so its parent can be taken,
            // the directory holding all document directories of that version.
            var directory = Path.GetDirectoryName(DocumentDirectory(
                paths, "d-" + new string('0', 64), false, version));
            return Directory.Exists(directory)
                ? Directory.EnumerateDirectories(directory).Select(Path.GetFileName)
                    .OfType<string>().Where(id => id is { Length: 66 }
                        && id.StartsWith("d-", StringComparison.Ordinal) && ValidHash(id[2..]))
                : [];
        }
    }

    private static ResearchProfile WholeProfile(WholeStoredSummary saved,
        string? source = null, string? prepared = null)
    {
        // Both the source hash and the prepared-text hash must match, so a change to either makes
        // the summary stale.
        var current = saved.SourceSha256 == source && saved.PreparedHash == prepared;
        var synthesized = LocalSynthesizedSectionCount(saved);
        // There is one unit per synthesized section plus one for the synthesis, so 3 sections give
        // 4. A plain whole-document summary counts as 1.
        var total = synthesized > 0 ? synthesized + 1 : 1;
        // The reviewed section byte count is preferred. Without it, the whole text counts only
        // when the status is ready: a ready 12000-byte summary gives 12000, and a needs_review one
        // gives 0.
        var evidence = saved.Summary.ReviewedSectionTextBytes
            ?? (SummaryStatus(saved) is "ready" ? saved.TextBytes : 0);
        // Stale profiles keep their totals but zero every completed counter.
        return new(saved.DocumentId, saved.RelativePath, saved.SourceSha256, saved.PreparedHash,
            current ? SummaryStatus(saved) : "stale", synthesized > 0
                ? LocalSectionSynthesisMode : "whole_document",
            total, current ? total : 0,
            saved.Passages, current ? saved.Passages : 0, [], saved.Summary.SourceWarning, saved.TextBytes,
            current ? saved.TextBytes : 0, current ? evidence : 0, saved.Summary);
    }

    /// <summary>
    /// A summary needs review when any fact was rejected, or when a local whole or
    /// section-synthesis prompt produced no facts. It also needs review when section synthesis
    /// reviewed fewer bytes than the text holds, e.g. 8000 of 10000.
    /// </summary>
    private static string SummaryStatus(WholeStoredSummary saved) =>
        saved.Summary.RejectedFacts > 0 ||
            ((saved.Summary.PromptVersion is LocalWholePromptVersion or LocalSectionSynthesisVersion)
             && saved.Summary.Facts.Count == 0)
            || (saved.Summary.PromptVersion == LocalSectionSynthesisVersion
                && saved.Summary.ReviewedSectionTextBytes is long reviewed
                && reviewed < saved.TextBytes)
            ? "needs_review" : "ready";
    /// <summary>
    /// Without retry, any saved summary counts as complete; on retry only a ready one does.
    /// </summary>
    private static bool IsComplete(WholeDocument document, bool retry) => document.Saved is { } saved &&
        (!retry || SummaryStatus(saved) is "ready");
    /// <summary>
    /// Reads only the file named from the current hashes, and returns null when it does not exist.
    /// </summary>
    private static WholeStoredSummary? ReadCurrentWhole(
        ProjectPaths paths, string projectId, ProjectDocument doc, string prepared) =>
        ReadWholeFile(WholeFile(DocumentDirectory(paths, doc.Id, false, "v2"), projectId, doc.Sha256, prepared),
            projectId, doc.Id);

    private static WholeStoredSummary? LatestWhole(ProjectPaths paths, string projectId, string documentId)
    {
        var directory = DocumentDirectory(paths, documentId, false, "v2");
        if (!Directory.Exists(directory)) return null;
        // A file that fails validation throws, so one damaged summary aborts the whole lookup
        // rather than being skipped. The newest by CreatedUtc wins, and with no readable files the
        // result is null.
        return Directory.EnumerateFiles(directory, "*.json")
            .Select(path => ReadWholeFile(path, projectId, documentId)).OfType<WholeStoredSummary>()
            .MaxBy(saved => saved.Summary.CreatedUtc);
    }

    private static WholeStoredSummary? ReadWholeFile(string path, string projectId, string documentId)
    {
        RejectLink(path);
        try
        {
            // FileShare.Delete lets another process remove the file while it is being read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // Empty files and files over 64 MiB are rejected before parsing.
            if (stream.Length is <= 0 or > MaxStoredBytes) throw new IOException("Neplatná veľkosť zhrnutia rešeršu.");
            var saved = JsonSerializer.Deserialize<WholeStoredSummary>(stream, Json);
            // Ids and hashes must match, and CreatedUtc must be UTC so that timestamps compare
            // alike in MaxBy. Section-synthesis summaries need more than one section, no more
            // sections than text bytes, and a reviewed byte count from 0 to TextBytes. The path
            // must also equal the name derived from the content, so a copied or renamed file is
            // refused.
            if (saved is null || saved.ProjectId != projectId || saved.DocumentId != documentId
                || !ValidHash(saved.SourceSha256) || !ValidHash(saved.PreparedHash)
                || saved.Summary is null || saved.Summary.CreatedUtc.Kind is not DateTimeKind.Utc
                || saved.Summary.PromptVersion == LocalSectionSynthesisVersion
                    && (saved.Summary.SectionCount is not > 1
                        || saved.Summary.SectionCount > saved.TextBytes
                        || saved.Summary.ReviewedSectionTextBytes is not >= 0
                        || saved.Summary.ReviewedSectionTextBytes > saved.TextBytes)
                || !string.Equals(path, WholeFile(Path.GetDirectoryName(path)!, saved), StringComparison.OrdinalIgnoreCase))
                throw new IOException("Uložené zhrnutie má neplatnú identitu.");
            return saved;
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        catch (JsonException exception)
        {
            throw new IOException("Uložené zhrnutie má neplatný formát.", exception);
        }
    }

    private static ResearchProfile? LatestLegacy(ProjectPaths paths, string projectId, string documentId,
        string? source = null, string? prepared = null)
    {
        var directory = DocumentDirectory(paths, documentId, false, "v1");
        if (!Directory.Exists(directory)) return null;
        var saved = Directory.EnumerateFiles(directory, "*.json")
            .Select(path =>
            {
                // Legacy files get the same identity rule: version 1, matching ids, valid hashes,
                // non-null parts and the file name FileFor derives.
                var parsed = ReadFile(path);
                if (parsed is not null && (parsed.Version != Version || parsed.ProjectId != projectId
                    || parsed.DocumentId != documentId || parsed.Parts is null
                    || !ValidHash(parsed.SourceSha256) || !ValidHash(parsed.PreparedTextSha256)
                    || !string.Equals(path, FileFor(directory, projectId,
                        parsed.SourceSha256, parsed.PreparedTextSha256), StringComparison.OrdinalIgnoreCase)))
                    throw new IOException("Starší profil rešeršu má neplatnú identitu.");
                return parsed;
            }).Where(p => p is { Parts.Count: > 0 })
            .MaxBy(p => p!.Parts.Max(part => part.CreatedUtc));
        if (saved is null) return null;
        // Legacy profiles are never ready: a current one is "partial", and it carries no summary
        // and no byte counts.
        var current = saved.SourceSha256 == source && saved.PreparedTextSha256 == prepared;
        return new(saved.DocumentId, saved.RelativePath, saved.SourceSha256, saved.PreparedTextSha256,
            current ? "partial" : "stale", "legacy", saved.TotalUnits, saved.Parts.Count,
            saved.TotalPassages, saved.Parts.Sum(p => p.PassageIds.Count), saved.Parts,
            null, 0, 0, 0, null);
    }

    private static string WholeFile(string directory, WholeStoredSummary saved) =>
        WholeFile(directory, saved.ProjectId, saved.SourceSha256, saved.PreparedHash);
    /// <summary>
    /// Newline separators keep different field values from joining into the same input. The same
    /// project, source and prepared hash always give the same file, so saving again replaces it.
    /// </summary>
    private static string WholeFile(string directory, string projectId, string source, string prepared) =>
        Path.Combine(directory, Hash($"summary-v2\n{projectId}\n{source}\n{prepared}") + ".json");

    internal static string RequiredText(JsonElement item, string name, int limit)
    {
        // GetProperty throws KeyNotFoundException when the property is absent, and GetString
        // throws InvalidOperationException for non-string values. JSON null reaches the check
        // below.
        var value = item.GetProperty(name).GetString();
        // Length is counted in UTF-16 chars, and the value is returned untrimmed.
        if (string.IsNullOrWhiteSpace(value) || value.Length > limit)
            throw new ModelOutputException("Model vrátil neplatný text zhrnutia.");
        return value;
    }

    /// <summary>
    /// null means no label. A given label must fit within WholePromptReserve, contain
    /// non-whitespace and have no control characters.
    /// </summary>
    internal static bool ValidOptionalLabel(string? name) =>
        name is null || name.Length <= WholePromptReserve && !string.IsNullOrWhiteSpace(name)
        && !name.Any(char.IsControl);

    /// <summary>
    /// An edit must actually change the assignment. Removing it (After null) requires a visible,
    /// uncorrected, valid fallback entry for the same key that records the previous group. Any
    /// other edit must carry no fallback.
    /// </summary>
    private static bool ValidAssignmentEdit(TimelineAssignmentEdit assignment) => assignment is not null
        && ValidGroupId(assignment.Key) &&
        assignment.Before != assignment.After &&
        ValidAssignment(assignment.Before) && ValidAssignment(assignment.After) && (
            assignment.After is null
                ? assignment.Fallback is { Hidden: false, Correction: null } fallback &&
                    fallback.Key == assignment.Key && fallback.Group == assignment.Before &&
                    ValidTimelineEntry(fallback)
                : assignment.Fallback is null);
    /// <summary>
    /// A missing assignment, or one with no group id, passes; only a present id is checked.
    /// </summary>
    private static bool ValidAssignment(TimelineGroupAssignment? assignment) => assignment?.GroupId is not { } id ||
        ValidGroupId(id);
    /// <summary>
    /// Returns null for an empty set, for more than one group, or when the single entry is null.
    /// </summary>
    internal static string? SingleLabel(HashSet<TimelineTermGroup> set) =>
        set.Count == 1 ? set.Single()?.Label : null;
    /// <summary>
    /// Unlike RequiredText, this trims by default, and the length limit applies before trimming.
    /// </summary>
    internal static string ReadText(JsonElement item, string name,
        int maxLength, bool trim = true)
    {
        var value = item.GetProperty(name).GetString();
        if (string.IsNullOrWhiteSpace(value) || value.Length > maxLength)
            throw new ModelOutputException("Model vrátil neplatný text zhrnutia.");
        return trim ? value.Trim() : value;
    }

    /// <summary>
    /// Both records tie section data to the project, the document and both hashes, the same
    /// identity that decides whether stored summaries are current.
    /// </summary>
    private sealed record LocalSectionLayout(string Id, string ProjectId,
        string DocumentId, string SourceSha256, string PreparedHash,
        LocalResearchSection[] Sections, DateTime CreatedUtc);
    private sealed partial record LocalSectionCheckpoint(string LayoutId, string ProjectId,
        string DocumentId, string SourceSha256, string PreparedHash,
        LocalResearchSection Section, WholeResearchSummary Summary);
}
