/*
 * Plans and runs a question over the selected documents in batches, then merges the batch answers
 * into one result. Plan walks each selected document's passages and groups them, in order, into
 * batches of at most `top` passages that still fit the prompt, numbered per document from 1.
 * RunAsync sends each batch through AskWorkflow.RunAsync with a timing wrapper and renumbers the
 * batch's sources globally as S1, S2 and so on. It rewrites the statement and evidence references
 * to match those new numbers. A batch that throws ModelOutputException is recorded as failed, and
 * its passages are still added as sources. Per-document coverage, a batch report and an overall
 * status are then put together into one AskResult.
 */
namespace LocalArchiveQa;

using System.Diagnostics;

internal static class BatchWorkflow
{
    /// <summary>
    /// Validation runs before any passage is read, and bad input throws ArgumentException.
    /// Documents are visited in project.Documents order, not in selection order.
    /// </summary>
    public static IReadOnlyList<BatchPart> Plan(
        TxtProject project,
        string question,
        IReadOnlyList<SelectedDocument> selection,
        int top,
        CancellationToken ct = default,
        IReadOnlyList<ConversationTurn>? conversation = null)
    {
        AskWorkflow.ValidateQuestion(question);
        if (top is < 1 or > 20) throw new ArgumentException("Počet pasáží na dávku musí byť od 1 do 20.");
        var ids = DocumentFiltering.ValidateSelection(project, selection)
            ?? throw new ArgumentException("Pre dávkové spracovanie označ konkrétne pripravené dokumenty.");
        var parts = new List<BatchPart>();
        foreach (var document in project.Documents.Where(d => ids.Contains(d.Id)))
        {
            var pending = new List<SourcePassage>();
            var number = 0;
            foreach (var passage in project.ReadDocument(document.Id))
            {
                ct.ThrowIfCancellationRequested();
                // The current batch is closed before the new passage is added if it is full or
                // would overflow the prompt. Example: top = 3 and passages A to E all fit, giving
                // [A,B,C] and then [D,E]. The count guard stops an empty batch from being closed.
                if (pending.Count > 0 &&
                    (pending.Count == top ||
                        !AskWorkflow.FitsPrompt(question, [.. pending, passage], conversation)))
                    Flush();
                // This check runs after the flush, so it tests the passage on its own; a passage
                // that cannot fit even alone fails the whole plan.
                if (!AskWorkflow.FitsPrompt(question, [passage], conversation))
                    throw new ArgumentException("Jedna pasáž presahuje limit dávky. Skráť otázku alebo rozdeľ príliš dlhý názov súboru.");
                pending.Add(passage);
            }
            // Closes the last partial batch; a document with no passages adds no batch, because
            // Flush returns on an empty list.
            Flush();

            void Flush()
            {
                if (pending.Count == 0) return;
                // ToArray copies the pending list, so the following Clear does not empty the
                // stored batch.
                parts.Add(new BatchPart(document.Id, ++number, pending.ToArray()));
                pending.Clear();
            }
        }
        return parts;
    }

    public static async Task<AskResult> RunAsync(
        TxtProject project,
        string projectId,
        string question,
        ILocalModel model,
        int top,
        IReadOnlyList<SelectedDocument> selection,
        CancellationToken ct,
        Action<string>? progress = null,
        double scanMilliseconds = 0,
        IReadOnlyList<ConversationTurn>? conversation = null)
    {
        var timer = Stopwatch.StartNew();
        // Planning finishes before any model call, so validation errors surface first;
        // selectionMilliseconds covers planning only.
        var plan = Plan(project, question, selection, top, ct, conversation);
        var selectionMilliseconds = timer.Elapsed.TotalMilliseconds;
        var selectedIds = selection.Select(d => d.Id).ToHashSet(StringComparer.Ordinal);
        var documents = project.Documents.Where(d => selectedIds.Contains(d.Id)).ToArray();
        var statements = new List<AskStatement>();
        var sources = new List<AskSource>();
        var parts = new List<BatchPartResult>();
        var calls = new List<ModelCallTiming>();
        var rejected = 0;
        for (var index = 0; index < plan.Count; index++)
        {
            ct.ThrowIfCancellationRequested();
            var part = plan[index];
            // Only passages from completed batches are counted, so failed batches never advance
            // the passage total.
            var label = $"Dávka {index + 1}/{plan.Count} · dokončené pasáže {parts.Where(p => p.Status == "completed").Sum(p => p.PassageIds.Count)}/{plan.Sum(p => p.Passages.Count)}";
            progress?.Invoke(label);
            // Model messages starting with "Generovanie" are shown as generation, and all others
            // as the support check.
            var meter = new MeasuredLocalModel(model, message =>
                progress?.Invoke(label + " · " + (message.StartsWith("Generovanie", StringComparison.Ordinal)
                    ? "generovanie zistení…" : "kontrola opory…")));
            try
            {
                var result = await AskWorkflow.RunAsync(
                    project, projectId, question, model, top, ct, null, 0, selection, part.Passages, meter, conversation);
                // Numbering continues from the merged list. Example: with 4 sources so far and 2
                // from this batch, they become S5 and S6. Every source id the statements cite must
                // appear among this batch's sources for the lookups to work.
                var aliases = result.Sources
                    .Select((s, i) => (Original: s.Id, New: $"S{sources.Count + i + 1}"))
                    .ToDictionary(pair => pair.Original, pair => pair.New);
                sources.AddRange(result.Sources.Select(s => s with { Id = aliases[s.Id] }));
                statements.AddRange(result.Statements.Select(s => s with
                {
                    SourceIds = s.SourceIds.Select(id => aliases[id]).ToArray(),
                    Evidence = s.Evidence?.Select(e => e with { SourceId = aliases[e.SourceId] }).ToArray()
                }));
                parts.Add(new BatchPartResult(part.DocumentId, part.Number,
                    part.Passages.Select(p => p.Id).ToArray(), "completed", result.Statements.Count));
                rejected += result.RejectedStatements;
            }
            catch (ModelOutputException)
            {
                // The failed batch adds no statements, but its passages are still listed as
                // sources, with false as the last argument.
                parts.Add(new BatchPartResult(part.DocumentId, part.Number,
                    part.Passages.Select(p => p.Id).ToArray(), "failed", 0));
                // Single needs exactly one matching document, and the plan draws its ids from the
                // same selection.
                var hash = documents.Single(d => d.Id == part.DocumentId).Sha256;
                foreach (var passage in part.Passages)
                    sources.Add(new AskSource($"S{sources.Count + 1}", passage, hash, false));
            }
            finally
            {
                // Timings are kept even when the batch failed.
                calls.AddRange(meter.Calls);
            }
        }
        ct.ThrowIfCancellationRequested();
        // A document counts as incomplete if any of its passages were in a failed batch. It is
        // read again to get its total passage count.
        var coverage = documents.Select(document =>
        {
            var completed = parts.Where(p => p.DocumentId == document.Id && p.Status == "completed")
                .Sum(p => p.PassageIds.Count);
            var failed = parts.Where(p => p.DocumentId == document.Id && p.Status == "failed")
                .Sum(p => p.PassageIds.Count);
            return new BatchDocumentCoverage(document.Id, document.RelativePath,
                project.ReadDocument(document.Id).Count, completed, failed,
                parts.Where(p => p.DocumentId == document.Id).Sum(p => p.StatementCount),
                failed == 0 ? "completed" : "incomplete");
        }).ToArray();
        var failedParts = parts.Count(p => p.Status == "failed");
        var batches = new BatchReport(plan.Count, parts.Count - failedParts,
            failedParts, failedParts == 0, coverage, parts);
        progress?.Invoke($"Dokončené dávky {batches.CompletedBatches}/{batches.TotalBatches}; pripravujem prehľad dokumentov…");
        // Status order: any failed batch gives batch_incomplete, then any rejected statement gives
        // needs_review, then any statement gives answered, and otherwise no_supported_answer.
        return new AskResult(projectId, DateTime.UtcNow, question, model.ModelName, calls.Count > 0,
            failedParts > 0 ? "batch_incomplete" : rejected > 0 ? "needs_review" :
            statements.Count > 0 ? "answered" : "no_supported_answer",
            "batch_selected_documents",
            new AskCoverage(project.Files.Count, project.Documents.Count,
                project.Files.Count(f => f.Status == ProjectFileStatus.PendingExtraction && f.TextStatus != "ArchiveReady"),
                project.Files.Count(f => f.Status is not (ProjectFileStatus.Pending or ProjectFileStatus.Supported)),
                project.ScanIssues.Count == 0 && project.Files.All(f => f.Status != ProjectFileStatus.SkippedLink),
                project.PassageCount, plan.Sum(p => p.Passages.Count), sources.Count,
                sources.Select(s => s.Passage.DocumentId).Distinct().Count(),
                calls.Where(c => c.Stage == "generation").Sum(c => c.PromptBytes),
                failedParts > 0), statements, sources, rejected,
            new AskPerformance(scanMilliseconds, selectionMilliseconds,
                calls.Where(c => c.Stage == "generation").Sum(c => c.Milliseconds),
                calls.Where(c => c.Stage == "review").Sum(c => c.Milliseconds), timer.Elapsed.TotalMilliseconds + scanMilliseconds, calls),
            documents, batches);
    }
}
