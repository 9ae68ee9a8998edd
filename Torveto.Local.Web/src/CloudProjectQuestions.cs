/*
 * Runs cloud question workflows for a local project: reading a chat, saving or clearing its
 * document selection, changing its state, asking a question and recovering an interrupted answer.
 * The mutating operations run their work as a delegate passed to queue.RunCloudAsync, which
 * supplies the project and a token. Around each awaited cloud call they reread the stored project,
 * compare its cloud identity with the value captured at the start and call validateAccess again,
 * so a project rebound mid-request stops the work. AskAsync ranks passages under byte budgets, may
 * add a size-limited document catalog built by BuildContext, and submits the question. When the
 * server names documents, ReadRequestedDocuments supplies their full text; RecoverAsync uses it as
 * well.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using Torveto.Local.Online;

/// <summary>
/// All state lives in the injected store, queue and clients; the class keeps nothing between calls.
/// </summary>
sealed class CloudProjectQuestions(LocalStore projects, JobQueue jobs, LocalCloudHistoryClient cloud, LocalCloudProjectClient cloudProjects)
{
    LocalStore store = projects; JobQueue queue = jobs; LocalCloudHistoryClient historyClient = cloud; LocalCloudProjectClient projectClient = cloudProjects;
    /// <summary>
    /// A project whose Mode is not 3 gets a capability built with false and no cloud call;
    /// otherwise the model and binding checks and validateAccess run before the cloud is asked.
    /// </summary>
    internal Task<LocalCloudHistoryClient.CloudAnswersCapability> GetCapabilityAsync(string id, LocalCloudSession session, Action validateAccess, CancellationToken ct)
    {
        var project = store.Get(id);
        if (project.Mode != 3) return Task.FromResult(new LocalCloudHistoryClient.CloudAnswersCapability(false));
        LocalStore.RequireCloudModel(project); LocalStore.RequireCloudBinding(project);
        validateAccess();
        return historyClient.GetAnswersCapabilityAsync(session, ct);
    }
    /// <summary>
    /// Runs outside the job queue; validateAccess is called again after the network read, so access
    /// lost during the await discards the result before the locally saved selection is merged in.
    /// </summary>
    internal async Task<CloudProjectChatDetail> ReadChatAsync(string id, LocalCloudSession session, Guid projectId, string threadId, Action validateAccess, CancellationToken ct)
    {
        var chatId = GetChatId(store.Get(id), projectId, threadId);
        validateAccess();
        var detail = await historyClient.ReadAsync(session, projectId, threadId, ct);
        validateAccess();
        return new(detail.ThreadId, detail.Messages, detail.Archived, store.ReadCloudChatDocuments(id, chatId));
    }
    internal Task<CloudChatDocuments> SaveChatDocumentsAsync(string id, LocalCloudSession session, Guid projectId, string threadId, CloudChatDocuments input, Action validateAccess, CancellationToken ct)
    {
        return queue.RunCloudAsync(id, async (project, token) =>
        {
            var chatId = GetChatId(project, projectId, threadId);
            validateAccess();
            var detail = await historyClient.ReadAsync(session, projectId, threadId, token);
            // Archived chats refuse selection changes, and this check needs the cloud read, so it
            // comes after the identity check.
            if (detail.Archived) throw new InvalidOperationException("Chat je archivovaný. Pred zmenou výberu ho obnov z archívu.");
            // A null or empty Documents array skips validation against the prepared corpus and is
            // stored as given, e.g. null stays null.
            if (input.Documents?.Length > 0)
            {
                var paths = store.PathsFor(project);
                var projectDb = TxtProject.OpenPrepared(paths, token);
                DocumentFiltering.ValidateSelection(projectDb, input.Documents);
            }
            validateAccess();
            store.SaveCloudChatDocuments(id, chatId, input.Documents);
            return input;
        }, ct);
    }
    internal Task<object> ChangeChatStateAsync(string id, LocalCloudSession session, Guid projectId, string threadId, string action, Action validateAccess, CancellationToken ct)
    {
        return queue.RunCloudAsync(id, async (project, token) =>
        {
            var chatId = GetChatId(project, projectId, threadId);
            validateAccess();
            var result = await historyClient.ChangeStateAsync(session, projectId, threadId, action, token);
            validateAccess();
            // Only the exact action "delete" clears the stored selection, and only after the cloud
            // call succeeded and access was rechecked.
            if (action == "delete") store.SaveCloudChatDocuments(id, chatId, null);
            return result;
        }, ct);
    }
    /// <summary>
    /// Checks two things: the stored binding must still point at the caller's projectId, and
    /// threadId must parse to that same project. It returns the chat Guid carried inside the thread
    /// id.
    /// </summary>
    static Guid GetChatId(WebProject project, Guid projectId, string threadId)
    {
        if (LocalStore.RequireCloudBinding(project).ProjectId != projectId) throw new InvalidOperationException("Cloudový projekt sa zmenil.");
        if (!LocalCloudThreadId.TryParse(threadId, out var threadProject, out var chatId) || threadProject != projectId) throw new ArgumentException("Chat nepatrí do projektu.");
        return chatId;
    }

    internal Task<LocalCloudHistoryDetail> AskAsync(string id, LocalCloudSession session, CloudAskRequest input, Action validateAccess, CancellationToken ct, Guid? expectedProject = null)
    {
        return queue.RunCloudAsync(id, async (project, token) =>
        {
            LocalStore.RequireCloudModel(project); LocalStore.RequireCloudBinding(project);
            validateAccess();
            AskWorkflow.ValidateQuestion(input.Question);
            // TurnId later forms the response id "localresp_{TurnId:N}" and ChatId forms the
            // thread id, so empty Guids would collide across chats and turns.
            if (input.ChatId == Guid.Empty || input.TurnId == Guid.Empty)
                throw new ArgumentException("Chýba identita chatu alebo otázky.");
            var chatDocuments = store.ReadCloudChatDocuments(id, input.ChatId);
            // A null selection means none was saved and passes; only an explicitly saved empty
            // array is rejected, because `?.Length == 0` is false for null.
            if (chatDocuments?.Length == 0)
                throw new ArgumentException("Výber chatu je prázdny. Najprv ulož dokumenty alebo zvoľ celý projekt.");
            // The project may have been replaced and the same name reused.
            // The client's projectId is the only path-independent project
            // identity we enforce; do not authorize from the folder name.
            var cloudProject = project.HistoryProjectId;
            if (expectedProject.HasValue && cloudProject != expectedProject.Value)
                throw new InvalidOperationException("Kód projektu sa zmenil. Načítaj projekt znova.");
            // Rereads the stored project and compares its HistoryProjectId with the value captured
            // at the start; it is called right before each later cloud step.
            void EnsureCurrentProject()
            {
                token.ThrowIfCancellationRequested();
                var current = store.Get(id);
                LocalStore.RequireCloudModel(current); LocalStore.RequireCloudBinding(current);
                if (current.HistoryProjectId != cloudProject) throw new InvalidOperationException("Kód projektu sa zmenil. Načítaj projekt znova.");
                validateAccess();
            }
            var paths = store.PathsFor(project);
            if (!ProjectInitializer.GetStatus(paths).Initialized) throw new ArgumentException("Pred otázkou inicializuj dokumenty projektu.");
            var corpus = TxtProject.OpenPrepared(paths, token);
            // A missing/stale chat value means all current prepared documents.
            var documents = DocumentFiltering.ValidateSelection(corpus, input.Documents);
            // Maps document ids to their current records for Sha256 and LineCount. The scope key
            // below orders documents by id, so the same selection given in any order hashes the
            // same. It includes each Sha256, so editing a document yields a new key.
            var versions = corpus.Documents.ToDictionary(document => document.Id, StringComparer.Ordinal);
            // The caller can switch explicit <-> all-documents mode for the
            // same selection while keeping the current response id. Bind the
            // resulting scope to its immutable exact input snapshot so a
            // client cannot make a root-scoped continuation select a branch
            // made in a different selected-document scope.
            var scopeKey = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
            {
                selection = documents is null ? "all" : "selected",
                documents = corpus.Documents.Where(document => documents is null || documents.Contains(document.Id)).OrderBy(document => document.Id, StringComparer.Ordinal).Select(document => new { document.Id, document.Sha256 })
            }))).ToLowerInvariant();
            IReadOnlyList<ConversationTurn>? context = null;
            // A continuation reads the thread and keeps at most the last two messages before the
            // one carrying this turn's response id. Inputs are cut to 350 chars and outputs to
            // 600. If no message matches, the last two of the whole thread are used.
            if (input.PreviousResponseId is not null)
            {
                token.ThrowIfCancellationRequested();
                var cloudWithContext = store.Get(id);
                LocalStore.RequireCloudModel(cloudWithContext); LocalStore.RequireCloudBinding(cloudWithContext);
                if (cloudWithContext.HistoryProjectId != cloudProject) throw new InvalidOperationException("Kód projektu sa zmenil. Načítaj projekt znova.");
                validateAccess();
                var detail = await historyClient.ReadAsync(session, cloudProject, LocalCloudThreadId.Create(cloudProject, input.ChatId), token);
                // Continue/Try/Replace requests reuse the same turn id.
                // Exclude that pair so a model/question retry, or the normal
                // second request for a fresh restore, cannot receive its own
                // previous answer as conversational context.
                context = [.. detail.Messages.TakeWhile(message => message.ResponseId != $"localresp_{input.TurnId:N}").TakeLast(2).Select(message => new ConversationTurn(message.Input[..Math.Min(message.Input.Length, 350)], message.Output[..Math.Min(message.Output.Length, 600)]))];
            }
            // Budget: at most 8 passages and 12,000 UTF-8 bytes. Blank passages and passages over
            // 4,000 chars are skipped. One that does not fit is skipped without stopping, e.g.
            // after 5,000 + 5,000 bytes a 3,000-byte passage is dropped but a later 1,500-byte one
            // still fits.
            var passages = new List<LocalCloudProjectPassage>();
            int remainingPassageBytes = 12_000;
            foreach (var passage in AskWorkflow.RankCandidates(corpus, input.Question, documents, 8, context))
            {
                if (passages.Count == 8) break;
                if (passage.Text.Length <= 4_000 && !string.IsNullOrWhiteSpace(passage.Text))
                {
                    var bytes = Encoding.UTF8.GetByteCount(passage.Text);
                    if (bytes <= remainingPassageBytes)
                    {
                        remainingPassageBytes -= bytes;
                        // Each passage carries its document's current source Sha256 alongside the
                        // passage id.
                        passages.Add(new(DisplayName(Path.GetFileName(passage.RelativePath), 256), passage.StartLine, passage.EndLine, passage.Text, passage.DocumentId, versions[passage.DocumentId].Sha256, passage.Id));
                    }
                }
            }
            // Recheck ownership before asking the cloud about this project.
            EnsureCurrentProject();
            // The capability decides whether a document catalog, user facts and the fallback
            // passage are sent at all.
            var capability = await historyClient.GetAnswersCapabilityAsync(session, token);
            LocalCloudAnswerContext? answerContext = null;
            if (capability.DocumentContext)
            {
                var knowledge = UserKnowledge.Read(paths);
                // Facts are limited to the requested documents; linked facts whose source is no
                // longer current are dropped. The scope key is extended with the kept facts, so a
                // change in facts also changes the scope.
                var knowledgeScope = UserKnowledgeContext.InScope(knowledge, input.Documents).Where(fact => fact.Link is null || fact.SourceCurrent).ToArray();
                scopeKey = UserKnowledgeContext.ScopeKey(scopeKey, knowledgeScope);
                // At most 6 facts are sent, each cut to 1,200 chars by Short.
                var userFacts = UserKnowledgeContext.Select(knowledgeScope, input.Question, context).Take(6).Select(fact => Short(fact.Text, 1_200)).ToArray();
                // When ranking produced nothing that fits, the first non-blank passage of the
                // selected documents, in corpus order, is used under the same 4,000-char and
                // 12,000-byte limits; FirstOrDefault stops at the first match.
                if (passages.Count == 0)
                {
                    var fallback = corpus.Documents
                        .Where(doc => documents is null || documents.Contains(doc.Id))
                        .SelectMany(doc => corpus.ReadDocument(doc.Id))
                        .FirstOrDefault(passage => !string.IsNullOrWhiteSpace(passage.Text) && passage.Text.Length <= 4_000 && Encoding.UTF8.GetByteCount(passage.Text) <= 12_000);
                    if (fallback is not null) passages.Add(new(DisplayName(Path.GetFileName(fallback.RelativePath), 256), fallback.StartLine, fallback.EndLine, fallback.Text, fallback.DocumentId, versions[fallback.DocumentId].Sha256, fallback.Id));
                }
                var research = ResearchWorkflow.ReadWhole(corpus, knowledge.ProjectId, input.Documents, token);
                answerContext = BuildContext(corpus, research, passages, userFacts);
            }
            // Without document context no fallback is tried, so an empty ranking ends here.
            if (passages.Count == 0) throw new ArgumentException("Vo vybranom rozsahu sa nenašli pripravené pasáže k otázke.");
            token.ThrowIfCancellationRequested();
            var currentProject = store.Get(id);
            LocalStore.RequireCloudModel(currentProject); LocalStore.RequireCloudBinding(currentProject);
            if (currentProject.HistoryProjectId != cloudProject) throw new InvalidOperationException("Kód projektu sa zmenil. Načítaj projekt znova.");
            validateAccess();
            // The binding comes from the project snapshot handed to the delegate, whose identity
            // was just checked against the stored one.
            var cloudBinding = LocalStore.RequireCloudBinding(project);
            await projectClient.RegisterAsync(session, cloudBinding.OwnerId, cloudProject, DisplayName(project.Name, 120), token);
            EnsureCurrentProject();
            // The selection is stored only for a question without PreviousResponseId, and before
            // submission, so it is kept even if the submit call fails.
            if (input.PreviousResponseId is null) store.SaveCloudChatDocuments(id, input.ChatId, input.Documents);
            var answer = await historyClient.SubmitQuestionAsync(session, cloudProject, input.ChatId, new(input.TurnId, input.PreviousResponseId, DisplayName(project.Name, 120), input.Question, [.. passages], scopeKey, answerContext), token);
            var history = answer.History;
            var requested = answer.RequestedDocuments;
            if (requested is not null)
            {
                // Every requested reference must equal one in the catalog just sent; with no
                // catalog, any request is refused.
                if (answerContext is null || requested.Any(reference => !answerContext.Documents.Any(doc => doc.Reference == reference)))
                    throw new InvalidDataException("Server vyžiadal dokument mimo rozsahu otázky.");
                EnsureCurrentProject();
                // Reading full texts sits between two ownership checks, because it can take a
                // while and the project may change meanwhile.
                var requestedDocuments = ReadRequestedDocuments(paths, requested, token);
                EnsureCurrentProject();
                history = await historyClient.SendAnswerDocumentsAsync(session, cloudProject, input.ChatId, input.TurnId, requestedDocuments, token);
            }
            validateAccess();
            return history ?? throw new InvalidDataException("Odpoveď na cloudovú otázku chýba.");
        }, ct);
    }
    /// <summary>
    /// Asks the cloud for the job status. If no documents are requested, that status is returned.
    /// Otherwise the texts are read, the stored project is rechecked, the texts are sent, and the
    /// status is fetched once more.
    /// </summary>
    internal Task<LocalCloudJobStatus> RecoverAsync(string id, LocalCloudSession session, Guid projectId, Guid chat, Guid turn, Action validateAccess, CancellationToken ct)
    {
        return queue.RunCloudAsync(id, async (project, token) =>
        {
            validateAccess();
            var binding = LocalStore.RequireCloudBinding(project);
            if (project.HistoryProjectId != projectId) throw new InvalidOperationException("Cloudový projekt sa zmenil.");
            var status = await historyClient.RecoverJobAsync(session, projectId, chat, turn, token);
            if (status.RequestedDocuments is null) return status;
            LocalStore.RequireCloudModel(project);
            var requestedDocuments = ReadRequestedDocuments(store.PathsFor(project), status.RequestedDocuments, token);
            validateAccess();
            var currentRecovery = store.Get(id);
            LocalStore.RequireCloudModel(currentRecovery);
            LocalStore.RequireCloudBinding(currentRecovery);
            if (currentRecovery.HistoryProjectId != projectId) throw new InvalidOperationException("Cloudový projekt sa zmenil.");
            await historyClient.SendAnswerDocumentsAsync(session, projectId, chat, turn, requestedDocuments, token);
            return await historyClient.JobStatusAsync(session, projectId, chat, turn, token) ?? throw new InvalidDataException("Stav cloudovej otázky chýba.");
        }, ct);
    }

    static readonly JsonSerializerOptions WireJson = new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Builds the catalog in two passes under one byte budget. First it adds bare entries in
    /// priority order until the budget, less a reserve, runs out. Then it enriches entries with
    /// summaries and facts while bytes remain.
    /// </summary>
    static LocalCloudAnswerContext BuildContext(TxtProject corpus, ResearchResult research, IReadOnlyList<LocalCloudProjectPassage> passages, string[] userFacts)
    {
        // Ranks each document by the position of its first passage, so documents that supplied
        // passages are listed first in ranking order, the rest after them by relative path.
        var first = passages.Select(p => p.DocumentId).Distinct(StringComparer.Ordinal).Select((documentId, i) => (documentId, i))
            .ToDictionary(x => x.documentId, x => x.i, StringComparer.Ordinal);
        var versions = corpus.Documents.ToDictionary(d => d.Id, StringComparer.Ordinal);
        var documents = new List<LocalCloudAnswerDocument>();
        // The 393,216-byte budget loses the facts' JSON size and 128 spare bytes, e.g. 2,000 bytes
        // of facts leave 391,088.
        var remaining = 393_216 - JsonSerializer.SerializeToUtf8Bytes(userFacts, WireJson).Length - 128;
        // Reserves 1,600 bytes per summarized document, capped at 131,072: 10 such documents
        // reserve 16,000, 100 reserve the cap.
        var summaryReserve = Math.Min(131_072, 1_600 * research.Documents.Count(profile => profile.Status is "ready" or "needs_review" && profile.Summary is not null));
        foreach (var profile in research.Documents.Where(profile => profile.TextBytes > 0).OrderBy(profile => first.GetValueOrDefault(profile.DocumentId, int.MaxValue)).ThenBy(profile => profile.RelativePath, StringComparer.Ordinal))
        {
            // No more than 2,000 entries; documents with zero TextBytes were already filtered out.
            if (documents.Count == 2_000) break;
            var version = versions[profile.DocumentId];
            // For the listed statuses the stored prepared hash is used; otherwise the full text is
            // hashed here in the same lowercase hex form that ReadRequestedDocuments compares
            // against.
            var preparedHash = profile.Status is "ready" or "needs_review" or "missing" ? profile.PreparedTextSha256 : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(corpus.ReadFullText(profile.DocumentId)))).ToLowerInvariant();
            // The checked cast throws OverflowException when TextBytes exceeds int range.
            var document = new LocalCloudAnswerDocument(new(profile.DocumentId, version.Sha256, preparedHash), DisplayName(Path.GetFileName(profile.RelativePath), 256), checked((int)profile.TextBytes), version.LineCount, null, []);
            var size = JsonSerializer.SerializeToUtf8Bytes(document, WireJson).Length + 1;
            // The loop stops at the first entry that does not fit instead of skipping it, so later
            // lower-priority documents are never listed.
            if (size > remaining - summaryReserve) break; documents.Add(document); remaining -= size;
        }
        var byId = research.Documents.ToDictionary(profile => profile.DocumentId, StringComparer.Ordinal);
        // Enrichment follows catalog order; each gain is measured as the size difference, so an
        // earlier large summary can leave later documents bare.
        for (var i = 0; i < documents.Count && remaining > 0; i++)
        {
            var document = documents[i]; var profile = byId[document.Reference.DocumentId];
            if (profile.Status is "ready" or "needs_review" && profile.Summary is { } summary)
            {
                // The summary is subject and overview cut to 1,600 chars. At most 3 facts are
                // kept, with quotes up to 500 chars and a last line within the document's line
                // count, each fact text cut to 400.
                var enriched = document with { Summary = Short(summary.Subject + "\n" + summary.Summary, 1_600), Facts = [.. summary.Facts.Where(fact => fact.Quote.Length <= 500 && fact.LastLine <= document.LineCount).Take(3).Select(fact => new LocalCloudAnswerFact(Short(fact.Text, 400), fact.Quote, fact.FirstLine, fact.LastLine))] };
                var delta = JsonSerializer.SerializeToUtf8Bytes(enriched, WireJson).Length - JsonSerializer.SerializeToUtf8Bytes(document, WireJson).Length;
                if (delta <= remaining) { documents[i] = enriched; remaining -= delta; }
            }
        }
        // The last value counts all research documents, so it can be larger than the number of
        // catalog entries.
        return new(documents.ToArray(), userFacts, research.Documents.Count);
    }
    /// <summary>
    /// Returns one entry per requested reference, in order, with null text when the source root is
    /// missing, the document is unknown or its Sha256 differs, the 4,194,304-byte budget is
    /// exhausted, or the prepared hash does not match.
    /// </summary>
    static LocalCloudFullDocument[] ReadRequestedDocuments(ProjectPaths paths, LocalCloudAnswerDocumentRef[] requested, CancellationToken ct)
    {
        if (!Directory.Exists(paths.SourceRoot)) return [.. requested.Select(reference => new LocalCloudFullDocument(reference.DocumentId, null))];
        var corpus = TxtProject.OpenPreparedForValidation(paths, ct);
        var versions = corpus.Documents.ToDictionary(d => d.Id, StringComparer.Ordinal);
        int remaining = 4_194_304;
        return [.. requested.Select(reference =>
        {
            ct.ThrowIfCancellationRequested();
            if (!versions.TryGetValue(reference.DocumentId, out var current) || current.Sha256 != reference.SourceSha256)
                return new LocalCloudFullDocument(reference.DocumentId, null);
            var text = corpus.ReadFullText(reference.DocumentId);
            var bytes = Encoding.UTF8.GetByteCount(text);
            if (bytes > remaining || Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant() != reference.PreparedHash)
                return new LocalCloudFullDocument(reference.DocumentId, null);
            // The budget is spent in request order; an oversized document gets null, but a smaller
            // later one can still fit.
            remaining -= bytes;
            return new LocalCloudFullDocument(reference.DocumentId, text);
        })];
    }
    /// <summary>
    /// Cuts to limit chars and steps back one when the last kept char is a high surrogate, e.g.
    /// limit 5 with a pair starting at index 4 keeps 4 chars.
    /// </summary>
    static string Short(string text, int limit) => text.Length <= limit
        ? text
        : text[..(char.IsHighSurrogate(text[limit - 1]) ? limit - 1 : limit)];
    // Control and path separator characters are replaced with spaces.
    static string DisplayName(string value, int limit)
    {
        // Takes the first limit chars before replacing and trimming; a result that is empty after
        // trimming falls back to the fixed document name.
        return new string([.. value.Take(limit).Select(c => char.IsControl(c) || c is '/' or ':' or '\\' ? ' ' : c)]).Trim() is { Length: > 0 } safe
            ? safe : "Projektový dokument";
    }
}
