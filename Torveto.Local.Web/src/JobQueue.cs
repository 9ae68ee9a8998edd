/*
 * Admits, runs and tracks background jobs per project (document preparation, questions to a local
 * model, knowledge building and content research), plus inline cloud questions and project-state
 * changes. Every admission and state change takes the gate lock and calls RequireIdle, so a
 * project never has more than one unfinished job, initialization or cloud question at a time. The
 * code caps unfinished jobs at eight and prunes finished ones once the dictionary passes
 * sixty-four. Admitted jobs run on the thread pool, where the preparation semaphore serializes
 * preparation and the gpu semaphore serializes local-model work. Each run uses a token linked to
 * the job's cancellation, application shutdown and a four-hour limit. Outcomes, including partial
 * results read back after a cancellation or failure, are recorded on the AskJob.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;

sealed partial class JobQueue(LocalStore store, ChatStore chats,
    Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime,
    Microsoft.Extensions.Logging.ILogger<JobQueue>? logger = null,
    WindowsOllamaSettings? ollama = null)
{
    /// <summary>
    /// These fields shadow the primary-constructor parameters of the same names, and every member
    /// below uses these copies.
    /// </summary>
    private LocalStore store = store;
    private ChatStore chats = chats;
    private Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime = lifetime;
    private Microsoft.Extensions.Logging.ILogger<JobQueue>? logger = logger;
    /// <summary>
    /// Null when no Ollama settings were supplied. CaptureOllama then yields no snapshot, and
    /// clients are built from the model name alone.
    /// </summary>
    private WindowsOllamaSettings? ollama = ollama;
    internal Func<string, ILocalModel>? ChatModelFactory { get; init; }
    /// <summary>
    /// Returns null whenever no settings object exists, and otherwise the snapshot for the given
    /// revision. Callers take it once per admission and carry it into the job, so the run uses the
    /// same settings that were checked.
    /// </summary>
    private WindowsOllamaSettings.Snapshot? CaptureOllama(long? revision) =>
        ollama?.CaptureForInference(revision);
    /// <summary>
    /// Yields a disposable usage only when a snapshot exists and null otherwise, so callers can
    /// hand the result to using without a null check.
    /// </summary>
    private IDisposable? UseOllama(
        WindowsOllamaSettings.Snapshot? snapshot,
        string? model) =>
        snapshot is null ? null : ollama!.Use(snapshot, model);
    /// <summary>
    /// Without a snapshot the client is built from the model name alone. With one, the connection
    /// comes from the snapshot's RequireConnection.
    /// </summary>
    private static OllamaClient CreateOllama(
        string model,
        WindowsOllamaSettings.Snapshot? snapshot) =>
        snapshot is null
            ? new OllamaClient(model)
            : new OllamaClient(snapshot.RequireConnection(), model);
    /// <summary>
    /// Registers an admitted job and starts its run on the thread pool, holding the Ollama usage
    /// for the run's whole lifetime. Callers hold the gate lock, so prepare and the dictionary
    /// insert happen atomically with their checks. prepare runs before the insert, so if it throws
    /// (for example when creating a draft chat fails) the job never becomes visible. On any failure
    /// here the usage is released and the exception rethrown. On success, ownership of the usage
    /// passes to the background task.
    /// </summary>
    private AskJob EnqueueOllamaJob(
        AskJob job,
        WindowsOllamaSettings.Snapshot? profile,
        string? model,
        Func<Task> run,
        Action? prepare = null)
    {
        var usage = UseOllama(profile, model);
        try { prepare?.Invoke(); jobs.Add(job.Id, job); }
        catch { usage?.Dispose(); throw; }
        // The task is not awaited. The using block ends the usage whether run finishes normally or
        // throws.
        _ = Task.Run(async () => { using (usage) await run(); });
        return job;
    }

    /// <summary>
    /// gpu admits one local-model job at a time across all projects; knowledge and local research
    /// wait on it, cloud research does not. preparation admits one document preparation at a time.
    /// Both are awaited inside the run rather than at admission, so a job stays queued until its
    /// turn comes.
    /// </summary>
    private readonly SemaphoreSlim gpu = new(1), preparation = new(1);
    /// <summary>
    /// Guards jobs, initializingProjects and cloudProjects. Every read or write of them below
    /// happens while holding it, and RequireIdle assumes the caller already does.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Holds all jobs keyed by id, finished ones included, so clients can poll results after
    /// completion. Admission paths remove the first finished entries enumerated once the count
    /// passes 64, and dispose their cancellation sources.
    /// </summary>
    private readonly Dictionary<string, AskJob> jobs = [];
    /// <summary>
    /// Projects whose documents are being prepared or initialized. Membership blocks questions,
    /// knowledge, research and every mutation guarded by RequireIdle.
    /// </summary>
    private readonly HashSet<string> initializingProjects = new(StringComparer.Ordinal);
    /// <summary>
    /// Projects with a cloud question in flight through RunCloudAsync. The set is capped at eight,
    /// and these questions never appear in jobs.
    /// </summary>
    private readonly HashSet<string> cloudProjects = new(StringComparer.Ordinal);
    public bool IsInitializing(string projectId) { lock (gate) return initializingProjects.Contains(projectId); }

    /// <summary>
    /// Throws KeyNotFoundException both for an unknown id and for a job that belongs to another
    /// project, so a job is reachable only through its own project.
    /// </summary>
    public AskJob Get(string projectId, string id) { lock (gate) return jobs.TryGetValue(id, out var job) && job.ProjectId == projectId ? job : throw new KeyNotFoundException(); }

    /// <summary>
    /// Returns what Snapshot produces for each unfinished job of the project, evaluated while the
    /// lock is held.
    /// </summary>
    public object[] Active(string projectId) { lock (gate) return [.. jobs.Values.Where(j => j.ProjectId == projectId && !j.Finished).Select(j => j.Snapshot())]; }
    /// <summary>
    /// The looked-up project is discarded; the lookup runs only for its own checks, before the idle
    /// check and the archive.
    /// </summary>
    public WebProject ArchiveProject(string projectId) { lock (gate) { store.Get(projectId); RequireIdle(projectId); return store.Archive(projectId); } }
    /// <summary>
    /// Behaves exactly like ChangeProjectMode; both names share one code path.
    /// </summary>
    public WebProject RaiseProjectMode(
        string projectId, int mode, bool cloudConsent = false, Guid? confirmedBy = null) =>
        ChangeProjectMode(projectId, mode, cloudConsent, confirmedBy);
    /// <summary>
    /// The mode change is refused while any job, initialization or cloud question of the project is
    /// active. Check and change happen in one lock hold, so no job can be admitted between them.
    /// </summary>
    public WebProject ChangeProjectMode(
        string projectId, int mode, bool cloudConsent = false, Guid? confirmedBy = null)
    { lock (gate) { RequireIdle(projectId); return store.ChangeMode(projectId, mode, cloudConsent, confirmedBy); } }

    /// <summary>
    /// Requires an idle project and a cloud model before storing the history code, with both checks
    /// and the write in one lock hold.
    /// </summary>
    public WebProject SetCloudHistoryProject(string projectId, string code)
    { lock (gate) { RequireIdle(projectId); LocalStore.RequireCloudModel(store.Get(projectId)); return store.SetCloudHistoryProject(projectId, code); } }

    /// <summary>
    /// Idempotent for a project that is already bound. When a binding exists, RequireCloudBinding
    /// checks it against the requested owner and backend origin, and the current project is
    /// returned with no rebinding and no idle check. Only a first binding requires the project to
    /// be idle.
    /// </summary>
    internal WebProject BindCloudHistory(WebProject project, ProjectCloudBinding binding)
    {
        lock (gate)
        {
            var current = store.Get(project.Id);
            if (current.CloudBinding is not null)
            {
                LocalStore.RequireCloudBinding(
                    current,
                    binding.OwnerId,
                    new Uri(binding.BackendOrigin));
                return current;
            }
            RequireIdle(project.Id);
            return store.BindVerifiedCloudProject(project, binding);
        }
    }

    /// <summary>
    /// Runs a cloud question inline rather than as a queued job. Admission under the lock checks
    /// the cloud model and idleness, then claims the project's entry in cloudProjects. That entry
    /// limits concurrent cloud questions to eight across projects and makes RequireIdle reject
    /// other work on this project. The finally block always releases the entry, even when action
    /// throws or is cancelled.
    /// </summary>
    public async Task<T> RunCloudAsync<T>(
        string projectId, Func<WebProject, CancellationToken, Task<T>> action,
        CancellationToken cancellationToken)
    {
        // Checking cancellation before the lock means an already cancelled request never claims a
        // cloud slot.
        cancellationToken.ThrowIfCancellationRequested();
        WebProject project;
        lock (gate)
        {
            project = store.Get(projectId);
            LocalStore.RequireCloudModel(project);
            RequireIdle(projectId);
            // Example: with eight other projects already asking, a ninth is refused. The same
            // project cannot reach this check twice, because RequireIdle already rejects it.
            if (cloudProjects.Count >= 8)
                throw new InvalidOperationException(
                    "Prebieha príliš veľa cloudových otázok. Počkaj na dokončenie.");
            cloudProjects.Add(projectId);
        }
        try
        {
            // Linking to ApplicationStopping lets host shutdown cancel the action, not only the
            // caller's token.
            using var cancellation =
                CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken, lifetime.ApplicationStopping);
            // Stops a cancellation that arrived between admission and linking before action is
            // ever invoked.
            cancellation.Token.ThrowIfCancellationRequested();
            return await action(project, cancellation.Token);
        }
        finally { lock (gate) cloudProjects.Remove(projectId); }
    }

    /// <summary>
    /// Previewing and changing the source folder both require an idle project, so no job reads
    /// documents while the comparison or the switch happens.
    /// </summary>
    public SourceComparison PreviewSource(string projectId, string folder)
    { lock (gate) { RequireIdle(projectId); return store.PreviewSource(projectId, folder); } }
    /// <summary>
    /// The fingerprint goes to the store together with the folder, after the idle check in the same
    /// lock hold.
    /// </summary>
    public WebProject ChangeSource(string projectId, string folder, string fingerprint)
    { lock (gate) { RequireIdle(projectId); return store.ChangeSource(projectId, folder, fingerprint); } }
    /// <summary>
    /// Callers must hold gate. Throws if the project has a cloud question in flight, is being
    /// initialized or prepared, or owns any unfinished job. Finished jobs never count, so results
    /// kept for polling do not block new work.
    /// </summary>
    private void RequireIdle(string projectId)
    {
        if (cloudProjects.Contains(projectId))
            throw new InvalidOperationException(
                "Projekt spracúva cloudovú otázku. Počkaj na dokončenie.");
        if (initializingProjects.Contains(projectId) ||
            jobs.Values.Any(j => j.ProjectId == projectId && !j.Finished))
            throw new InvalidOperationException("Projekt spracúva úlohu. Počkaj na dokončenie alebo ju zastav.");
    }
    /// <summary>
    /// Detaching is refused while any work on the project is active.
    /// </summary>
    public void DetachProject(string projectId) { lock (gate) { RequireIdle(projectId); store.Detach(projectId); } }
    /// <summary>
    /// After the idle check no job of the project is unfinished, so every listed job is a finished
    /// one kept for polling. Chats are purged first, then those jobs are removed and their
    /// cancellation sources disposed; if the chat purge throws, the jobs stay.
    /// </summary>
    public void PurgeProject(string projectId) { lock (gate) { RequireIdle(projectId); chats.PurgeProject(projectId); foreach (var job in jobs.Values.Where(j => j.ProjectId == projectId).ToArray()) { jobs.Remove(job.Id); job.Cancellation.Dispose(); } } }
    /// <summary>
    /// Takes gate so chat creation is serialized with ChangeChatState and with draft-chat creation
    /// in StartCore.
    /// </summary>
    public WebChat CreateChat(string projectId, string title) { lock (gate) return chats.Create(projectId, title); }
    /// <summary>
    /// Refuses any state change while the chat owns an unfinished job. Only the delete action also
    /// drops the chat's finished jobs, and only after chats.ChangeState succeeded, so a failed
    /// delete leaves them pollable.
    /// </summary>
    internal void ChangeChatState(string projectId, string chatId, string action)
    {
        lock (gate)
        {
            if (jobs.Values.Any(job =>
                job.ProjectId == projectId && job.ChatId == chatId && !job.Finished))
                throw new InvalidOperationException(
                    "Chat spracúva otázku. Počkaj na dokončenie alebo ju zastav.");
            chats.ChangeState(projectId, chatId, action);
            if (action != "delete") return;
            foreach (var job in jobs.Values.Where(job =>
                job.ProjectId == projectId && job.ChatId == chatId).ToArray())
            { jobs.Remove(job.Id); job.Cancellation.Dispose(); }
        }
    }
    /// <summary>
    /// Runs initialize on the caller's thread without creating a job. The project is marked
    /// initializing under the lock, initialize then runs outside it so other projects stay
    /// responsive, and the finally block always clears the mark. While marked, RequireIdle and the
    /// admission checks for questions, knowledge and research reject the project.
    /// </summary>
    public T InitializeProject<T>(string projectId, Func<ProjectPaths, T> initialize) { WebProject project; lock (gate) { project = store.Get(projectId); RequireIdle(projectId); initializingProjects.Add(projectId); } try { return initialize(store.PathsFor(project)); } finally { lock (gate) initializingProjects.Remove(projectId); } }
    /// <summary>
    /// Unlike InitializeProject, update runs while gate is held. No job can be admitted to any
    /// project and no project state can change until it returns, so update must stay short.
    /// </summary>
    internal T MutateUserKnowledge<T>(string projectId, Func<ProjectPaths, T> update)
    {
        lock (gate)
        {
            var project = store.Get(projectId); RequireIdle(projectId);
            return update(store.PathsFor(project));
        }
    }
    /// <summary>
    /// Idempotent per project: an unfinished preparation job of the project is returned as is,
    /// before the idle check that it would otherwise fail. Otherwise admission requires an idle
    /// project and fewer than eight unfinished jobs. It then prunes finished jobs beyond 64: with
    /// 70 jobs of which 10 are finished, the first 6 finished ones enumerated are removed. Finally
    /// it queues the job, marks the project initializing in the same lock hold, and starts
    /// RunPreparationAsync.
    /// </summary>
    public AskJob StartPreparation(string projectId) { lock (gate) { var project = store.Get(projectId); var existing = jobs.Values.FirstOrDefault(j => j.ProjectId == projectId && j.Kind == "preparation" && !j.Finished); if (existing is not null) return existing; RequireIdle(projectId); if (jobs.Values.Count(j => !j.Finished) >= 8) throw new InvalidOperationException("Front úloh je plný."); foreach (var old in jobs.Values.Where(j => j.Finished).Take(Math.Max(0, jobs.Count - 64)).ToArray()) { jobs.Remove(old.Id); old.Cancellation.Dispose(); } var job = new AskJob(Guid.NewGuid().ToString("N"), projectId, "Príprava dokumentov", null, "preparation"); job.Update("queued", "Čaká na prípravu dokumentov…"); jobs.Add(job.Id, job); initializingProjects.Add(projectId); _ = Task.Run(() => RunPreparationAsync(job, project)); return job; } }

    /// <summary>
    /// Runs one preparation. The initializing mark set at admission is cleared only in the finally
    /// block, in the same lock hold that records the outcome. Observers therefore never see the job
    /// finished while the project still counts as initializing, or the reverse.
    /// </summary>
    private async Task RunPreparationAsync(AskJob job, WebProject project)
    {
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(job.Cancellation.Token, lifetime.ApplicationStopping);
        try
        {
            // Four hours bounds the whole run, including the wait for the preparation slot. Expiry
            // surfaces as cancellation and is reported as cancelled.
            cancellation.CancelAfter(TimeSpan.FromHours(4));
            bool entered = false; object? result = null;
            string state = "completed";
            string message = "Príprava dokumentov je dokončená. Skontroluj prehľad a prípadné upozornenia.";
            // I/O, access, state and argument failures expose their message to the user, and any
            // other exception gets a generic message. The result stays null unless Prepare
            // returned.
            try
            {
                // entered records whether the semaphore was acquired, so the finally block
                // releases it only then. A cancellation during the wait must not release a slot
                // held by another preparation.
                await preparation.WaitAsync(cancellation.Token); entered = true;
                job.Update("running", "Pripravujem dokumenty…");
                result = Prepare(
                    store.PathsFor(project), cancellation.Token,
                    job.SetPreparationProgress);
                // A stop requested just as Prepare returns is still reported as cancelled, not
                // completed.
                cancellation.Token.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException) { state = "cancelled"; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException) { state = "failed"; message = "Príprava sa nepodarila: " + ex.Message; }
            catch { state = "failed"; message = "Príprava sa nepodarila. Skontroluj zdrojové dokumenty a pracovné úložisko."; }
            finally
            {
                if (entered) preparation.Release();
                lock (gate) { initializingProjects.Remove(project.Id); job.FinishPreparation(state, message, result); }
            }
        }
        finally { cancellation.Dispose(); }
    }

    /// <summary>
    /// Runs the preparation stages in order and reports progress in stage terms.
    /// ProjectInitializer.Initialize reports as archives and TxtProject.Prepare as documents. A
    /// single verifying step with zero counts follows while the prepared project is reopened.
    /// Example: files with status Text and a reason, Text without one, Scan with TextStatus
    /// ArchiveReady, Scan with another TextStatus, and one other status yield partialDocuments 1,
    /// pendingDocuments 1 and failedDocuments 1.
    /// </summary>
    internal static object Prepare(ProjectPaths paths, CancellationToken ct = default,
        Action<PreparationProgress>? progress = null)
    {
        var result = ProjectInitializer.Initialize(
            paths, ct,
            value => progress?.Invoke(new PreparationProgress(
                "archives", value.RelativePath, value.ProcessedArchives,
                value.TotalArchives)));
        var text = TxtProject.Prepare(
            paths, ct,
            value => progress?.Invoke(new PreparationProgress(
                "documents", value.RelativePath, value.ProcessedDocuments,
                value.TotalDocuments)));
        // Cancellation is checked between stages, so a stop request does not start the reopen and
        // status scan.
        ct.ThrowIfCancellationRequested();
        progress?.Invoke(new PreparationProgress("verifying", null, 0, 0));
        // The prepared project is reopened from storage, and the counts below come from this
        // reopened copy rather than from the stage results.
        ProjectMemory.OpenPrepared(paths, out TxtProject project, ct);
        ct.ThrowIfCancellationRequested();
        return new
        {
            report = result,
            readiness = ProjectReadiness.From(
                project,
                ProjectInitializer.GetStatus(paths, ct)),
            preparedDocuments = project.Documents.Count,
            partialDocuments = project.Files.Count(file =>
                file.Status == ProjectFileStatus.Text &&
                !string.IsNullOrWhiteSpace(file.Reason)),
            pendingDocuments = project.Files.Count(file =>
                file.Status == ProjectFileStatus.Scan &&
                file.TextStatus is not ("ArchiveReady" or "ArchiveFailed")),
            failedDocuments = project.Files.Count(file =>
                file.Status is not ProjectFileStatus.Text and not ProjectFileStatus.Scan),
            scanIssues = project.ScanIssues,
            preparationIssues = text.PreparationIssues
        };
    }

    /// <summary>
    /// Starts the first question of a new chat whose id the client generated. The request content
    /// is hashed, so a repeated submission for the same chat id returns the existing job while a
    /// different submission under that id is refused. Timeline resolution reads project files
    /// outside the lock. StartCore repeats the duplicate check under the lock before creating the
    /// chat, so two racing submissions still yield one job.
    /// </summary>
    public AskJob StartDraft(
        WebProject project, AskRequest request, long? ollamaRevision = null,
        IReadOnlyDictionary<string, DateOnly?>? essRegistrations = null,
        CancellationToken ct = default)
    {
        // The passed project is replaced by the stored one, so the model check uses current
        // settings rather than whatever the caller loaded.
        project = store.Get(project.Id);
        LocalStore.RequireLocalModel(project);
        // The id must be 32 hex digits in N format, not the empty Guid, and lower case. An
        // upper-case id parses but differs from ToString("N"), so it is rejected.
        if (!Guid.TryParseExact(request.ChatId, "N", out var draftChatId)
            || draftChatId == Guid.Empty
            || request.ChatId != draftChatId.ToString("N"))
            throw new ArgumentException("Neplatné ID nového chatu.");
        AskWorkflow.ValidateQuestion(request.Question);
        // SHA-256 over the JSON of the fields that shape the answer, as lower-case hex. ChatId is
        // left out because ExistingDraftJob already matches on it.
        var draftFingerprint = Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(
                JsonSerializer.SerializeToUtf8Bytes(new
                {
                    request.Question, request.Model, request.Top, request.Mode,
                    request.Documents, request.Timeline, request.Knowledge
                })));
        // An early duplicate check, so a retried request skips timeline resolution.
        lock (gate)
        {
            if (ExistingDraftJob(project.Id, request.ChatId, draftFingerprint)
                is { } existing)
                return existing;
        }
        var selection = request.Documents;
        QueuedTimeline? timelineQuestion = null;
        // A knowledge question needs search mode, a model and no timeline selection.
        if (request.Knowledge is not null &&
            (request.Timeline is not null || request.Mode != "search" ||
             string.IsNullOrWhiteSpace(request.Model)))
            throw new ArgumentException(
                "Na otázku k poznatkom vyber lokálny model a bežné vyhľadávanie. " +
                "Výber poznatkov je samostatný od otázky z časovej osi.");
        if (request.Timeline is { } timeline)
        {
            if (request.Mode != "search" || string.IsNullOrWhiteSpace(request.Model))
                throw new ArgumentException(
                    "Na otázku z časovej osi vyber lokálny model a bežné vyhľadávanie.");
            // An explicit document selection must equal the timeline's selection, in the same
            // order. The timeline's list then becomes the question's scope even when no selection
            // was given.
            if (selection is not null &&
                (timeline.Documents is null || !selection.SequenceEqual(timeline.Documents)))
                throw new ArgumentException(
                    "Rozsah otázky musí zodpovedať výberu na časovej osi.");
            selection = timeline.Documents;
            timelineQuestion = new(timeline, essRegistrations);
            // The resolved events are discarded here. The call runs with the caller's token so
            // that its exceptions reject the request before admission.
            ResolveTimelineQuestions(project, timelineQuestion, ct);
        }
        // The draft's chat id is passed as draftChatId, both as the chat to create and as the
        // duplicate key. chatId stays null because that chat does not exist yet.
        return StartCore(
            project, request.Question, request.Model, request.Top, selection,
            request.Mode, null, request.ChatId, draftFingerprint, ollamaRevision,
            timelineQuestion, request.Knowledge, ct);
    }

    /// <summary>
    /// Carries the timeline selection and the EssRegistrations dates from admission into the job
    /// run.
    /// </summary>
    private sealed record QueuedTimeline(
        TimelineAskSelection Selection,
        IReadOnlyDictionary<string, DateOnly?>? EssRegistrations);

    /// <summary>
    /// Requires an existing source folder, then attaches the registrations to the project paths and
    /// resolves the selection to research timeline events.
    /// </summary>
    private ResearchTimelineEvent[] ResolveTimelineQuestions(
        WebProject project, QueuedTimeline request, CancellationToken ct)
    {
        var paths = store.PathsFor(project);
        if (!Directory.Exists(paths.SourceRoot))
            throw new InvalidOperationException(
                "Na otázku z časovej osi pripoj zdrojový priečinok projektu.");
        paths.EssRegistrations = request.EssRegistrations;
        return ResearchWorkflow.ResolveTimelineQuestions(
            paths, request.Selection, ct);
    }

    /// <summary>
    /// Callers hold gate. Matches finished as well as unfinished jobs for the chat, so a retry
    /// after completion still returns the original job. A match with another fingerprint throws,
    /// and SingleOrDefault also throws if more than one fingerprinted job exists for the chat.
    /// </summary>
    private AskJob? ExistingDraftJob(string projectId, string chatId, string fingerprint)
    {
        var existing = jobs.Values.SingleOrDefault(job =>
            job.ProjectId == projectId && job.ChatId == chatId &&
            job.RequestFingerprint is not null);
        if (existing is null) return null;
        if (existing.RequestFingerprint != fingerprint)
            throw new InvalidOperationException(
                "Táto otázka už bola odoslaná s inými údajmi. Obnov chat a skontroluj výsledok.");
        return existing;
    }

    /// <summary>
    /// Entry point for questions outside a draft, with no duplicate detection. A given chatId names
    /// an existing writable chat, and that chat's own selection overrides documents.
    /// </summary>
    public AskJob Start(
        WebProject project, string question, string? modelName, int top,
        IReadOnlyList<SelectedDocument>? documents = null,
        string mode = "search", string? chatId = null,
        long? ollamaRevision = null)
    {
        return StartCore(
            project, question, modelName, top, documents, mode, chatId,
            null, null, ollamaRevision, null);
    }

    /// <summary>
    /// Admits a question in two passes. The first runs without the lock and does the slow checks:
    /// initialization status, mode and range rules, model construction, and opening the prepared
    /// project to validate the selection, plan a batch or confirm a metadata answer. The second
    /// runs under the lock and repeats every check that other requests can change meanwhile,
    /// resolves selected user facts, then enqueues. Without the second pass, a mode switch or
    /// preparation started during the first could admit a job against stale state.
    /// </summary>
    private AskJob StartCore(
        WebProject project, string question, string? modelName, int top,
        IReadOnlyList<SelectedDocument>? documents, string mode,
        string? chatId, string? draftChatId, string? draftFingerprint,
        long? ollamaRevision, QueuedTimeline? timelineQuestion,
        UserKnowledgeAskSelection? knowledgeQuestion = null,
        CancellationToken admissionCancellation = default)
    {
        LocalStore.RequireLocalModel(project);
        // A cheap early rejection; the same check is repeated under the lock below.
        lock (gate) if (initializingProjects.Contains(project.Id)) throw new InvalidOperationException("Projekt sa inicializuje. Počkaj na dokončenie.");
        if (!ProjectInitializer.GetStatus(store.PathsFor(project)).Initialized)
            throw new InvalidOperationException("Projekt najprv inicializuj alebo znovu inicializuj dokumenty.");
        AskWorkflow.ValidateQuestion(question);
        if (mode is not ("search" or "batch" or "whole"))
            throw new ArgumentException("Neplatný režim spracovania.");
        if (chatId is not null)
        {
            // For an existing chat, its stored documents replace the caller's, so follow-up
            // questions keep the chat's original scope.
            var chat = chats.GetWritable(project.Id, chatId);
            if (chat.OriginMode != project.Mode)
                throw new InvalidOperationException(
                    "Starší lokálny chat zostáva iba na čítanie. " +
                    "Vytvor nový chat pre aktuálny režim.");
            documents = chat.Documents;
        }
        // Batch needs an explicit selection unless the question belongs to a chat or draft. In
        // that case a null selection is expanded to all prepared documents through AllDocuments
        // when the batch is planned.
        if (mode == "batch" && documents is null && chatId is null && draftChatId is null)
            throw new ArgumentException("Pre dávkové spracovanie označ konkrétne pripravené dokumenty.");
        if (mode == "whole" && documents is null)
            throw new ArgumentException("Na zhrnutie alebo porovnanie označ konkrétne pripravené dokumenty.");
        // Example: top 0 or 21 is refused, while 1 through 20 passes.
        if (top is < 1 or > 20) throw new ArgumentException("Počet pasáží musí byť od 1 do 20.");
        var selection = documents?.ToArray();
        bool wantsLocalModel = !string.IsNullOrWhiteSpace(modelName);
        // The Ollama snapshot is captured once here and handed to the run, so the job uses the
        // settings that were checked at admission.
        var requestProfile = wantsLocalModel
            ? CaptureOllama(ollamaRevision)
            : null;
        // With a model, a client is built and disposed at once, so a failure in its construction
        // rejects the request now rather than in the background run. Without a model, only a
        // search-mode question that MetadataAnswerWorkflow.MightAnswer accepts can continue.
        if (wantsLocalModel) { using var _ = CreateOllama(modelName!, requestProfile); }
        else if (mode != "search" ||
            !MetadataAnswerWorkflow.MightAnswer(question))
        {
            throw new ArgumentException(
                "Vyber lokálny model; bez neho možno zodpovedať iba jednoznačné otázky o metadátach.");
        }
        // The prepared project is opened only when there is something to check: an explicit
        // selection, a batch plan or a model-less metadata answer.
        if ((selection is not null || mode == "batch") || !wantsLocalModel)
        {
            var memoryProject = TxtProject.OpenPrepared(store.PathsFor(project));
            DocumentFiltering.ValidateSelection(memoryProject, selection);
            // The batch plan is discarded. Building it with no cancellation and no progress
            // callback is only a check that the question can be batched over the selection.
            if (mode == "batch")
                BatchWorkflow.Plan(
                    memoryProject, question, selection ?? AllDocuments(memoryProject),
                    top, CancellationToken.None, null);
            // Without a model, the metadata answer must resolve now. A null answer rejects the
            // request instead of queuing a job that has nothing to answer with.
            if (!wantsLocalModel &&
                MetadataAnswerWorkflow.TryAnswer(
                    memoryProject, project.Id, question, selection, 0d) is null)
                throw new ArgumentException(
                    "Bez modelu sa nepodarilo jednoznačne určiť dokument alebo " +
                    "dostupný údaj v metadátach. Označ jeden dokument alebo uveď " +
                    "presný názov v úvodzovkách.");
        }
        lock (gate)
        {
            // The checked model may have changed while admission snapshotting ran.
            project = store.Get(project.Id);
            LocalStore.RequireLocalModel(project);
            // A delayed duplicate checkpoint can arrive after this same request
            // already started or completed. Return it before touching mutable
            // conversation or corpus state.
            if (draftChatId is not null &&
                ExistingDraftJob(project.Id, draftChatId, draftFingerprint!) is { } existing)
                return existing;
            // The chat's mode is checked again because the project mode may have changed since the
            // first pass.
            if (chatId is not null && chats.GetWritable(
                project.Id, chatId).OriginMode != project.Mode)
                throw new InvalidOperationException(
                    "Chat nepatrí do aktuálneho režimu projektu.");
            if (initializingProjects.Contains(project.Id))
                throw new InvalidOperationException("Projekt sa inicializuje. Počkaj na dokončenie.");
            if (!ProjectInitializer.GetStatus(store.PathsFor(project)).Initialized)
                throw new InvalidOperationException(
                    "Projekt najprv inicializuj alebo znovu inicializuj dokumenty.");
            // Two limits: at most eight unfinished jobs overall and one unfinished job per
            // project.
            if (jobs.Values.Count(j => !j.Finished) >= 8 ||
                jobs.Values.Any(j => j.ProjectId == project.Id && !j.Finished))
                throw new InvalidOperationException("Projekt už spracúva otázku alebo je front plný.");
            // Facts are resolved and their prompt validated under the lock, against the memory
            // just opened, so the job starts only with facts known to fit. admissionCancellation
            // is the draft request's token.
            if (knowledgeQuestion is not null)
            {
                var memory = ProjectMemory.OpenPrepared(
                    store.PathsFor(project), out var knowledgeProject,
                    admissionCancellation);
                var selectedFacts = UserKnowledgeQuestion.Resolve(
                    ReadUserFactsInScope(project, memory.ProjectId, selection),
                    knowledgeQuestion);
                AskWorkflow.ValidateSelectedUserFactPrompt(
                    knowledgeProject, question, selection, selectedFacts);
                admissionCancellation.ThrowIfCancellationRequested();
            }
            // Pruning runs only after every check has passed, so a refused request never drops
            // finished results.
            foreach (var old in jobs.Values.Where(j => j.Finished).Take(Math.Max(0, jobs.Count - 64)).ToArray()) { jobs.Remove(old.Id); old.Cancellation.Dispose(); }
            // The job's chat id is the existing chat's or the draft's. draftFingerprint is stored
            // so later retries of the draft can find this job.
            var job = new AskJob(Guid.NewGuid().ToString("N"), project.Id, question, chatId ?? draftChatId,
                "question", null, draftFingerprint);
            // For a draft, the chat and its first question are created inside EnqueueOllamaJob
            // before the job is registered. A failed chat creation therefore leaves neither chat
            // nor job behind.
            return EnqueueOllamaJob(
                job, requestProfile, modelName,
                () => RunAsync(
                    job, project, modelName!, top, selection, mode,
                    requestProfile, timelineQuestion, knowledgeQuestion),
                draftChatId is null
                    ? null
                    : () => chats.CreateWithFirstQuestion(
                          project.Id, draftChatId, job.Id, question, selection));
        }
    }

    /// <summary>
    /// Admits a knowledge-building job with the same two-pass pattern as questions. Model
    /// construction, selection validation and the optional whole-document plan run outside the
    /// lock. The lock pass then rechecks model, activity, initialization and queue capacity before
    /// enqueuing. A null selection means every prepared document with its current hash.
    /// </summary>
    public AskJob StartKnowledge(WebProject project, string modelName,
        IReadOnlyList<SelectedDocument>? documents, bool rebuildWhole = false,
        long? ollamaRevision = null)
    {
        LocalStore.RequireLocalModel(project);
        lock (gate) if (initializingProjects.Contains(project.Id)) throw new InvalidOperationException("Projekt sa inicializuje. Počkaj na dokončenie.");
        if (!ProjectInitializer.GetStatus(store.PathsFor(project)).Initialized)
            throw new InvalidOperationException("Projekt najprv inicializuj alebo znovu inicializuj dokumenty.");
        var profile = CaptureOllama(ollamaRevision);
        // Builds and disposes a client only to surface construction failures before admission.
        using (CreateOllama(modelName, profile)) { }
        var initial = TxtProject.OpenPrepared(store.PathsFor(project));
        var explicitSelection = documents?.ToArray();
        DocumentFiltering.ValidateSelection(initial, explicitSelection);
        if (initial.Documents.Count == 0)
            throw new ArgumentException("Projekt nemá dokumenty s pripraveným textom.");
        var selection = explicitSelection ??
            initial.Documents.Select(d => new SelectedDocument(d.Id, d.Sha256)).ToArray();
        KnowledgeRebuildPlan? rebuildPlan = null;
        // In whole-document mode the selection is narrowed to the documents the plan did not skip.
        // Example: of five selected documents, two are marked skipped and three go to the run. If
        // no document is eligible, the request is refused.
        if (rebuildWhole)
        {
            rebuildPlan = KnowledgeWorkflow.PlanWhole(
                store.PathsFor(project), selection, modelName, true);
            if (rebuildPlan.EligibleDocuments == 0)
                throw new ArgumentException(
                    "Žiadny vybraný dokument sa nezmestí do limitu celodokumentového spracovania.");
            var eligible = rebuildPlan.Documents
                .Where(document => document.Status != "skipped")
                .Select(document => document.DocumentId)
                .ToHashSet(StringComparer.Ordinal);
            selection = selection.Where(document => eligible.Contains(document.Id)).ToArray();
        }
        lock (gate)
        {
            // A model dropdown may change while admission snapshots run. Always
            // enqueue with the model and mode checked/recorded under this lock.
            project = store.Get(project.Id);
            LocalStore.RequireLocalModel(project);
            // Initialization, any unfinished job of the project and the eight-job limit are
            // checked again, since they may have changed while the first pass ran without the
            // lock.
            if (initializingProjects.Contains(project.Id) || jobs.Values.Any(j => j.ProjectId == project.Id && !j.Finished))
                throw new InvalidOperationException("Projekt už spracúva otázku, knowledge alebo inicializáciu. Počkaj na dokončenie.");
            if (!ProjectInitializer.GetStatus(store.PathsFor(project)).Initialized)
                throw new InvalidOperationException("Projekt najprv inicializuj alebo znovu inicializuj dokumenty.");
            if (jobs.Values.Count(j => !j.Finished) >= 8) throw new InvalidOperationException("Front úloh je plný.");
            foreach (var old in jobs.Values.Where(j => j.Finished).Take(Math.Max(0, jobs.Count - 64)).ToArray()) { jobs.Remove(old.Id); old.Cancellation.Dispose(); }
            // The whole-document plan (null otherwise) is handed to the job along with a label
            // matching the chosen mode.
            var job = new AskJob(Guid.NewGuid().ToString("N"), project.Id,
                rebuildWhole
                    ? "Prepracovanie dokumentov ako celku"
                    : "Tvorba poznatkov projektu",
                null, "knowledge", rebuildPlan, null);
            return EnqueueOllamaJob(
                job, profile, modelName,
                () => RunKnowledgeAsync(
                    job, project, modelName, selection, rebuildWhole, profile));
        }
    }

    /// <summary>
    /// Runs one knowledge build behind the gpu semaphore, under a token linked to the job,
    /// application shutdown and four hours. Success is recorded through CompleteKnowledge. Every
    /// failure or cancellation goes through Complete, which reads back what was saved so the user
    /// learns about work already persisted. The catch blocks run before the finally block releases
    /// the semaphore, so that read-back also happens while the slot is held.
    /// </summary>
    private async Task RunKnowledgeAsync(
        AskJob job, WebProject project, string modelName,
        IReadOnlyList<SelectedDocument> documents, bool rebuildWhole,
        WindowsOllamaSettings.Snapshot? profile)
    {
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(job.Cancellation.Token, lifetime.ApplicationStopping);
        try
        {
            cancellation.CancelAfter(TimeSpan.FromHours(4));
            bool entered = false;
            try
            {
                await gpu.WaitAsync(cancellation.Token); entered = true;
                job.Update("running", "Pripravujem projektové znalosti…");
                var projectPaths = store.PathsFor(project);
                // The project may have been prepared again while the job waited for the semaphore.
                // A project that is no longer initialized fails the run with a request to
                // initialize it again.
                if (!ProjectInitializer.GetStatus(projectPaths).Initialized)
                    throw new InvalidOperationException("Projekt sa zmenil. Inicializuj ho znovu.");
                // The client is built from the snapshot captured at admission, not from the
                // current settings.
                using var model = CreateOllama(modelName, profile);
                var result = await KnowledgeWorkflow.BuildAsync(
                    projectPaths, documents,
                    model, cancellation.Token,
                    null, job.SetKnowledgeProgress,
                    rebuildWhole, true);
                // A stop requested just as the build returns is reported as cancelled rather than
                // completed.
                cancellation.Token.ThrowIfCancellationRequested();
                job.CompleteKnowledge(result);
            }
            catch (OperationCanceledException) { Complete("cancelled", "Tvorba bola zastavená."); }
            catch (HttpRequestException) { Complete("failed", "Lokálna Ollama je nedostupná."); }
            catch (ModelOutputException) { Complete("failed", "Model nevrátil očakávaný formát."); }
            catch (ArgumentException ex) { Complete("failed", ex.Message); }
            catch (InvalidOperationException ex) { Complete("failed", ex.Message); }
            catch { Complete("failed", "Tvorbu knowledge sa nepodarilo dokončiť."); }
            finally { if (entered) gpu.Release(); }
        }
        finally { cancellation.Dispose(); }

        // BeginKnowledgeSummary marks the job before the saved state is read. A read that throws
        // anything but the three excluded fatal exceptions still finishes the job with a null
        // summary and a note, so the job never stays unfinished.
        void Complete(string state, string text)
        {
            job.BeginKnowledgeSummary();
            try
            {
                var saved = KnowledgeWorkflow.Read(
                    store.PathsFor(project), documents, modelName,
                    rebuildWhole,
                    true);
                job.FinishKnowledge(
                    state, text + " Uložený stav je overený; možno pokračovať.",
                    saved);
            }
            catch (Exception checkException) when (
                checkException is not OutOfMemoryException &&
                checkException is not StackOverflowException &&
                checkException is not AccessViolationException)
            {
                job.FinishKnowledge(
                    state,
                    text + " Súhrn uložených výsledkov sa nepodarilo overiť; " +
                    "obnov projekt a skontroluj zdroje.",
                    null);
            }
        }
    }

    /// <summary>
    /// Maps read failures to InvalidOperationException with a user message. It then checks that the
    /// facts belong to the project id taken from the prepared memory, and returns only the facts
    /// within the document scope.
    /// </summary>
    private IReadOnlyList<UserKnowledgeFactView> ReadUserFactsInScope(
        WebProject project, string projectId,
        IReadOnlyList<SelectedDocument>? documents)
    {
        UserKnowledgeView knowledge;
        try { knowledge = UserKnowledge.Read(store.PathsFor(project)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new InvalidOperationException("Vlastné poznatky sa nepodarilo overiť. Obnov znalostnú bázu a skontroluj pracovné úložisko projektu."); }
        if (knowledge.ProjectId != projectId)
            throw new InvalidOperationException("Poznatky nepatria do aktuálneho projektu.");
        return UserKnowledgeContext.InScope(knowledge, documents);
    }

    /// <summary>
    /// True when any token of the question, as TxtProject.Tokenize produces it, is one of the
    /// listed Slovak or English words for summarizing or comparing. Example: a question whose
    /// tokens include porovnaj matches, while one without any listed word does not.
    /// </summary>
    private static bool RequestsDocumentSynthesis(string question) =>
        TxtProject.Tokenize(question).Any(term => term is
            "zhrn" or "zhrnte" or "zhrnut" or "zhrnutie" or "porovnaj" or "porovnat" or "rozdiely" or
            "suhrn" or "sumar" or "prehlad" or "rozdiel" or
            "compare" or "summary" or "sumarizuj" or "summarize" or "summarise" or "zosumarizuj" or
            "differences" or "porovnajte" or "porovnanie" or "odlisnosti" or "comparison");
    /// <summary>
    /// Returns false when the whole document fits, meaning no more passages than top and a prompt
    /// that FitsPrompt accepts with the question and context. Otherwise it searches the project for
    /// one hit, using the question and chat history as query text and a set holding only this
    /// document id. It returns true when no hit comes back. Example: top 5 and a three-passage
    /// document that fits gives false without searching.
    /// </summary>
    private static bool NeedsDistributedEvidence(
        TxtProject project, string documentId, string question, int top,
        IReadOnlyList<ConversationTurn>? context)
    {
        var passages = project.ReadDocument(documentId);
        if (passages.Count <= top && AskWorkflow.FitsPrompt(question, passages, context)) return false;
        var empty = new HashSet<string>(StringComparer.Ordinal) { documentId };
        var text = question + " " +
            string.Join(" ", (context ?? []).Select(turn => turn.User + " " + turn.Assistant));
        return project.Search(text, 1, null, empty, false, false).Count == 0;
    }

    /// <summary>
    /// Expands a missing selection to every prepared document with its hash. An empty project is
    /// refused, so batch planning never receives an empty selection.
    /// </summary>
    internal static SelectedDocument[] AllDocuments(TxtProject project)
    {
        if (project.Documents.Count == 0)
            throw new ArgumentException("Projekt nemá dokumenty s pripraveným textom.");
        return project.Documents.Select(document =>
            new SelectedDocument(document.Id, document.Sha256)).ToArray();
    }

    /// <summary>
    /// When set, this replaces the Ollama client that research runs would otherwise build for the
    /// given model name.
    /// </summary>
    internal Func<string, ILocalModel>? ResearchModelFactory { get; init; }
    internal Func<string, CancellationToken, Task<OllamaResearchContext>>?
        LocalContextFactory { get; init; }
    /// <summary>
    /// When set, this replaces OpenLongContextModel's whole path, so UseResearchContext is not
    /// applied to the model it returns.
    /// </summary>
    internal Func<OllamaResearchContext, ILocalModel>? LongContextModelFactory { get; init; }
    /// <summary>
    /// The client is disposed if applying the research context throws, since the caller's using
    /// would otherwise never receive it.
    /// </summary>
    private ILocalModel OpenLongContextModel(
        OllamaResearchContext context, WindowsOllamaSettings.Snapshot? profile)
    {
        if (LongContextModelFactory is not null) return LongContextModelFactory(context);
        var model = CreateOllama(context.ModelName, profile);
        try { model.UseResearchContext(context); return model; }
        catch { model.Dispose(); throw; }
    }
    /// <summary>
    /// Builds a research estimate for a local model. Readiness and idleness are checked under the
    /// lock, and the long-context description is read outside it because that read is awaited.
    /// PlanResearch then checks both again under the lock. The Ollama usage is held until the
    /// method returns.
    /// </summary>
    internal async Task<ResearchPlan> PlanLocalResearchAsync(
        string projectId, ResearchRequest request, CancellationToken ct,
        long? ollamaRevision = null)
    {
        var profile = CaptureOllama(ollamaRevision);
        using var usage = UseOllama(profile, request.Model);
        lock (gate)
        {
            RequireResearchReady(projectId, request.Model, profile: profile);
            RequireIdle(projectId);
        }
        // PassagesOnly skips reading the context. Otherwise a null context means whole-document
        // processing was not confirmed.
        OllamaResearchContext? context = request.PassagesOnly
            ? null
            : await ReadLocalContextAsync(request.Model, profile, ct);
        ct.ThrowIfCancellationRequested();
        var plan = PlanResearch(
            projectId, request.Model, request.Documents,
            request.RetryNeedsReview, ct, localContext: context,
            profile: profile);
        // Example: when whole documents were wanted but no context came back, the plan processes
        // passages, and a note explaining this is prepended to its estimate note.
        return context is null && !request.PassagesOnly
            ? plan with
            {
                EstimateNote =
                    "Ollama nepotvrdila kompatibilný kontext pre celé dokumenty. " +
                    "Tento plán použije spracovanie po pasážach. " + plan.EstimateNote
            }
            : plan;
    }
    /// <summary>
    /// Starts a planned local research run. A request identical to an unfinished research job
    /// returns that job before the idle check, which the running job would fail. Otherwise the
    /// context is read again and StartResearch replans and compares against the expected
    /// fingerprint.
    /// </summary>
    internal async Task<AskJob> StartLocalResearchAsync(
        string projectId, ResearchRequest request, CancellationToken ct,
        long? ollamaRevision = null)
    {
        var profile = CaptureOllama(ollamaRevision);
        using var usage = UseOllama(profile, request.Model);
        var identity = ResearchRequestIdentity(
            request.ExpectedPlanFingerprint, request.Model,
            request.RetryNeedsReview, null, request.Documents);
        lock (gate)
        {
            RequireResearchReady(
                projectId, request.Model, profile: profile);
            if (FindResearchJob(projectId, identity) is { } existing) return existing;
            RequireIdle(projectId);
        }
        OllamaResearchContext? context = request.PassagesOnly
            ? null
            : await ReadLocalContextAsync(request.Model, profile, ct);
        ct.ThrowIfCancellationRequested();
        return StartResearch(
            projectId, request.Model, request.Documents,
            request.ExpectedPlanFingerprint, request.RetryNeedsReview,
            localContext: context, ct: ct, profile: profile);
    }
    /// <summary>
    /// Chooses one planner under the lock, with fixed precedence: a whole-input limit first, then a
    /// confirmed local context, then passage planning. StartResearch uses the same precedence, so
    /// when nothing has changed it recomputes the fingerprint produced here.
    /// </summary>
    internal ResearchPlan PlanResearch(
        string projectId, string model, IReadOnlyList<SelectedDocument>? documents,
        bool retryNeedsReview = false, CancellationToken cancellationToken = default,
        bool cloud = false, int? wholeInputLimit = null,
        OllamaResearchContext? localContext = null,
        WindowsOllamaSettings.Snapshot? profile = null)
    {
        lock (gate)
        {
            var project = RequireResearchReady(projectId, model, cloud, profile);
            RequireIdle(projectId);
            if (wholeInputLimit is { } limit)
                return ResearchWorkflow.PlanWhole(
                    store.PathsFor(project), documents, model, limit, retryNeedsReview,
                    cancellationToken);
            if (localContext is not null)
                return ResearchWorkflow.PlanLocalWhole(
                    store.PathsFor(project), documents, localContext,
                    retryNeedsReview, cancellationToken);
            return ResearchWorkflow.Plan(
                store.PathsFor(project), documents, model, retryNeedsReview,
                cancellationToken);
        }
    }

    /// <summary>
    /// Replans under the lock and admits the job only if the new fingerprint equals the one the
    /// user saw. Any change to sources, model or stored profiles since the estimate therefore
    /// forces a new estimate. For cloud runs the cloud plan must also carry the same fingerprint, a
    /// cloud section and a future expiry, and it then replaces the local plan. Planning inside the
    /// lock keeps the check and the enqueue atomic.
    /// </summary>
    internal AskJob StartResearch(
        string projectId, string model, IReadOnlyList<SelectedDocument>? documents,
        string expectedPlanFingerprint, bool retryNeedsReview = false,
        ResearchPlan? cloudPlan = null, Func<ILocalModel>? cloudFactory = null,
        int? wholeInputLimit = null, OllamaResearchContext? localContext = null,
        CancellationToken ct = default,
        WindowsOllamaSettings.Snapshot? profile = null)
    {
        var identity = ResearchRequestIdentity(
            expectedPlanFingerprint, model, retryNeedsReview,
            cloudPlan?.Cloud?.PolicyId, documents);
        lock (gate)
        {
            ct.ThrowIfCancellationRequested();
            var project = RequireResearchReady(
                projectId, model, cloudPlan is not null, profile);
            if (FindResearchJob(projectId, identity) is { } existing) return existing;
            RequireIdle(projectId);
            // ToArray copies the selection, so later changes to the caller's list cannot alter
            // what the plan and the run see.
            var frozenSelection = documents?.ToArray();
            var plan = wholeInputLimit is { } wholeLimit
                ? ResearchWorkflow.PlanWhole(
                    store.PathsFor(project), frozenSelection, model, wholeLimit, retryNeedsReview,
                    ct)
                : localContext is null
                    ? ResearchWorkflow.Plan(
                        store.PathsFor(project), frozenSelection, model, retryNeedsReview, ct)
                    : ResearchWorkflow.PlanLocalWhole(
                        store.PathsFor(project), frozenSelection, localContext!,
                        retryNeedsReview, ct);
            if (plan.Fingerprint != expectedPlanFingerprint)
                throw new InvalidOperationException(
                    "Zdroje, model alebo uložené profily sa zmenili. Obnov odhad rešeršu.");
            if (cloudPlan is not null)
            {
                if (cloudFactory is null || cloudPlan.Cloud is null ||
                    cloudPlan.Cloud.ExpiresUtc <= DateTime.UtcNow ||
                    cloudPlan.Fingerprint != plan.Fingerprint)
                    throw new InvalidOperationException(
                        "Cloudový odhad vypršal. Obnov ho.");
                plan = cloudPlan;
            }
            ct.ThrowIfCancellationRequested();
            // A plan with no remaining units is refused rather than queued.
            if (plan.Units.Count == 0)
                throw new ArgumentException("V tomto pláne nie sú zostávajúce jednotky spracovania.");
            if (jobs.Values.Count(j => !j.Finished) >= 8)
                throw new InvalidOperationException("Front úloh je plný.");
            foreach (var old in jobs.Values.Where(j => j.Finished).Take(Math.Max(0, jobs.Count - 64)).ToArray())
            { jobs.Remove(old.Id); old.Cancellation.Dispose(); }
            // The request identity is stored as the job's RequestFingerprint, which
            // FindResearchJob matches to catch duplicate starts.
            var job = new AskJob(Guid.NewGuid().ToString("N"), projectId,
                "Obsahový rešerš dokumentov", null, "research",
                null, identity);
            job.SetResearchPlan(plan);
            job.Update(
                "queued",
                cloudPlan is null
                    ? "Čaká na lokálny model; plán a odhad boli overené."
                    : "Cloudový plán a odhad boli overené.");
            // The plan's fingerprint travels into the run, where the workflows receive it as the
            // expected fingerprint.
            return EnqueueOllamaJob(
                job, profile, model,
                () => RunResearchAsync(
                    job, project, model, frozenSelection, plan.Fingerprint,
                    retryNeedsReview, cloudFactory, wholeInputLimit,
                    localContext, profile));
        }
    }
    /// <summary>
    /// Only unfinished jobs count, so the same request made after a finished run starts a new job.
    /// </summary>
    private AskJob? FindResearchJob(string projectId, string identity) =>
        jobs.Values.FirstOrDefault(job => job.ProjectId == projectId &&
            job.Kind == "research" && !job.Finished &&
            job.RequestFingerprint == identity);
    /// <summary>
    /// Hashes everything that defines a research request into upper-case hex. Documents are first
    /// sorted by id with ordinal comparison, so the same documents listed in another order produce
    /// the same identity. A null selection stays null and hashes differently from an empty one. A
    /// blank expected fingerprint means no estimate was shown, and it is refused.
    /// </summary>
    private static string ResearchRequestIdentity(
        string? expectedPlanFingerprint, string model, bool retryNeedsReview,
        string? policy, IReadOnlyList<SelectedDocument>? documents)
    {
        if (string.IsNullOrWhiteSpace(expectedPlanFingerprint))
            throw new ArgumentException("Najprv zobraz odhad a plán rešeršu.");
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(new
            {
                expectedPlanFingerprint, model, retryNeedsReview, policy,
                documents = documents?.OrderBy(document => document?.Id,
                    StringComparer.Ordinal).ToArray()
            })));
    }
    /// <summary>
    /// Callers hold gate, since initializingProjects is read. Local runs need a local model and a
    /// client that can be constructed. Cloud runs need a cloud model, a cloud binding and a model
    /// name of 1 to 128 ASCII letters, digits, hyphens, dots or underscores. Example: model-1.2_b
    /// passes, while a name containing a space or a slash is rejected.
    /// </summary>
    private WebProject RequireResearchReady(
        string projectId, string model, bool cloud = false,
        WindowsOllamaSettings.Snapshot? profile = null)
    {
        var project = store.Get(projectId);
        if (cloud) LocalStore.RequireCloudModel(project);
        else LocalStore.RequireLocalModel(project);
        if (cloud)
            LocalStore.RequireCloudBinding(project);
        if (initializingProjects.Contains(projectId) ||
            !ProjectInitializer.GetStatus(store.PathsFor(project)).Initialized)
            throw new InvalidOperationException("Najprv dokonči prípravu dokumentov projektu.");
        if (!cloud) { using var _ = CreateOllama(model, profile); }
        else if (string.IsNullOrWhiteSpace(model) || model.Length > 128 ||
            model.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_'))
            throw new ArgumentException("Neplatný cloudový model rešerše.");
        return project;
    }

    /// <summary>
    /// Executes a research plan; local runs wait for the gpu semaphore and cloud runs do not. With
    /// a local context, an analysis model and reviewModel run the whole-document build. Otherwise
    /// one generation model runs either the whole-input build or the passage build. Every path that
    /// does not succeed goes through Complete, which reports whatever was already saved.
    /// </summary>
    private async Task RunResearchAsync(
        AskJob job, WebProject project, string modelName,
        IReadOnlyList<SelectedDocument> documents, string expectedPlanFingerprint,
        bool retryNeedsReview, Func<ILocalModel>? cloudFactory,
        int? wholeInputLimit, OllamaResearchContext? localContext,
        WindowsOllamaSettings.Snapshot? profile)
    {
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            job.Cancellation.Token, lifetime.ApplicationStopping);
        try
        {
            bool entered = false;
            try
            {
                // The four-hour limit starts before the semaphore wait, so time spent queued
                // counts against it.
                cancellation.CancelAfter(TimeSpan.FromHours(4));
                if (cloudFactory is null)
                {
                    await gpu.WaitAsync(cancellation.Token);
                    entered = true;
                }
                job.Update("running", "Overujem plán obsahového rešeršu…");
                var paths = store.PathsFor(project);
                if (!ProjectInitializer.GetStatus(paths).Initialized)
                    throw new InvalidOperationException(
                        "Dokumenty sa zmenili. Obnov prípravu a plán rešeršu.");
                ResearchResult result;
                if (localContext is not null)
                {
                    // The context is read again at run time and must match the fingerprint it was
                    // planned against. A changed model or context fails the job.
                    var current = await ReadLocalContextAsync(
                        modelName, profile, cancellation.Token);
                    if (current?.Fingerprint != localContext.Fingerprint)
                        throw new InvalidOperationException(
                            "Lokálny model alebo jeho kontext sa zmenil. Obnov odhad rešeršu.");
                    var analysisModel = OpenLongContextModel(localContext, profile);
                    // Each model is disposed at the end of the block only if it implements
                    // IDisposable. Otherwise the as-cast yields null and the using does nothing.
                    using var ownedAnalysisModel = analysisModel as IDisposable;
                    var reviewModel = ResearchModelFactory?.Invoke(modelName)
                        ?? CreateOllama(modelName, profile);
                    using var ownedReviewModel = reviewModel as IDisposable;
                    result = await ResearchWorkflow.BuildLocalWholeAsync(
                        paths, documents, analysisModel, reviewModel, localContext,
                        expectedPlanFingerprint, cancellation.Token, job.SetResearchProgress,
                        retryNeedsReview);
                }
                else
                {
                    // The generation model is chosen in this order: the cloud factory, then
                    // ResearchModelFactory, then an Ollama client built from the admission
                    // snapshot.
                    var generationModel = (cloudFactory?.Invoke() ??
                        ResearchModelFactory?.Invoke(modelName) ?? CreateOllama(modelName, profile));
                    using var ownedGenerationModel = generationModel as IDisposable;
                    result = wholeInputLimit is { } wholeLimit
                        ? await ResearchWorkflow.BuildWholeAsync(
                            paths, documents, generationModel, wholeLimit,
                            expectedPlanFingerprint,
                            cancellation.Token, job.SetResearchProgress, retryNeedsReview)
                        : await ResearchWorkflow.BuildAsync(
                            paths, documents, generationModel, expectedPlanFingerprint,
                            cancellation.Token, null, job.SetResearchProgress,
                            retryNeedsReview);
                    // For local runs the returned result is replaced by the profiles read back
                    // from storage, so the reported result reflects what was persisted.
                    if (cloudFactory is null)
                        result = ResearchWorkflow.ReadProfiles(
                            paths, documents, cancellation.Token);
                }
                cancellation.Token.ThrowIfCancellationRequested();
                job.FinishResearch(
                    "completed",
                    "Obsahové profily boli uložené. Skontroluj citácie a prípadné neúplné výsledky.",
                    result);
            }
            catch (OperationCanceledException) when (
                !cancellation.IsCancellationRequested)
            {
                // This branch handles an OperationCanceledException while the linked source was
                // not cancelled, so neither the user, shutdown nor the four-hour limit stopped the
                // run. It is reported as a timeout failure, and cloud runs also log a warning.
                if (cloudFactory is not null)
                    logger?.LogWarning(
                        "Cloud research job {JobId} for project {ProjectId} timed out waiting for Torveto.",
                        job.Id, job.ProjectId);
                Complete("failed", cloudFactory is null
                    ? "Ollama neodpovedala v časovom limite."
                    : "Server Torveto neodpovedal v časovom limite.");
            }
            catch (OperationCanceledException) { Complete("cancelled", "Rešerš bol zastavený."); }
            catch (HttpRequestException ex) when (cloudFactory is not null)
            {
                // A cloud HttpRequestException without a status code means no HTTP response
                // arrived, so a connection hint replaces the raw message. With a status code, the
                // exception message itself is shown and logged.
                var reason = ex.StatusCode is null
                    ? "Torveto Local nedostal odpoveď zo servera Torveto. Skontroluj pripojenie."
                    : ex.Message;
                logger?.LogWarning(
                    "Cloud research job {JobId} for project {ProjectId} failed: {Reason}",
                    job.Id, job.ProjectId, reason);
                Complete("failed", reason);
            }
            catch (HttpRequestException ex) when (cloudFactory is null) { Complete("failed", ex.Message); }
            catch (ModelOutputException ex) { Complete("failed", localContext is not null ? ex.Message : "Model nevrátil platný obsahový profil. Uložené výsledky zostávajú zachované."); }
            catch (Exception ex) when (
                ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException)
            { Complete("failed", ex.Message); }
            catch { Complete("failed", "Obsahový rešerš sa nepodarilo dokončiť. Obnov prehľad a plán."); }
            finally { if (entered) gpu.Release(); }
        }
        finally { cancellation.Dispose(); }
        // Reads what was saved, best effort and bounded to ten seconds. Whole-input runs read the
        // whole-document results and all other runs read the profiles. A read failure other than
        // the three excluded fatal exceptions only appends a note, so the original cancelled or
        // failed state is still recorded, with a null result.
        void Complete(string state, string message)
        {
            // Cancellation/model failures after earlier unit commits still need
            // the newly persisted summary. If even that best-effort read fails,
            // do not drop the user's distinct cancel/failure outcome.
            ResearchResult? failureResult = null;
            using var resultTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                failureResult = wholeInputLimit is null
                    ? ResearchWorkflow.ReadProfiles(
                        store.PathsFor(project), documents, resultTimeout.Token)
                    : ResearchWorkflow.ReadWhole(
                        store.PathsFor(project), documents, resultTimeout.Token);
            }
            catch (Exception checkException)
                when (checkException is not OutOfMemoryException
                    and not StackOverflowException
                    and not AccessViolationException)
            {
                message += " Uložený súhrn sa nepodarilo overiť; skontroluj zdroje.";
            }
            job.FinishResearch(state, message, failureResult);
        }
    }
}
