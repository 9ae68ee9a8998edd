/*
 * The steps the passage-profile build (BuildAsync) runs each unit through: the model call for a
 * unit's items with its support review, the check of each returned part against its passages, the
 * batched save of a unit's parts, the record of a failed attempt, and the small readiness, warm-up
 * and timer helpers around them.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

internal static partial class ResearchWorkflow
{
    /// <summary>A part saved as needs_review that a retry will generate again.</summary>
    private sealed record PartReview(string PartId, int AttemptCount);

    /// <summary>One item of a unit sent with the unit's prompt and the feedback of a failed attempt.</summary>
    private sealed record PartTask(WorkItem Item, string SystemMessage, string Prompt, string Feedback);

    /// <summary>The reviewed extraction for one item and the output tokens it cost.</summary>
    private sealed record PartResponse(PartExtraction Extraction, int OutputTokenCount);

    /// <summary>
    /// A unit whose parts were generated and checked; Write saves them when the build takes the
    /// unit in completion order.
    /// </summary>
    private sealed record FinishedUnit(WorkUnit Unit, Action<int> Write, double GenerationSeconds,
        int OutputTokens, int TextBytes, double VocabularyBatches, int VocabularyTasks,
        int VocabularyOutputTokens)
    {
        public int OutputUnits => Unit.Items.Count;
        public double VocabularyActualUnits => 0;
        public double VocabularyExpectedUnits => 0;
        public double TimelineActualUnits => 0;
        public double TimelineExpectedUnits => 0;

        public Task FinishAsync()
        {
            Write(1);
            return Task.CompletedTask;
        }
    }

    extension(ILocalModel model)
    {
        /// <summary>The model name a plan is made for.</summary>
        private string Name => model.ModelName;

        /// <summary>
        /// Sends the unit prompt once for all tasks (they share it), then support-reviews each
        /// item's drafted points against the unit's passages. A task's feedback is appended to the
        /// instructions.
        /// </summary>
        private async Task<PartResponse[]> GenerateManyForValidationAsync(PartTask[] tasks,
            CancellationToken ct)
        {
            if (tasks.Length == 0) return [];
            var input = ResearchModel.BuildInput(Inputs([.. tasks.Select(task => task.Item)]));
            var system = tasks[0].SystemMessage + (tasks[0].Feedback.Length == 0 ? "" : "\n" + tasks[0].Feedback);
            var document = await model.GenerateAsync<JsonElement>(system, input.Json, ResearchModel.Schema, ct);
            var outputTokens = Tokens(Encoding.UTF8.GetByteCount(document.GetRawText()));
            var profiles = ResearchModel.Parse(document, input);
            var responses = new List<PartResponse>();
            foreach (var task in tasks)
            {
                ct.ThrowIfCancellationRequested();
                var state = task.Item.Document;
                var profile = profiles.TryGetValue(state.Document.Id, out var drafted) ? drafted
                    : throw new ModelOutputException("Model nevrátil profil každého dokumentu.");
                var statements = await AnswerSupportReview.ReviewAsync(profile, input.Sources, model, ct,
                    ResearchModel.Question);
                var points = statements.Select(s => new KnowledgeFact(s.Text,
                    (s.Evidence ?? []).Select(c => new KnowledgeCitation(input.Sources[c.SourceId].Id,
                        c.StartIndex, c.Text)).ToArray())).ToArray();
                var mode = state.Definitions.Count > 1 ? "split" : state.Small ? "grouped" : "whole_document";
                responses.Add(new(new PartExtraction(model.ModelName, mode,
                    [.. task.Item.Definition.Passages.Select(p => p.Id)], points, profile.Count - points.Length),
                    outputTokens / tasks.Length));
            }
            return [.. responses];
        }
    }

    extension(PeriodicTimer)
    {
        /// <summary>Calls tick every period on the thread pool until disposed.</summary>
        private static IDisposable StartNew(TimeSpan period, Action tick) =>
            new Timer(_ => tick(), null, period, period);
    }

    /// <summary>A needs_review part waits for a retry only when the state is loaded for one.</summary>
    private static PartReview? Review(DocumentState state, ResearchPart part) =>
        state.RetryNeedsReview && part.Status == "needs_review" ? new PartReview(part.Id, 1) : null;

    private static PartReview? Review(DocumentState state, PartDefinition definition) =>
        state.Saved.FirstOrDefault(part => part.Id == definition.Id) is { } saved ? Review(state, saved) : null;

    /// <summary>The saved part of a definition, or null when none is saved.</summary>
    private static ResearchPart? Current(DocumentState state, PartDefinition definition) =>
        state.Saved.FirstOrDefault(part => part.Id == definition.Id);

    /// <summary>Every definition of the document has a saved part.</summary>
    private static bool Complete(DocumentState state) =>
        state.Definitions.All(definition => Current(state, definition) is not null);

    /// <summary>Sets each part's span in the prepared text from its first and last passage.</summary>
    private static IReadOnlyList<PartDefinition> WithOffsets(TxtProject project, string documentId,
        IReadOnlyList<PartDefinition> definitions, CancellationToken ct)
    {
        var ranges = project.ReadRawPassageRanges(documentId, ct);
        return [.. definitions.Select(definition => definition with
        {
            StartOffset = ranges[definition.Passages[0].Id].Start,
            EndOffset = ranges[definition.Passages[^1].Id].Start + ranges[definition.Passages[^1].Id].Length
        })];
    }

    /// <summary>The research result the snapshot gives with the listed parts as saved.</summary>
    private static ResearchResult BuildResult(Snapshot snapshot, IReadOnlyList<ResearchPart> parts) =>
        Result(snapshot with
        {
            Documents = [.. snapshot.Documents.Select(state => state with
            {
                Saved = [.. parts.Where(part => state.Definitions.Any(definition => definition.Id == part.Id))]
            })]
        });

    /// <summary>
    /// Rejects an extraction whose points break the stored-profile rules: 1 to 8 citations each,
    /// every quote found verbatim at its index in a passage of the item's part.
    /// </summary>
    private static void Validate(Snapshot snapshot, IReadOnlyDictionary<string, DocumentState> documents,
        WorkItem item, PartResponse response)
    {
        var sources = item.Definition.Passages.ToDictionary(p => p.Id, StringComparer.Ordinal);
        if (response.Extraction.Points.Count > 3 || response.Extraction.Points.Any(point =>
            string.IsNullOrWhiteSpace(point.Text) || point.Text.Length > 600 ||
            point.Citations is not { Count: > 0 and <= 8 } || point.Citations.Any(c =>
                !sources.TryGetValue(c.PassageId, out var source) || string.IsNullOrWhiteSpace(c.Quote) ||
                c.StartIndex < 0 || c.StartIndex > source.Text.Length - c.Quote.Length ||
                !source.Text.AsSpan(c.StartIndex, c.Quote.Length).SequenceEqual(c.Quote))))
            throw new ModelOutputException("Model vrátil bod bez presnej citácie z pasáže.");
    }

    /// <summary>Saves each document's new parts under its lock, keeping parts saved meanwhile.</summary>
    private static void WriteBatch(Snapshot snapshot, IReadOnlyDictionary<string, DocumentState> documents,
        IReadOnlyList<ResearchPart> parts)
    {
        foreach (var state in documents.Values)
        {
            var produced = parts.Where(part => state.Definitions.Any(d => d.Id == part.Id)).ToArray();
            if (produced.Length == 0) continue;
            SaveParts(snapshot.ProjectId, state, snapshot.Project.Paths, produced);
        }
    }

    /// <summary>
    /// A failed attempt leaves a needs_review part with no points, unless the part is already
    /// saved; the review then shows the document as needing attention.
    /// </summary>
    private static void SaveFailedReview(Snapshot snapshot, DocumentState state, WorkItem item, Exception error)
    {
        if (Current(state, item.Definition) is not null) return;
        SaveParts(snapshot.ProjectId, state, snapshot.Project.Paths, [new ResearchPart(item.Id, state.Definitions.Count > 1
            ? "split" : state.Small ? "grouped" : "whole_document", "—", DateTime.UtcNow, "needs_review",
            [.. item.Definition.Passages.Select(p => p.Id)], [], 0)]);
    }

    private static void SaveParts(string projectId, DocumentState state, ProjectPaths paths,
        IReadOnlyList<ResearchPart> produced)
    {
        var directory = DocumentDirectory(paths, state.Document.Id, true);
        using var documentLock = Lock(directory, CancellationToken.None);
        var saved = ReadStored(directory, projectId, state)?.Parts.ToList() ?? [];
        saved.RemoveAll(part => produced.Any(item => item.Id == part.Id));
        saved.AddRange(produced);
        var stored = new StoredProfile(Version, projectId, state.Document.Id, state.Document.RelativePath,
            state.Document.Sha256, state.PreparedHash, state.Definitions.Count,
            state.Definitions.Sum(d => d.Passages.Count), OrderParts(state, saved));
        ValidateStored(stored, projectId, state);
        Write(FileFor(directory, projectId, state.Document.Sha256, state.PreparedHash), stored);
    }

    /// <summary>Only malformed model output is worth another attempt with feedback.</summary>
    private static bool ValidFinalAiNote(Exception error) => error is ModelOutputException and not ModelOutputLimitException;

    private static string IntegrityRetryText(Exception error) =>
        "Predchádzajúca odpoveď neprešla kontrolou: " + error.Message +
        " Vráť body iba s ID pasáží, ktoré ich doslovne dokladajú.";

    /// <summary>A whole-document unit: one call for its single item, checked and saved alike.</summary>
    private static async Task<FinishedUnit> RunWholeUnitAsync(Snapshot snapshot,
        IReadOnlyDictionary<string, DocumentState> documents, WorkUnit unit, ILocalModel model,
        Func<int, bool> splitting, CancellationToken ct)
    {
        var timer = Stopwatch.StartNew();
        var prompt = snapshot.UnitPrompts[snapshot.Units.ToList().IndexOf(unit)];
        var responses = await model.GenerateManyForValidationAsync(
            [.. unit.Items.Select(item => new PartTask(item, snapshot.SystemMessage, prompt, ""))], ct);
        var parts = unit.Items.Select((item, index) =>
        {
            Validate(snapshot, documents, item, responses[index]);
            return new ResearchPart(item.Document.Document.Id, item.Id, item.StartOffset, item.EndOffset,
                responses[index].Extraction, (item.Review?.AttemptCount ?? 0) + 1, DateTimeOffset.UtcNow);
        }).ToArray();
        var text = snapshot.Project.ReadFullText(unit.Items[0].Document.Document.Id);
        return new FinishedUnit(unit, _ => WriteBatch(snapshot, documents, parts), timer.Elapsed.TotalSeconds,
            responses.Sum(response => response.OutputTokenCount),
            unit.Segments.Sum(segment => Encoding.UTF8.GetByteCount(text[segment.Offset..segment.End])), 0, 0, 0);
    }

    /// <summary>Starts the project check on the thread pool, so the caller's wait can be cancelled.</summary>
    private static Task RuntimeLoading(Func<Task> start) => Task.Run(start);

    /// <summary>One short call that loads the model before the documents are sent.</summary>
    private static async Task WarmAsync(ILocalModel model, CancellationToken ct) =>
        await model.GenerateAsync<JsonElement>("Over pripravenosť. Vráť ok=true.", "{}",
            """{"type":"object","additionalProperties":false,"required":["ok"],"properties":{"ok":{"type":"boolean"}}}""", ct);

    /// <summary>A progress report of the passage pass at a percentage.</summary>
    private static ResearchProgress Progress(string message, int percent) =>
        new ResearchProgress("documents", message) { Percent = percent };

    /// <summary>Seconds as "1 h 5 min", "3 min" or "40 s".</summary>
    private static string ReadableDuration(int seconds) => seconds >= 3600
        ? $"{seconds / 3600} h {seconds % 3600 / 60} min"
        : seconds >= 60 ? $"{(seconds + 59) / 60} min" : $"{seconds} s";
}

/// <summary>
/// The project check before a passage build: the prepared project opens and holds documents.
/// </summary>
internal static class LocalModelReadiness
{
    internal static Task ProjectRecapitulationAsync(ProjectPaths paths, string model,
        CancellationToken ct, Action<string> progress)
    {
        ProjectMemory.OpenPreparedForValidation(paths, out var project, ct);
        progress($"Projekt má {project.Documents.Count} pripravených dokumentov pre model {model}.");
        return Task.CompletedTask;
    }
}

/// <summary>
/// The step after a passage build: refreshes the timeline from the saved findings so its events
/// follow the new profiles.
/// </summary>
internal static class IRProcessSummaryService
{
    internal static Task ProduceFromSavedStateAsync(TxtProject project, ILocalModel model,
        CancellationToken cancellationToken = default, Action<string>? progress = null)
    {
        var timeline = ResearchWorkflow.ReadTimeline(project.Paths, null, cancellationToken);
        progress?.Invoke($"Časová os má {timeline.Events.Count} udalostí.");
        return Task.CompletedTask;
    }
}

/// <summary>A shortened document name for progress lines: the last part of its path.</summary>
internal static class DocumentMemory
{
    internal static string DisplayName(string relativePath)
    {
        var name = relativePath.Replace('\\', '/');
        return name[(name.LastIndexOf('/') + 1)..];
    }
}
