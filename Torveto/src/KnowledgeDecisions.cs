/*
 * Records and serves a reviewer's decisions on automatically extracted findings. Proposals are
 * enumerated from a KnowledgeResult and identified by a content hash. Each decision is checked
 * against the current project sources and citation quotes before being appended to a per-project
 * JSON history. All history access happens under an exclusive lock file in the reviews state
 * directory. Read and Decide both merge the stored history with the current proposals in View, and
 * RetrievalHints turns that view into hints for later extraction.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

internal static class KnowledgeDecisions
{
    /// <summary>
    /// Web defaults give camelCase names; unknown JSON members are rejected and required and
    /// non-nullable members are enforced on read. Id also serializes with these options, so
    /// changing them changes every proposal id, and ReadFile then rejects all stored records.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    /// <summary>
    /// ReadFile rejects a history whose Version differs from this; the file name carries the same
    /// version.
    /// </summary>
    const int Version = 1;
    /// <summary>
    /// Limits edited text in Decide and every stored ReviewedText in ReadFile.
    /// </summary>
    const int MaxTextLength = 4000;

    /// <summary>
    /// Root of the decisions file; Records holds at most one entry per ProposalId.
    /// </summary>
    sealed record ReviewFile(int Version, string ProjectId,
        IReadOnlyList<ReviewRecord> Records);

    /// <summary>
    /// Index is the fact's position within its own list, so findings and attribution candidates of
    /// one passage are numbered separately.
    /// </summary>
    sealed record Proposal(KnowledgeDocument Document, string PassageId,
        string Kind, int Index, KnowledgeFact Fact, string Id);

    static ProjectMemory OpenMemory(
        ProjectPaths paths, out TxtProject project, bool preparedOnly) =>
        preparedOnly
            ? ProjectMemory.OpenPreparedForValidation(paths, out project)
            : ProjectMemory.OpenForValidation(paths, out project);

    /// <summary>
    /// Hashes the project id, the document's id, hash and model, the kind, and the fact's text and
    /// citations. Any change to these yields a new id, so a decision never carries over to a
    /// changed fact or source.
    /// </summary>
    static string Id(string projectId, KnowledgeDocument document,
        string kind, KnowledgeFact fact)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            projectId,
            document.DocumentId,
            document.Sha256,
            document.Model,
            kind,
            fact.Text,
            fact.Citations
        }, Json);
        // Yields "r-" plus 64 lowercase hex digits, 66 characters, which is the shape Decide
        // requires.
        return "r-" + Convert.ToHexStringLower(SHA256.HashData(payload));
    }

    /// <summary>
    /// Flattens every passage of every document into proposals, findings first and then attribution
    /// candidates, in document order.
    /// </summary>
    static IReadOnlyList<Proposal> Proposals(KnowledgeResult knowledge)
    {
        var result = new List<Proposal>();
        foreach (var document in knowledge.Documents)
        foreach (var passage in document.Passages)
        {
            Add(passage.Facts, "finding");
            // A passage without review candidates contributes only findings.
            Add(passage.ReviewCandidates ?? [], "attribution_candidate");

            void Add(IReadOnlyList<KnowledgeFact> facts, string kind)
            {
                for (var index = 0; index < facts.Count; index++)
                    result.Add(new Proposal(document, passage.PassageId,
                        kind, index, facts[index],
                        Id(knowledge.ProjectId, document, kind, facts[index])));
            }
        }
        return result;
    }

    public static ReviewView Read(string folder, KnowledgeResult knowledge,
        bool preparedOnly = false) =>
        Read(ProjectPaths.InSource(folder), knowledge, preparedOnly);

    /// <summary>
    /// Refuses to build a view unless the project identity and every listed document's hash still
    /// match the opened project, so stored decisions are never shown against stale sources.
    /// </summary>
    public static ReviewView Read(ProjectPaths paths,
        KnowledgeResult knowledge, bool preparedOnly = false)
    {
        var memory = OpenMemory(paths, out var project, preparedOnly);
        if (memory.ProjectId != knowledge.ProjectId)
            throw new InvalidOperationException(
                "Identita projektu sa zmenila. Obnov prehľad.");
        var current = project.Documents.ToDictionary(
            document => document.Id, document => document.Sha256,
            StringComparer.Ordinal);
        if (knowledge.Documents.Any(document =>
            !current.TryGetValue(document.DocumentId, out var sha)
            || sha != document.Sha256))
            throw new InvalidOperationException(
                "Zdroj sa počas načítania zmenil. Obnov prehľad.");
        var directory = DirectoryFor(paths);
        // The lock is held only while reading the history; the source checks above run without it.
        using var _ = Lock(directory);
        return View(knowledge, project, ReadFile(directory, memory.ProjectId));
    }

    /// <summary>
    /// Turns reviewed state into extraction hints: only findings that are not disputed, flagged
    /// true when a reviewer verified or edited them.
    /// </summary>
    internal static IReadOnlyList<KnowledgeRetrievalHint> RetrievalHints(
        ProjectPaths paths, KnowledgeResult knowledge,
        bool preparedOnly = false)
    {
        // Returns early when no passage has findings, which avoids opening the project and taking
        // the lock.
        if (!knowledge.Documents.Any(document => document.Passages.Any(passage =>
            passage.Facts.Count > 0)))
            return [];

        return Read(paths, knowledge, preparedOnly).Proposals
            .Where(proposal => proposal.Kind == "finding"
                && proposal.Status is "proposed" or "edit" or "verify")
            .Select(proposal => new KnowledgeRetrievalHint(
                proposal.DocumentId, proposal.PassageId,
                proposal.CurrentText,
                proposal.Status is "edit" or "verify"))
            .ToArray();
    }

    public static ReviewView Decide(string folder, string model,
        IReadOnlyList<SelectedDocument> selection, bool rebuildWhole,
        string proposalId, int expectedRevision, string action,
        string? editedText, bool preparedOnly = false) =>
        Decide(ProjectPaths.InSource(folder), model, selection,
            rebuildWhole, proposalId, expectedRevision, action,
            editedText, preparedOnly);

    /// <summary>
    /// Validates the arguments, then under the lock re-reads the knowledge, re-checks the source
    /// and quotes, compares the revision, appends one action and rewrites the history.
    /// </summary>
    public static ReviewView Decide(ProjectPaths paths, string model,
        IReadOnlyList<SelectedDocument> selection, bool rebuildWhole,
        string proposalId, int expectedRevision, string action,
        string? editedText, bool preparedOnly = false)
    {
        // Accepts only the exact shape Id produces: "r-" followed by 64 lowercase hex digits.
        if (proposalId is null || proposalId.Length != 66
            || !proposalId.StartsWith("r-", StringComparison.Ordinal)
            || !proposalId[2..].All(c =>
                c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            throw new ArgumentException(
                "Neplatná identita návrhu.");
        if (expectedRevision < 0 || action is not ("verify" or "dispute" or "edit"))
            throw new ArgumentException("Neplatné rozhodnutie.");
        // Edited text is trimmed before the length check, so surrounding whitespace does not count
        // toward the 4000 limit.
        if (action == "edit")
        {
            editedText = editedText?.Trim();
            if (string.IsNullOrWhiteSpace(editedText)
                || editedText.Length > MaxTextLength)
                throw new ArgumentException(
                    "Upravený text musí mať 1 až 4000 znakov.");
        }
        else if (editedText is not null)
            throw new ArgumentException(
                "Text možno zmeniť iba pri úprave.");

        var directory = DirectoryFor(paths);
        // Everything below runs under the lock, so two decisions cannot interleave between the
        // revision check and the write.
        using var _ = Lock(directory);
        var knowledge = KnowledgeWorkflow.Read(paths, selection, model,
            rebuildWhole, preparedOnly);
        var proposal = Proposals(knowledge)
            .FirstOrDefault(p => p.Id == proposalId)
            ?? throw new InvalidOperationException(
                "Návrh už nie je v aktuálnom prehľade. Obnov ho.");
        var memory = OpenMemory(paths, out var project, preparedOnly);
        var source = project.Documents.SingleOrDefault(d => d.Id
            == proposal.Document.DocumentId);
        // Rejects the decision when the project identity changed or the proposal's document is
        // gone or rehashed.
        if (memory.ProjectId != knowledge.ProjectId
            || source is null
            || source.Sha256 != proposal.Document.Sha256)
            throw new InvalidOperationException(
                "Zdroj sa zmenil. Obnov prehľad pred rozhodnutím.");
        var passageContent = project.GetPassage(proposal.PassageId);
        // Each quote must still sit at its offset in this passage; for a 10-character passage and
        // a 4-character quote, StartIndex 6 is accepted and 7 is rejected.
        if (proposal.Fact.Citations.Any(citation =>
            citation.PassageId != passageContent.Id
            || citation.StartIndex < 0 || citation.StartIndex
            > passageContent.Text.Length - citation.Quote.Length
            || !passageContent.Text.AsSpan(citation.StartIndex,
                citation.Quote.Length).SequenceEqual(citation.Quote)))
            throw new InvalidOperationException(
                "Citácia sa zmenila. Obnov prehľad pred rozhodnutím.");
        var file = ReadFile(directory, memory.ProjectId);
        var previous = file.Records.SingleOrDefault(r => r.ProposalId == proposalId);
        // The revision is the number of actions already recorded, so the first decision expects 0;
        // a mismatch means someone else decided in between.
        if ((previous?.Actions.Count ?? 0) != expectedRevision)
            throw new InvalidOperationException(
                "Rozhodnutie sa medzičasom zmenilo. Obnov prehľad.");
        // A first decision creates the record from the current source and the proposal as
        // extracted.
        previous ??= new ReviewRecord(proposalId, memory.ProjectId, source.Id,
            source.RelativePath, source.Sha256, model, proposal.Kind,
            proposal.Fact, []);
        // Verify and dispute keep the latest reviewed text, so verifying after an edit confirms
        // the edited wording rather than the original.
        var text = action == "edit"
            ? editedText!
            : previous.Actions.LastOrDefault()?.ReviewedText
                ?? previous.Proposal.Text;
        // Actions carry a fresh id and a UTC timestamp, both of which ReadFile checks, and an
        // actor without a user id.
        var review = new ReviewAction(Guid.NewGuid().ToString("N"),
            DateTime.UtcNow, action, text,
            new ReviewActor("local_unverified", null));
        var updated = previous with
        {
            Actions = [.. previous.Actions, review]
        };
        // The updated record replaces any earlier one and is placed last in the list.
        WriteFile(directory, file with
        {
            Records = new List<ReviewRecord>(file.Records
                .Where(record => record.ProposalId != proposalId))
            {
                updated
            }
        });
        // The returned view is built from the same records that were just written.
        return View(knowledge, project, file with
        {
            Records = new List<ReviewRecord>(file.Records
                .Where(record => record.ProposalId != proposalId))
            {
                updated
            }
        });
    }

    /// <summary>
    /// Gives each current proposal its action count, latest status ("proposed" when undecided) and
    /// current text. Every stored record is also listed with flags for whether its source hash
    /// still matches and whether its proposal is still present.
    /// </summary>
    static ReviewView View(KnowledgeResult knowledge, TxtProject project,
        ReviewFile stored)
    {
        var proposals = Proposals(knowledge);
        var records = stored.Records.ToDictionary(
            record => record.ProposalId, StringComparer.Ordinal);
        var reviewProposals = proposals.Select(p =>
        {
            records.TryGetValue(p.Id, out var record);
            var actions = record?.Actions ?? [];
            var latest = actions.LastOrDefault();
            return new ReviewProposal(p.Id, p.Document.DocumentId,
                p.PassageId, p.Kind, p.Index, actions.Count,
                latest?.Action ?? "proposed",
                latest?.ReviewedText ?? p.Fact.Text, actions);
        }).ToArray();
        var ids = reviewProposals.Select(v => v.ProposalId)
            .ToHashSet(StringComparer.Ordinal);
        var sources = project.Documents.ToDictionary(d => d.Id, d => d.Sha256,
            StringComparer.Ordinal);
        var history = stored.Records.Select(r => new ReviewHistoryItem(
            r, sources.TryGetValue(r.DocumentId, out var sha)
                && sha == r.SourceSha256,
            ids.Contains(r.ProposalId))).ToArray();
        return new ReviewView(reviewProposals, history);
    }

    /// <summary>
    /// A missing file or directory yields an empty history; malformed JSON or any failed check
    /// becomes an IOException.
    /// </summary>
    static ReviewFile ReadFile(string directory, string projectId)
    {
        var path = Path.Combine(directory, "decisions-v1.json");
        RejectReparse(path);
        try
        {
            using var stream = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.Read);
            var file = JsonSerializer.Deserialize<ReviewFile>(stream, Json);
            // Besides field checks, recomputes each record's id from its stored fields; only the
            // document id, hash and model feed Id, so the other KnowledgeDocument arguments do not
            // affect the comparison. Proposal ids and action ids must each be unique.
            if (file is null || file.Version != Version
                || file.ProjectId != projectId || file.Records is null
                || file.Records.Any(record => record is null
                    || record.ProjectId != projectId
                    || string.IsNullOrWhiteSpace(record.Model)
                    || string.IsNullOrWhiteSpace(record.DocumentId)
                    || string.IsNullOrWhiteSpace(record.RelativePath)
                    || string.IsNullOrWhiteSpace(record.SourceSha256)
                    || record.Kind is not ("finding"
                        or "attribution_candidate")
                    || record.Proposal is null
                    || string.IsNullOrWhiteSpace(record.Proposal.Text)
                    || record.Proposal.Citations is null
                    || record.Proposal.Citations.Count == 0
                    || record.Proposal.Citations.Any(citation =>
                        citation is null || citation.StartIndex < 0
                        || string.IsNullOrWhiteSpace(citation.PassageId)
                        || string.IsNullOrWhiteSpace(citation.Quote))
                    || record.ProposalId != Id(projectId,
                        new KnowledgeDocument(record.DocumentId,
                            record.RelativePath, record.SourceSha256,
                            record.Model, 0, [], null, null, null),
                        record.Kind, record.Proposal)
                    || record.Actions is null
                    || record.Actions.Count == 0
                    || record.Actions.Any(action =>
                        action is null || action.Actor is null
                        || action.Action is not ("verify" or "dispute"
                            or "edit")
                        || !Guid.TryParseExact(action.Id, "N",
                            out _)
                        || action.CreatedUtc.Kind != DateTimeKind.Utc
                        || action.Actor.Kind != "local_unverified"
                        || action.Actor.UserId is not null
                        || string.IsNullOrWhiteSpace(action.ReviewedText)
                        || action.ReviewedText.Length > MaxTextLength)
                    || record.Actions.Select(action => action.Id)
                        .Distinct(StringComparer.Ordinal).Count()
                        != record.Actions.Count)
                || file.Records.Select(record => record.ProposalId)
                    .Distinct(StringComparer.Ordinal).Count()
                    != file.Records.Count)
                throw new IOException(
                    "História rozhodnutí má neplatný formát alebo identitu projektu.");
            return file;
        }
        catch (FileNotFoundException)
        { return new ReviewFile(Version, projectId, []); }
        catch (DirectoryNotFoundException)
        { return new ReviewFile(Version, projectId, []); }
        catch (JsonException error)
        { throw new IOException("História rozhodnutí nie je platný JSON.", error); }
    }

    /// <summary>
    /// Rejects a reparse point before creating the directory.
    /// </summary>
    static string DirectoryFor(ProjectPaths paths)
    {
        var directory = Path.Combine(paths.StateDirectory, "reviews");
        RejectReparse(directory);
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Writes to a uniquely named temporary file and then replaces the target, so a failed write
    /// never leaves a partially written history.
    /// </summary>
    static void WriteFile(string directory, ReviewFile file)
    {
        var target = Path.Combine(directory, "decisions-v1.json");
        RejectReparse(directory);
        RejectReparse(target);
        var temporary = Path.Combine(directory,
            $"review-{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, file, Json);
                // Flushes through to disk before the rename.
                stream.Flush(true);
            }
            // Overwrites the existing history in one move.
            File.Move(temporary, target, true);
        }
        finally
        {
            // Removes the temporary file only if the move did not happen.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// The returned stream is the lock; holding it open with FileShare.None excludes other holders
    /// until it is disposed.
    /// </summary>
    static FileStream Lock(string directory)
    {
        RejectReparse(directory);
        var path = Path.Combine(directory, "reviews.lock");
        RejectReparse(path);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            try
            {
                // OpenOrCreate means the first caller creates the lock file, and later callers
                // only open it.
                return new FileStream(path, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                // Retries every 40 ms for up to 10 seconds; after the deadline the filter no
                // longer matches, so the IOException propagates.
                Thread.Sleep(40);
            }
        }
    }

    /// <summary>
    /// Throws when the path is a reparse point, such as a symbolic link; a missing path passes.
    /// </summary>
    static void RejectReparse(string path)
    {
        try
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("História obsahuje presmerovanie.");
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }
}
