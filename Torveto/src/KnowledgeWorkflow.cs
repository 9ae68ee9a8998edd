/*
 * Builds, reads and audits per-document knowledge files: JSON records of facts that a local model
 * extracts from a project's source passages, where each fact carries quotes that must match the
 * passage text exactly. BuildAsync chooses for each document either one whole-document model call
 * or one call per passage. It checks that the project and source did not change during each call,
 * then writes the results atomically under a directory lock. Read and GetCoverage validate those
 * files against the current project, PlanWhole reports which documents can take the whole-document
 * mode, and FindCandidatePassages ranks completed passages by how well their stored hints match
 * the question's terms.
 */
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

internal static class KnowledgeWorkflow
{
    private const int Version = 1;
    /// <summary>
    /// Prompt sent to the model for each single passage in passage mode.
    /// </summary>
    private const string Question = "Stručne vypíš podstatné údaje, udalosti, dátumy a tvrdenia účastníkov uvedené v tomto úryvku. Zachovaj, kto ich uvádza.";
    /// <summary>
    /// Prompt for whole-document mode; FitsWhole also measures prompt size with this text, so
    /// changing it changes which documents fit.
    /// </summary>
    private const string WholeQuestion = "Stručne vypíš podstatné údaje, udalosti, dátumy a tvrdenia účastníkov uvedené v tomto dokumente. Zachovaj, kto ich uvádza.";
    /// <summary>
    /// Strict settings: unknown JSON members, missing required constructor parameters and nulls in
    /// non-nullable properties all raise JsonException. ReadDocument turns that into IOException.
    /// Web defaults give camelCase names, and the encoder leaves non-ASCII letters readable in the
    /// indented files.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// Picks one of four ProjectMemory openers from preparedOnly and validation, and checks for
    /// cancellation before and after opening. Only the plain prepared opener receives the token
    /// itself.
    /// </summary>
    private static ProjectMemory OpenMemory(
        ProjectPaths paths,
        out TxtProject project,
        bool preparedOnly,
        bool validation = false,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var memory = preparedOnly
            ? validation
                ? ProjectMemory.OpenPreparedForValidation(paths, out project)
                : ProjectMemory.OpenPrepared(paths, out project, cancellationToken)
            : validation
                ? ProjectMemory.OpenForValidation(paths, out project)
                : ProjectMemory.Open(paths, out project);
        cancellationToken.ThrowIfCancellationRequested();
        return memory;
    }

    /// <summary>
    /// Convenience overload that resolves the source folder to ProjectPaths and forwards all other
    /// arguments unchanged.
    /// </summary>
    public static Task<KnowledgeResult> BuildAsync(
        string folder,
        IReadOnlyList<SelectedDocument> selection,
        ILocalModel model,
        CancellationToken cancellationToken,
        Action<string>? progress = null,
        Action<KnowledgeProgress>? detailedProgress = null,
        bool rebuildWhole = false,
        bool preparedOnly = false) =>
        BuildAsync(
            ProjectPaths.InSource(folder),
            selection,
            model,
            cancellationToken,
            progress,
            detailedProgress,
            rebuildWhole,
            preparedOnly);

    /// <summary>
    /// Runs in three stages. It first resolves every selected document's target file and the
    /// passages already stored there. It then fills the missing passages, either with one
    /// whole-document call or with one call per passage, checking the source again and saving after
    /// each call. Finally it re-reads everything and throws if any document is still incomplete or
    /// changed. Because saved passages are skipped, running it again after cancellation or failure
    /// resumes where it stopped.
    /// </summary>
    public static async Task<KnowledgeResult> BuildAsync(
        ProjectPaths paths,
        IReadOnlyList<SelectedDocument> selection,
        ILocalModel model,
        CancellationToken cancellationToken,
        Action<string>? progress = null,
        Action<KnowledgeProgress>? detailedProgress = null,
        bool rebuildWhole = false,
        bool preparedOnly = false)
    {
        var memory = OpenMemory(paths, out var project, preparedOnly, false, cancellationToken);
        var selected = DocumentFiltering.ValidateSelection(project, selection);
        // A null result from ValidateSelection means no filter, so every project document is
        // processed.
        var documents = project.Documents.Where(d => selected is null || selected.Contains(d.Id)).ToArray();
        var directory = DirectoryFor(paths);
        var states = new List<BuildDocument>();
        foreach (var document in documents)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var passages = project.ReadDocument(document.Id);
            // SelectFile decides whether this document uses the whole-document file or the
            // per-passage file, and it throws here if rebuildWhole is asked for a document that
            // does not fit.
            var (path, wholeMode) = SelectFile(directory, memory.ProjectId, project, document, passages, model.ModelName, rebuildWhole);
            // Passage ids already stored in the chosen file seed the Completed set, so finished
            // passages are neither counted as pending nor sent to the model again.
            var existing = ReadDocument(path, document, passages, model.ModelName);
            states.Add(new BuildDocument(
                document,
                passages,
                path,
                existing?.Passages.Select(p => p.PassageId).ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>(StringComparer.Ordinal),
                wholeMode));
        }
        string? lastPhase = null;
        var phaseStarted = DateTime.UtcNow;
        // Sends a snapshot of overall and current-document progress. The phase start time resets
        // only when the phase name changes, so repeated reports in one phase keep the same start.
        // Example: two documents with 3 and 5 passages, where only the first is complete, give 2
        // documents, 1 complete, 8 passages and 3 done.
        void Report(string phase, BuildDocument? current = null)
        {
            if (lastPhase != phase)
            {
                lastPhase = phase;
                phaseStarted = DateTime.UtcNow;
            }
            detailedProgress?.Invoke(new(
                phase,
                current?.Document.RelativePath,
                states.Count,
                states.Count(s => s.Completed.Count == s.Passages.Count),
                states.Sum(s => s.Passages.Count),
                states.Sum(s => s.Completed.Count),
                current?.Passages.Count ?? 0,
                current?.Completed.Count ?? 0,
                phaseStarted,
                current is null ? null : current.Whole ? "whole_document" : "passages"));
        }
        Report("preparing");
        foreach (var state in states)
        {
            var document = state.Document;
            var passages = state.Passages;
            var path = state.Path;
            // Whole mode sends the entire text in one call and, once saved, marks every passage
            // complete together. A document whose whole file already covers all passages skips the
            // model entirely.
            if (state.Whole && state.Completed.Count < passages.Count)
            {
                // Both maps are pre-filled with an empty list for every passage, so each passage
                // gets a record even when no fact maps to it.
                var byPassage = passages.ToDictionary(p => p.Id, _ => new List<KnowledgeFact>(), StringComparer.Ordinal);
                var reviewByPassage = passages.ToDictionary(p => p.Id, _ => new List<KnowledgeFact>(), StringComparer.Ordinal);
                cancellationToken.ThrowIfCancellationRequested();
                var fullPassage = WholePassage(project, document);
                var reviewed = new List<AskStatement>();
                progress?.Invoke($"{document.RelativePath} · celý dokument");
                Report("preparing", state);
                // Converts AskWorkflow progress messages into phases by their fixed prefixes.
                // Messages with other prefixes count as preparing.
                void Forward(string message)
                {
                    progress?.Invoke(message);
                    if (message.StartsWith("Generovanie: volanie", StringComparison.Ordinal))
                        Report("generating", state);
                    else if (message.StartsWith("Kontrola opory: volanie", StringComparison.Ordinal))
                        Report("reviewing", state);
                    else
                        Report("preparing", state);
                }
                AskResult result;
                // The full text goes in as the only passage, with topPassages 1, so the model sees
                // the whole document as one source. The selectedStatement callback collects
                // statements into reviewed for later use as review candidates.
                result = await AskWorkflow.RunAsync(
                    project,
                    memory.ProjectId,
                    WholeQuestion,
                    model,
                    top: 1,
                    cancellationToken: cancellationToken,
                    progress: Forward,
                    onAttributionReview: reviewed.Add,
                    selectedDocuments: [new(document.Id, document.Sha256)],
                    exactPassages: [fullPassage],
                    wholeDocument: true);
                // Counts accepted and reviewed statements whose evidence could not be pinned to
                // exactly one passage. Those statements are dropped rather than stored.
                int rejected = 0;
                foreach (var statement in result.Statements)
                {
                    var mapped = MapWholeEvidence(fullPassage.Text, passages, statement.Evidence ?? []);
                    if (mapped is null) rejected++;
                    else byPassage[mapped.Value.PassageId].Add(new(statement.Text, mapped.Value.Citations));
                }
                foreach (var statement in reviewed)
                {
                    var mapped = MapWholeEvidence(fullPassage.Text, passages, statement.Evidence ?? []);
                    if (mapped is null) rejected++;
                    else reviewByPassage[mapped.Value.PassageId].Add(new(statement.Text, mapped.Value.Citations));
                }
                // One status covers every passage of the document. Any statement rejected by
                // AskWorkflow, or any that could not be mapped, marks the whole document
                // needs_review.
                var status = result.RejectedStatements > 0 || rejected > 0 ? "needs_review" : "completed";
                var completedRecords = passages.Select(p => new KnowledgePassage(
                    p.Id,
                    status,
                    byPassage[p.Id],
                    reviewByPassage[p.Id].Count > 0 ? reviewByPassage[p.Id] : null)).ToArray();
                Report("saving", state);
                cancellationToken.ThrowIfCancellationRequested();
                // Reopens the project in validation mode and compares project id, hash, full text
                // and passage list with the values used for the model call. A change throws
                // instead of saving facts whose offsets could point into different text.
                var currentMemory = OpenMemory(paths, out var currentProject, preparedOnly, true, cancellationToken);
                var currentDocument = currentProject.Documents.SingleOrDefault(d => d.Id == document.Id);
                if (currentMemory.ProjectId != memory.ProjectId
                    || currentDocument is null
                    || currentDocument.Sha256 != document.Sha256
                    || currentProject.ReadFullText(document.Id) != fullPassage.Text
                    || !currentProject.ReadDocument(document.Id).SequenceEqual(passages))
                    throw new IOException("Projekt alebo zdroj sa počas tvorby knowledge zmenil. Spusti tvorbu znovu.");
                // The whole-document file is overwritten rather than merged, and the rejected
                // count is stored with it. The lock covers only the write.
                using (Lock(directory))
                    Write(path, new(document.Id, document.RelativePath, document.Sha256, model.ModelName, passages.Count, completedRecords, SourceWarning(project, document.Id), "whole_document", rejected));
                state.Completed.UnionWith(completedRecords.Select(p => p.PassageId));
                Report("saving", state);
                continue;
            }
            // Per-passage mode: each passage that is still missing is sent alone and saved
            // immediately, so an interruption loses at most one passage.
            for (var index = 0; index < passages.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var passage = passages[index];
                if (state.Completed.Contains(passage.Id)) continue;
                progress?.Invoke($"{document.RelativePath} · pasáž {index + 1}/{passages.Count}");
                Report("preparing", state);
                var statements = new List<AskStatement>();
                void Forward(string message)
                {
                    progress?.Invoke(message);
                    if (message.StartsWith("Generovanie: volanie", StringComparison.Ordinal))
                        Report("generating", state);
                    else if (message.StartsWith("Kontrola opory: volanie", StringComparison.Ordinal))
                        Report("reviewing", state);
                    else
                        Report("preparing", state);
                }
                var result = await AskWorkflow.RunAsync(
                    project,
                    memory.ProjectId,
                    Question,
                    model,
                    top: 1,
                    cancellationToken: cancellationToken,
                    progress: Forward,
                    onAttributionReview: statements.Add,
                    selectedDocuments: [new(document.Id, document.Sha256)],
                    exactPassages: [passage],
                    wholeDocument: false);
                // Evidence offsets from AskWorkflow are used directly as passage-local citations.
                // Facts that fail ValidFact, for example because a quote does not match at its
                // offset, are dropped without affecting the status.
                var facts = result.Statements
                    .Select(statement => new KnowledgeFact(
                        statement.Text,
                        (statement.Evidence ?? []).Select(e => new KnowledgeCitation(passage.Id, e.StartIndex, e.Text)).ToArray()))
                    .Where(fact => ValidFact(fact, passage))
                    .ToArray();
                // Review candidates are the statements collected through the selectedStatement
                // callback, kept only when their citations are valid for this passage.
                var record = new KnowledgePassage(
                    passage.Id,
                    result.RejectedStatements > 0 ? "needs_review" : "completed",
                    facts,
                    statements.Select(statement => new KnowledgeFact(
                            statement.Text,
                            (statement.Evidence ?? []).Select(e => new KnowledgeCitation(
                                passage.Id,
                                e.StartIndex,
                                e.Text)).ToArray()))
                        .Where(fact => ValidFact(fact, passage))
                        .ToArray());
                Report("saving", state);
                cancellationToken.ThrowIfCancellationRequested();
                var currentMemory = OpenMemory(paths, out var currentProject, preparedOnly, true, cancellationToken);
                var currentDocument = currentProject.Documents.SingleOrDefault(d => d.Id == document.Id);
                // Before saving, the current document hash and the stored passage must still equal
                // the ones the model saw; otherwise the build stops.
                if (currentMemory.ProjectId != memory.ProjectId
                    || currentDocument is null
                    || currentDocument.Sha256 != document.Sha256
                    || currentProject.GetPassage(passage.Id) != passage)
                    throw new IOException("Projekt alebo zdroj sa počas tvorby knowledge zmenil. Spusti tvorbu znovu.");
                // Reads, merges and writes under the directory lock: the file is re-read so that
                // records written meanwhile by another build are kept, and only this passage's
                // record is replaced.
                using (Lock(directory))
                {
                    var current = ReadDocument(path, document, passages, model.ModelName);
                    var completed = current?.Passages.Where(p => p.PassageId != passage.Id).ToList() ?? [];
                    completed.Add(record);
                    Write(path, new(document.Id, document.RelativePath, document.Sha256, model.ModelName,
                        passages.Count, completed, SourceWarning(project, document.Id)));
                    // Completed is rebuilt from the merged file, so it also reflects passages
                    // added by other writers.
                    state.Completed.Clear();
                    state.Completed.UnionWith(completed.Select(p => p.PassageId));
                    Report("saving", state);
                }
            }
        }
        // Final check through the normal read path. A changed project id, a missing or re-hashed
        // document, or any document with fewer stored passages than total makes the build throw.
        var knowledge = Read(paths, selection, model.ModelName, rebuildWhole, preparedOnly);
        if (knowledge.ProjectId != memory.ProjectId || knowledge.Documents.Count != documents.Length ||
            knowledge.Documents.Any(d => !documents.Any(source => source.Id == d.DocumentId &&
                source.Sha256 == d.Sha256) || d.Passages.Count != d.TotalPassages))
            throw new IOException("Projekt alebo zdroj sa počas tvorby knowledge zmenil. Spusti tvorbu znovu.");
        detailedProgress?.Invoke(Summarize(knowledge, "completed"));
        return knowledge;
    }

    /// <summary>
    /// Turns a finished read into a final progress snapshot; the fields for the current document
    /// are zero or null because nothing is in progress.
    /// </summary>
    public static KnowledgeProgress Summarize(KnowledgeResult result, string phase) =>
        new(
            phase,
            null,
            result.Documents.Count,
            result.Documents.Count(d => d.Passages.Count == d.TotalPassages),
            result.Documents.Sum(d => d.TotalPassages),
            result.Documents.Sum(d => d.Passages.Count),
            0,
            0,
            DateTime.UtcNow,
            null);

    /// <summary>
    /// Build state for one document; Completed is mutated during the build and read by Report to
    /// compute counts.
    /// </summary>
    private sealed record BuildDocument(
        ProjectDocument Document,
        IReadOnlyList<SourcePassage> Passages,
        string Path,
        HashSet<string> Completed,
        bool Whole);

    /// <summary>
    /// Overload taking a folder; resolves ProjectPaths and delegates.
    /// </summary>
    public static KnowledgeResult Read(
        string folder,
        IReadOnlyList<SelectedDocument> selection,
        string modelName,
        bool rebuildWhole = false,
        bool preparedOnly = false) =>
        Read(ProjectPaths.InSource(folder), selection, modelName, rebuildWhole, preparedOnly);

    /// <summary>
    /// Opens project memory without validation mode and reads the knowledge for the selection.
    /// </summary>
    public static KnowledgeResult Read(
        ProjectPaths paths,
        IReadOnlyList<SelectedDocument> selection,
        string modelName,
        bool rebuildWhole = false,
        bool preparedOnly = false)
    {
        var memory = OpenMemory(paths, out var project, preparedOnly);
        return Read(paths, project, memory.ProjectId, selection, modelName, rebuildWhole);
    }

    /// <summary>
    /// Returns one entry per selected document. A document without a file gets an empty record with
    /// zero stored passages, so callers always see every selected document with its total passage
    /// count.
    /// </summary>
    private static KnowledgeResult Read(
        ProjectPaths paths,
        TxtProject project,
        string projectId,
        IReadOnlyList<SelectedDocument> selection,
        string modelName,
        bool rebuildWhole = false)
    {
        var selected = DocumentFiltering.ValidateSelection(project, selection);
        var directory = DirectoryFor(paths);
        var documents = new List<KnowledgeDocument>();
        foreach (var document in project.Documents.Where(d => selected is null || selected.Contains(d.Id)))
        {
            var passages = project.ReadDocument(document.Id);
            var (path, wholeMode) = SelectFile(directory, projectId, project, document, passages, modelName, rebuildWhole);
            var value = ReadDocument(path, document, passages, modelName);
            var warning = SourceWarning(project, document.Id);
            documents.Add(value is null
                ? new(document.Id, document.RelativePath, document.Sha256, modelName, passages.Count, [], warning, wholeMode ? "whole_document" : "passages")
                : value with { SourceWarning = warning ?? value.SourceWarning, ProcessingMode = wholeMode ? "whole_document" : "passages" });
        }
        return new(projectId, documents, KnowledgeMetadata.Collect(project, selection, true));
    }

    /// <summary>
    /// The warning is the Reason of the project file with the same id, or null when no such file
    /// exists.
    /// </summary>
    private static string? SourceWarning(TxtProject project, string documentId) =>
        project.Files.SingleOrDefault(f => f.Id == documentId)?.Reason;

    /// <summary>
    /// Opens project memory with ProjectMemory.Open directly, without the prepared or validation
    /// variants, then ranks candidates.
    /// </summary>
    public static IReadOnlyList<SourcePassage> FindCandidatePassages(
        string folder,
        IReadOnlyList<SelectedDocument> selection,
        string modelName,
        string question,
        int limit)
    {
        var memory = ProjectMemory.Open(folder, out var project);
        return FindCandidatePassages(project, memory.ProjectId, selection, modelName, question, limit);
    }

    public static IReadOnlyList<SourcePassage> FindCandidatePassages(
        TxtProject project,
        string projectId,
        IReadOnlyList<SelectedDocument> selection,
        string modelName,
        string question,
        int limit) =>
        FindCandidatePassages(project.Paths, project, projectId, selection, modelName, question, limit);

    public static IReadOnlyList<SourcePassage> FindCandidatePassages(
        string folder,
        TxtProject project,
        string projectId,
        IReadOnlyList<SelectedDocument> selection,
        string modelName,
        string question,
        int limit) =>
        FindCandidatePassages(
            ProjectPaths.InSource(folder),
            project,
            projectId,
            selection,
            modelName,
            question,
            limit);

    /// <summary>
    /// Ranks passages that already have stored knowledge, using retrieval hints from
    /// KnowledgeDecisions, never the raw passage text. Passages of documents whose hash changed,
    /// and passages no longer in the project, are skipped.
    /// </summary>
    private static IReadOnlyList<SourcePassage> FindCandidatePassages(
        ProjectPaths paths,
        TxtProject project,
        string projectId,
        IReadOnlyList<SelectedDocument> selection,
        string modelName,
        string question,
        int limit)
    {
        AskWorkflow.ValidateQuestion(question);
        // Accepts a limit from 1 to 20 inclusive; any other value throws before knowledge is read.
        if (limit is < 1 or > 20) throw new ArgumentOutOfRangeException(nameof(limit));
        var knowledge = Read(paths, project, projectId, selection, modelName);
        var validSelection = DocumentFiltering.ValidateSelection(project, selection);
        var terms = TxtProject.Tokenize(question).Distinct(StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
        // A question that yields no tokens returns no candidates instead of ranking everything.
        if (terms.Count == 0) return [];
        var hints = KnowledgeDecisions.RetrievalHints(paths, knowledge, project.PreparedOnly)
            .ToLookup(hint => (hint.DocumentId, hint.PassageId));
        var candidates = new List<(SourcePassage Passage, int Hits, bool PriorityHint)>();
        foreach (var document in knowledge.Documents)
        {
            if (validSelection is not null && !validSelection.Contains(document.DocumentId)) continue;
            var current = project.Documents.SingleOrDefault(d => d.Id == document.DocumentId);
            if (current is null || current.Sha256 != document.Sha256) continue;
            foreach (var completed in document.Passages)
            {
                SourcePassage passage;
                try { passage = project.GetPassage(completed.PassageId); }
                catch (KeyNotFoundException) { continue; }
                if (passage.DocumentId != current.Id) continue;
                // Hits counts the distinct question terms found across all hints for the passage.
                // Example: terms {zmluva, termín} and hints containing zmluva twice and termín
                // once give 2 hits. A passage with zero hits is not a candidate.
                var passageHints = hints[(document.DocumentId, completed.PassageId)].ToArray();
                var hits = passageHints.SelectMany(hint => TxtProject.Tokenize(hint.Text))
                    .Where(terms.Contains).Distinct(StringComparer.Ordinal).Count();
                // A passage gets priority only when at least one user-priority hint shares a term
                // with the question; a priority hint without matching terms does not count.
                var priorityHint = passageHints.Any(hint => hint.UserPriority &&
                    TxtProject.Tokenize(hint.Text).Any(terms.Contains));
                if (hits > 0) candidates.Add((passage, hits, priorityHint));
            }
        }
        // Ordering is priority hint first, then more hits, then path and start line as a stable
        // tie-break. Duplicates are removed after sorting, so each passage keeps its best-ranked
        // entry.
        return candidates
            .OrderByDescending(c => c.PriorityHint)
            .ThenByDescending(c => c.Hits)
            .ThenBy(c => c.Passage.RelativePath, StringComparer.Ordinal)
            .ThenBy(c => c.Passage.StartLine)
            .Select(c => c.Passage)
            .DistinctBy(p => p.Id, StringComparer.Ordinal)
            .Take(limit)
            .ToArray();
    }

    /// <summary>
    /// A fact is valid when its text is non-blank and at most 1200 characters and it has at least
    /// one citation. Every citation must name this passage and quote non-blank text that appears
    /// exactly at StartIndex. Example: with passage text "abc", StartIndex 1 with quote "bc"
    /// passes, while StartIndex 2 with quote "bc" fails the range check.
    /// </summary>
    private static bool ValidFact(KnowledgeFact fact, SourcePassage passage) =>
        fact is not null &&
        !string.IsNullOrWhiteSpace(fact.Text) &&
        fact.Text.Length <= 1200 &&
        fact.Citations is { Count: > 0 } &&
        fact.Citations.All(c => c is not null &&
            c.PassageId == passage.Id &&
            !string.IsNullOrWhiteSpace(c.Quote) &&
            c.StartIndex >= 0 && c.StartIndex <= passage.Text.Length - c.Quote.Length &&
            passage.Text.AsSpan(c.StartIndex, c.Quote.Length).SequenceEqual(c.Quote));

    /// <summary>
    /// Converts evidence given as offsets into the full document into offsets inside one passage.
    /// It returns null when any quote fails to match, lies across a passage boundary, or refers to
    /// a different passage than earlier evidence.
    /// </summary>
    private static (string PassageId, IReadOnlyList<KnowledgeCitation> Citations)? MapWholeEvidence(
        string fullText,
        IReadOnlyList<SourcePassage> passages,
        IReadOnlyList<AskEvidence> evidence)
    {
        if (evidence.Count == 0) return null;
        // Offsets are compared in text where every line ending is a single newline. Passage texts
        // are searched in that normalized text.
        static string Normalize(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');
        var normalizedFull = Normalize(fullText);
        var normalizedRanges = new List<(SourcePassage Passage, int Start)>();
        var scan = 0;
        foreach (var passage in passages)
        {
            // Passages are located in order, each search starting after the previous match, so
            // repeated passage text maps to the correct occurrence. Any passage that cannot be
            // found rejects all evidence.
            var found = normalizedFull.IndexOf(passage.Text, scan, StringComparison.Ordinal);
            if (found < 0) return null;
            normalizedRanges.Add((passage, found));
            scan = found + passage.Text.Length;
        }
        var citations = new List<KnowledgeCitation>();
        string? owner = null;
        foreach (var item in evidence)
        {
            // Each item must name source S1 and match the raw full text exactly at its raw offset
            // before any conversion.
            if (item.SourceId != "S1" || item.StartIndex < 0 ||
                item.StartIndex > fullText.Length - item.Text.Length ||
                !fullText.AsSpan(item.StartIndex, item.Text.Length).SequenceEqual(item.Text))
                return null;
            var normalizedEvidence = Normalize(item.Text);
            // Converts a raw offset to a normalized one by normalizing the prefix. Example: full
            // text "a\r\nb" with evidence "b" at 3 gives the prefix "a\n", so start is 2.
            var start = Normalize(fullText[..item.StartIndex]).Length;
            var end = start + normalizedEvidence.Length;
            var target = normalizedRanges.FirstOrDefault(range => start >= range.Start &&
                end <= range.Start + range.Passage.Text.Length);
            if (target.Passage is null || (owner is not null && owner != target.Passage.Id)) return null;
            var localStart = start - target.Start;
            // The unnormalized quote must also appear at the passage-local offset. The stored
            // citation then satisfies ValidFact for that passage.
            if (localStart > target.Passage.Text.Length - item.Text.Length ||
                !target.Passage.Text.AsSpan(localStart, item.Text.Length).SequenceEqual(item.Text)) return null;
            owner = target.Passage.Id;
            citations.Add(new(owner, localStart, item.Text));
        }
        return owner is null ? null : (owner, citations);
    }

    /// <summary>
    /// Overload taking a folder; resolves ProjectPaths and delegates.
    /// </summary>
    public static KnowledgeRebuildPlan PlanWhole(
        string folder, IReadOnlyList<SelectedDocument> selection, string modelName, bool preparedOnly = false) =>
        PlanWhole(ProjectPaths.InSource(folder), selection, modelName, preparedOnly);

    /// <summary>
    /// Reports for each selected document whether a whole-document file is already complete, could
    /// be built, or is too large. It opens in validation mode and does not create the knowledge
    /// directory, so planning leaves nothing on disk.
    /// </summary>
    public static KnowledgeRebuildPlan PlanWhole(
        ProjectPaths paths, IReadOnlyList<SelectedDocument> selection, string modelName, bool preparedOnly = false)
    {
        var memory = OpenMemory(paths, out var project, preparedOnly, true);
        var selected = DocumentFiltering.ValidateSelection(project, selection);
        var directory = DirectoryFor(paths, false);
        var documents = new List<KnowledgeRebuildItem>();
        foreach (var document in project.Documents.Where(d => selected is null || selected.Contains(d.Id)))
        {
            var passages = project.ReadDocument(document.Id);
            // The version 1 path is the per-passage file; its existence is reported so callers can
            // see that passage knowledge already exists.
            var path = FileFor(directory, memory.ProjectId, document, modelName, 1);
            var completed = ReadWhole(FileFor(directory, memory.ProjectId, document, modelName, 2), document, passages, modelName);
            // A complete whole file counts as completed even if the document would no longer fit.
            // ReadWhole throws here on an incomplete or wrong-mode file.
            var status = completed is not null ? "completed" : FitsWhole(project, document, passages) ? "ready" : "skipped";
            var reason = status == "skipped"
                ? "Pripravený text presahuje bezpečný limit celodokumentového spracovania."
                : null;
            documents.Add(new(document.Id, document.RelativePath, status, reason, File.Exists(path)));
        }
        var completedDocuments = documents.Count(i => i.Status == "completed");
        var ready = documents.Count(i => i.Status == "ready");
        // The second count is the number of documents that can end in whole mode, meaning those
        // ready plus those already completed.
        return new(
            memory.ProjectId,
            documents.Count,
            ready + completedDocuments,
            ready,
            completedDocuments,
            documents.Count(i => i.Status == "skipped"),
            documents);
    }

    /// <summary>
    /// Chooses the whole file when a valid one exists. Otherwise an existing per-passage file is
    /// kept unless rebuildWhole is set. Failing that, the size check decides. Example: no whole
    /// file, a per-passage file present and rebuildWhole false gives per-passage mode even for a
    /// small document.
    /// </summary>
    private static (string Path, bool WholeMode) SelectFile(
        string directory,
        string projectId,
        TxtProject project,
        ProjectDocument document,
        IReadOnlyList<SourcePassage> passages,
        string model,
        bool rebuildWhole = false)
    {
        var previous = FileFor(directory, projectId, document, model, 1);
        var whole = FileFor(directory, projectId, document, model, 2);
        if (ReadWhole(whole, document, passages, model) is not null) return (whole, true);
        if (!rebuildWhole && File.Exists(previous)) return (previous, false);
        var fits = FitsWhole(project, document, passages);
        if (rebuildWhole && !fits) throw new ArgumentException("Dokument presahuje bezpečný limit celodokumentového spracovania.");
        return fits ? (whole, true) : (previous, false);
    }

    /// <summary>
    /// A document fits when it has passages, its full text is at most 13,800 UTF-8 bytes, and both
    /// the generation prompt and the support review accept it. An empty document never fits.
    /// </summary>
    private static bool FitsWhole(TxtProject project, ProjectDocument document, IReadOnlyList<SourcePassage> passages)
    {
        var whole = WholePassage(project, document);
        return passages.Count > 0 && System.Text.Encoding.UTF8.GetByteCount(whole.Text) <= 13_800 &&
            AskWorkflow.FitsPrompt(WholeQuestion, [whole]) &&
            AnswerSupportReview.FitsWholeDocument(WholeQuestion, whole.Text);
    }

    /// <summary>
    /// Builds a synthetic passage covering every line, with an id prefixed "whole:" so it cannot
    /// collide with a real passage id.
    /// </summary>
    private static SourcePassage WholePassage(TxtProject project, ProjectDocument document) =>
        new("whole:" + document.Id, document.Id, document.RelativePath, 1, document.LineCount,
            project.ReadFullText(document.Id));

    /// <summary>
    /// Returns null when there is no file but throws when one exists that is not a complete
    /// whole-document record.
    /// </summary>
    private static KnowledgeDocument? ReadWhole(
        string path,
        ProjectDocument document,
        IReadOnlyList<SourcePassage> passages,
        string model)
    {
        var value = ReadDocument(path, document, passages, model);
        if (value is not null && (value.ProcessingMode != "whole_document" || value.Passages.Count != passages.Count))
            throw new IOException("Celodokumentová knowledge nie je úplná alebo má neplatný režim.");
        return value;
    }

    /// <summary>
    /// Sharing flags let other processes write, replace or delete the file while it is read. A
    /// missing file or directory means no knowledge (null), and malformed JSON becomes an
    /// IOException.
    /// </summary>
    private static KnowledgeDocument? ReadDocument(
        string path,
        ProjectDocument document,
        IReadOnlyList<SourcePassage> passages,
        string model)
    {
        RejectReparse(path);
        try
        {
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            return ValidateDocument(JsonSerializer.Deserialize<KnowledgeDocument>(stream, Json), document, passages, model);
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        catch (JsonException error)
            { throw new IOException("Knowledge sa nedá načítať ako platný JSON.", error); }
    }

    /// <summary>
    /// Rejects a record whose identity, hash, model or passage count differs from the current
    /// document. It also rejects an unknown mode, a negative unmapped count, an unknown or
    /// duplicate passage id, a status other than completed or needs_review, and any invalid fact.
    /// Review candidates are allowed only on passages marked needs_review.
    /// </summary>
    private static KnowledgeDocument ValidateDocument(
        KnowledgeDocument? value,
        ProjectDocument document,
        IReadOnlyList<SourcePassage> passages,
        string model)
    {
        var byId = passages.ToDictionary(p => p.Id, StringComparer.Ordinal);
        if (value is null || value.DocumentId != document.Id || value.RelativePath != document.RelativePath ||
            value.Sha256 != document.Sha256 || value.Model != model ||
            value.TotalPassages != passages.Count ||
            value.ProcessingMode is not null and not ("whole_document" or "passages") ||
            value.UnmappedFacts is < 0 || value.Passages is null ||
            value.Passages.Any(p => p is null || !byId.ContainsKey(p.PassageId) ||
                p.Status is not ("completed" or "needs_review") ||
                p.Facts is null || p.Facts.Any(f => !ValidFact(f, byId[p.PassageId])) ||
                (p.ReviewCandidates is { Count: > 0 } &&
                    (p.Status != "needs_review" || p.ReviewCandidates.Any(f => !ValidFact(f, byId[p.PassageId]))))) ||
            value.Passages.Select(p => p.PassageId).Distinct(StringComparer.Ordinal).Count() != value.Passages.Count)
            throw new IOException("Knowledge má neplatný formát alebo odkazy na zdroje.");
        return value;
    }

    /// <summary>
    /// Knowledge lives in a knowledge subdirectory of the state directory. The create flag is false
    /// for read-only callers.
    /// </summary>
    private static string DirectoryFor(ProjectPaths paths, bool create = true)
    {
        var directory = Path.Combine(paths.StateDirectory, "knowledge");
        RejectReparse(directory);
        if (create)
            Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Sorts current documents into complete, partial, outdated and missing by scanning every JSON
    /// file. Files that cannot be read or validated are only counted, so one bad file does not stop
    /// the report.
    /// </summary>
    internal static KnowledgeCoverage GetCoverage(ProjectPaths paths, TxtProject project, string projectId)
    {
        var directory = DirectoryFor(paths, false);
        var currentDocuments = project.Documents
            .ToDictionary(d => d.Id, StringComparer.Ordinal);
        var knowledge = new HashSet<string>(StringComparer.Ordinal);
        var partialKnowledge = new HashSet<string>(StringComparer.Ordinal);
        var outdated = new HashSet<string>(StringComparer.Ordinal);
        var unreadable = 0;
        // Without a knowledge directory every document counts as missing and nothing as
        // unreadable.
        if (!Directory.Exists(directory))
        {
            return new(
                currentDocuments.Count,
                0,
                0,
                0,
                currentDocuments.Count,
                0);
        }

        foreach (var path in Directory.EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly))
        {
            try
            {
                RejectReparse(path);
                using var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                var value = JsonSerializer.Deserialize<KnowledgeDocument>(stream, Json);
                // Cheap shape checks run before any project lookup: the hash must be 64 lowercase
                // hex characters and the total must be positive.
                if (value is null ||
                    string.IsNullOrWhiteSpace(value.DocumentId) ||
                    string.IsNullOrWhiteSpace(value.Model) ||
                    value.Sha256.Length != 64 ||
                    !value.Sha256.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f') ||
                    value.TotalPassages <= 0 ||
                    value.Passages is null)
                {
                    throw new IOException("Knowledge má neplatný formát.");
                }
                // Files for documents no longer in the project are ignored and not counted as
                // unreadable.
                if (!currentDocuments.TryGetValue(value.DocumentId, out var currentDocument)) continue;
                // Expected names are computed with the file's own stored hash, so a file written
                // for an older version of the document still matches its name and can be reported
                // as outdated.
                var documentKey = currentDocument with { Sha256 = value.Sha256 };
                var expectedLegacy = FileFor(directory, projectId, documentKey, value.Model, 1);
                var expectedWhole = FileFor(directory, projectId, documentKey, value.Model, 2);
                var wholeFile = string.Equals(
                    path, expectedWhole, StringComparison.OrdinalIgnoreCase);
                // A file must sit at its expected per-passage or whole name and carry the current
                // relative path; otherwise it counts as unreadable.
                if (!wholeFile &&
                    !string.Equals(path, expectedLegacy, StringComparison.OrdinalIgnoreCase) ||
                    value.RelativePath != currentDocument.RelativePath)
                {
                    throw new IOException("Knowledge má neplatnú identitu.");
                }
                if (value.Sha256 != currentDocument.Sha256)
                {
                    outdated.Add(currentDocument.Id);
                    continue;
                }
                var validated = ValidateDocument(
                    value,
                    currentDocument,
                    project.ReadDocument(currentDocument.Id),
                    value.Model);
                if (wholeFile &&
                    (validated.ProcessingMode != "whole_document" ||
                     validated.Passages.Count != validated.TotalPassages))
                {
                    throw new IOException("Celodokumentová knowledge nie je úplná.");
                }
                // A file with zero stored passages adds the document to neither set, so the
                // document ends up missing.
                if (validated.Passages.Count == validated.TotalPassages)
                    knowledge.Add(currentDocument.Id);
                else if (validated.Passages.Count > 0)
                    partialKnowledge.Add(currentDocument.Id);
            }
            catch (FileNotFoundException) { continue; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
            {
                unreadable++;
            }
        }

        // Each document is counted in one category only: complete wins over partial, which wins
        // over outdated. Example: 10 documents with 4 complete, 2 partial and 1 outdated leave 3
        // missing.
        partialKnowledge.ExceptWith(knowledge);
        outdated.ExceptWith(knowledge);
        outdated.ExceptWith(partialKnowledge);
        var missing = currentDocuments.Count - knowledge.Count - partialKnowledge.Count - outdated.Count;
        return new(
            currentDocuments.Count,
            knowledge.Count,
            partialKnowledge.Count,
            outdated.Count,
            missing,
            unreadable);
    }

    /// <summary>
    /// The file name is the lowercase hex SHA-256 of version, project id, document id, document
    /// hash and model name. Any change in these gives a new file, and version 1 and version 2 keep
    /// the two modes apart.
    /// </summary>
    private static string FileFor(string directory, string projectId, ProjectDocument document, string model, int version)
    {
        if (string.IsNullOrWhiteSpace(model) || model.Length > 500) throw new ArgumentException("Chýba názov modelu.");
        var key = $"{version}\n{projectId}\n{document.Id}\n{document.Sha256}\n{model}";
        return Path.Combine(directory, Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key))) + ".json");
    }

    /// <summary>
    /// Writes to a unique temporary file, flushes it to disk and then replaces the target, so
    /// readers see either the old or the new record and never a partial one. The finally block
    /// removes the temporary file if the move fails.
    /// </summary>
    private static void Write(string path, KnowledgeDocument document)
    {
        var directory = Path.GetDirectoryName(path)!;
        RejectReparse(directory);
        RejectReparse(path);
        var temporary = Path.Combine(directory, $"knowledge-{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, document, Json);
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Opens knowledge.lock exclusively, retrying every 40 ms. After 10 seconds the IOException
    /// reaches the caller. Disposing the returned stream releases the lock.
    /// </summary>
    private static FileStream Lock(string directory)
    {
        RejectReparse(directory);
        var path = Path.Combine(directory, "knowledge.lock");
        RejectReparse(path);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < deadline) { Thread.Sleep(40); }
        }
    }

    /// <summary>
    /// Throws when the path is a reparse point such as a symbolic link or junction. A path that
    /// does not exist yet passes.
    /// </summary>
    private static void RejectReparse(string path)
    {
        try
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Knowledge obsahuje presmerovanie.");
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }
}
