/*
 * Registers the service's project routes on the WebApplication. These cover project listing and
 * lifecycle, saved document selections, Ollama status and models, preparation, knowledge review,
 * chats, question jobs, document viewing and original-file streaming. Most handlers resolve the
 * project through LocalStore and derive its storage paths. They then either read the prepared
 * project on the request thread or give long work to JobQueue, whose job Snapshot goes back with
 * 202 Accepted. Handlers that read prepared data call JobQueue.IsInitializing before and after the
 * read and throw InvalidOperationException if initialization is underway, so data read across a
 * reinitialization is not returned. Two optional delegates let the host replace the Ollama status
 * reader and supply the timeline registry.
 */
using Torveto.Local.Pilot;

static class PilotProjectEndpoints
{
    /// <summary>
    /// Both delegates are optional. readOllama replaces the default /api/ollama handler when given.
    /// essTimelineRegistry goes to ResearchEndpoints and is also invoked by the first-question
    /// route, only for requests that carry a Timeline; when it is null, no timeline is passed on.
    /// </summary>
    public static void Map(WebApplication app,
        Func<HttpContext, Task<IResult>>? readOllama = null,
        Func<HttpContext, WebProject, IReadOnlyDictionary<string, DateOnly?>>? essTimelineRegistry = null)
    {
        // These two groups map their own routes on the same app; the timeline registry is shared
        // between ResearchEndpoints and the first-question handler further down.
        UserKnowledgeEndpoints.Map(app);
        ResearchEndpoints.Map(app, essTimelineRegistry);
        // Named document sets are project data, not browser preferences: every
        // client must see the same saved selections for one Core project.
        var selections = app.MapGroup("/api/projects/{id}/document-selections").AddEndpointFilter<ProjectOperationFilter>();
        selections.MapGet("", (string id, LocalStore store) => store.DocumentSelections(id));
        // ExpectedRevision and the request's cancellation token go to SaveSelection unchanged, and
        // whatever it returns is serialized as the response body.
        selections.MapPost("", (string id, SaveDocumentSelection input, LocalStore store,
            CancellationToken ct) => store.SaveSelection(id, input.Name, input.Documents,
            input.ExpectedRevision, ct));
        // Removal is a POST with a body rather than a DELETE, so the name and expected revision
        // travel in JSON; when RemoveSelection returns normally the client gets 204 with no body.
        selections.MapPost("/remove", (string id, RemoveDocumentSelection input, LocalStore store) =>
        {
            store.RemoveSelection(id, input.Name, input.ExpectedRevision);
            return Results.NoContent();
        });
        // The fallback builds a settings snapshot from the environment connection and passes the
        // request's abort token, so the status read stops when the client disconnects.
        app.MapGet("/api/ollama", readOllama ?? (async ctx =>
        {
            // Without an injected reader, read the connection from the environment.
            var snapshot = new WindowsOllamaSettings.Snapshot(
                0,
                OllamaStatus.ReadEnvironment(),
                true);
            return Results.Ok(
                await OllamaStatus.ReadAsync(snapshot, false, null, null, ctx.RequestAborted));
        }));
        app.MapGet("/api/models", async (HttpContext ctx, CancellationToken ct) =>
        {
            try
            {
                // GetService returns null when WindowsOllamaSettings is not registered, and the
                // connection then comes from the environment. When it is registered, its current
                // settings must yield a connection through RequireConnection.
                var settings = ctx.RequestServices.GetService<WindowsOllamaSettings>();
                var connection = settings is null ? OllamaConnection.ReadEnvironment() : settings.Current.RequireConnection();
                // The second catch filter parses as (ex is HttpRequestException or
                // InvalidOperationException or JsonException or OperationCanceledException) &&
                // !ct.IsCancellationRequested. Those four types become a 503 with a fixed message
                // only while the request is still live; once the client has cancelled they
                // propagate. An ArgumentException from either connection path is instead reported
                // with its own message, also as 503.
                return Results.Ok(await OllamaClient.ListLocalModelsAsync(connection, ct));
            }
            catch (ArgumentException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status503ServiceUnavailable);
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException
                or System.Text.Json.JsonException or OperationCanceledException && !ct.IsCancellationRequested)
            {
                // Surface an actionable error instead of an empty list the user
                // cannot distinguish from "no models installed".
                return Results.Json(new
                {
                    error = "Ollama je nedostupná. Skontroluj nastavenú službu a obnov zoznam modelov."
                }, statusCode: StatusCodes.Status503ServiceUnavailable);
            }
        });
        app.MapGet("/api/projects", (LocalStore store) => store.List());
        app.MapGet("/api/projects/archived", (LocalStore store) => store.ListArchived());
        app.MapGet("/api/projects/detached", (LocalStore store) => store.ListDetached());
        // Folder, name and mode from the body go straight to LocalStore.Add, and the value it
        // returns is the response.
        app.MapPost("/api/projects", (OpenProject request, LocalStore store) =>
            store.Add(request.Folder, request.Name, request.Mode));
        // The import handler is bound as a method group, so ASP.NET Core binds its parameters from
        // its own signature.
        app.MapPost("/api/projects/import-zip", ZipProjectImport.HandleAsync);
        app.MapPatch("/api/projects/{id}", (string id, RenameProject request, LocalStore store) =>
            store.Rename(id, request.Name));
        app.MapPost("/api/projects/{id}/mode", (string id, ProjectModeRequest request, JobQueue queue, HttpContext context) =>
        {
            try
            {
                // The actor comes from HttpContext.Items under the ProjectModeActor type key. When
                // nothing has put it there, the cast yields null and a null user id goes to
                // ChangeProjectMode.
                var actor = context.Items[typeof(ProjectModeActor)] as ProjectModeActor;
                // The consent version is compared only when CloudConsent is true. A request that
                // grants consent with any version other than the exact expected string gets 409
                // before the queue is touched; a request without consent skips the check.
                if (request.CloudConsent && request.CloudConsentVersion != LocalStore.CloudConsentPolicyVersion)
                {
                    return Results.Conflict(new { error = "Rozsah cloudového spracovania sa zmenil. Obnov aplikáciu a potvrď aktuálne znenie súhlasu." });
                }
                // InvalidOperationException from the queue becomes 409 and ArgumentException,
                // including its derived types, becomes 400, each with the exception message as the
                // error.
                return Results.Ok(queue.ChangeProjectMode(
                    id,
                    request.Mode,
                    request.CloudConsent,
                    actor?.UserId));
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new { error = ex.Message });
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });
        // Archive, detach, source changes and purge go through JobQueue, while reattach and
        // restore call LocalStore directly.
        app.MapPost("/api/projects/{id}/archive", (string id, JobQueue queue) => queue.ArchiveProject(id));
        app.MapPost("/api/projects/{id}/detach", (string id, JobQueue queue) =>
        {
            queue.DetachProject(id);
            return Results.NoContent();
        });
        app.MapPost("/api/projects/{id}/reattach", (string id, LocalStore store) => store.Reattach(id));
        app.MapPost("/api/projects/{id}/source/preview", (string id, SourcePreviewRequest request, JobQueue queue)
            => queue.PreviewSource(id, request.Folder));
        // The change request carries a Fingerprint alongside the folder, and ChangeSource receives
        // both unchanged.
        app.MapPost("/api/projects/{id}/source", (string id, SourceChangeRequest request, JobQueue queue)
            => queue.ChangeSource(id, request.Folder, request.Fingerprint));
        app.MapPost("/api/projects/{id}/purge", (string id, JobQueue queue) =>
        {
            queue.PurgeProject(id);
            return Results.NoContent();
        });
        app.MapPost("/api/projects/{id}/restore", (string id, LocalStore store) => store.Restore(id));
        app.MapGet("/api/projects/{id}", (string id, LocalStore store) =>
        {
            var project = store.Get(id);
            var paths = store.PathsFor(project);
            // OpenPrepared returns the memory and also outputs the prepared project. The memory
            // supplies the project id, Changes and PreviousSnapshotPreserved; the prepared project
            // supplies files, metadata, scan issues and document counts.
            var memory = ProjectMemory.OpenPrepared(paths, out var prepared);
            var status = ProjectInitializer.GetStatus(paths);
            KnowledgeCoverage? coverage = null;
            string? knowledgeCoverageWarning = null;
            // Only IO and access failures are turned into a warning; coverage then stays null and
            // the warning is sent beside it, while any other exception still fails the whole
            // request.
            try { coverage = KnowledgeWorkflow.GetCoverage(paths, prepared, memory.ProjectId); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                knowledgeCoverageWarning =
                    "Uložený rešerš sa nepodarilo bezpečne načítať. Dokumenty môžeš používať; " +
                    "skontroluj prístup k pracovnému úložisku projektu.";
            }
            ResearchCoverage? researchCoverage = null;
            string? researchCoverageWarning = null;
            try
            {
                // Whole-document reports read the complete approved document
                // profiles; profile reports read the profile index.
                researchCoverage = ResearchCoverage.From(project.Mode == 3
                    ? ResearchWorkflow.ReadWhole(prepared, memory.ProjectId)
                    : ResearchWorkflow.ReadProfiles(prepared, memory.ProjectId));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                researchCoverageWarning = "Obsahové profily sa nepodarilo overiť. Obnov ich prehľad a skontroluj pracovné úložisko projektu.";
            }
            // The response merges stored project data with live counts: preparedDocuments is the
            // number of prepared documents and passages is the prepared project's PassageCount.
            return Results.Ok(new
            {
                project,
                initialization = status,
                readiness = ProjectReadiness.From(prepared, status),
                knowledgeCoverage = coverage,
                knowledgeCoverageIssue = knowledgeCoverageWarning,
                researchCoverage,
                researchCoverageIssue = researchCoverageWarning,
                files = prepared.Files,
                metadata = prepared.Metadata,
                scanIssues = prepared.ScanIssues,
                changes = memory.Changes,
                memory.PreviousSnapshotPreserved,
                preparedDocuments = prepared.Documents.Count,
                passages = prepared.PassageCount
            });
        });
        // Initialization is queued with object as its result type and JobQueue.Prepare as the
        // work, and the returned value is wrapped in 200 rather than 202.
        app.MapPost("/api/projects/{id}/initialize", (string id, JobQueue queue) =>
            Results.Ok(queue.InitializeProject<object>(id, paths => JobQueue.Prepare(paths))));
        // Preparation answers 202 with no Location header; clients follow the job through the
        // returned snapshot.
        app.MapPost("/api/projects/{id}/preparation", (string id, JobQueue queue) =>
            Results.Accepted(null, queue.StartPreparation(id).Snapshot()));
        app.MapGet("/api/projects/{id}/history", (string id, LocalStore store) => store.History(id));
        // A missing includeArchived query value is treated as false.
        app.MapGet("/api/projects/{id}/chats", (string id, bool? includeArchived, ChatStore chats) =>
            chats.List(id, includeArchived ?? false));
        app.MapPost("/api/projects/{id}/chats", (string id, CreateChat request, JobQueue queue) =>
            queue.CreateChat(id, request.Title));
        app.MapPost("/api/projects/{id}/chats/first-question", (
            string id,
            AskRequest request,
            LocalStore store,
            JobQueue queue,
            HttpContext ctx) =>
        {
            var project = store.Get(id);
            // The registry is consulted only when the request has a Timeline. With no timeline, or
            // with no registry supplied, a null timeline is passed to StartDraft.
            var essTimeline = request.Timeline is null ? null : essTimelineRegistry?.Invoke(ctx, project);
            // Unlike the ordinary job routes, StartDraft also receives the request's abort token.
            return Results.Accepted(null, queue.StartDraft(
                project,
                request,
                OllamaStatus.RequestedRevision(ctx),
                essTimeline,
                ctx.RequestAborted).Snapshot());
        });
        app.MapGet("/api/projects/{id}/chats/{chatId}", (string id, string chatId, ChatStore chats) =>
            chats.Get(id, chatId));
        // The action segment is free text; ChangeChatState receives it as given, and the route
        // answers 204 when that call returns.
        app.MapPost("/api/projects/{id}/chats/{chatId}/state/{action}",
            (string id, string chatId, string action, JobQueue queue) =>
            {
                queue.ChangeChatState(id, chatId, action);
                return Results.NoContent();
            });
        app.MapPatch("/api/projects/{id}/chats/{chatId}", (string id, string chatId, PatchChat request, ChatStore chats) =>
            chats.Update(id, chatId, request));
        app.MapPost("/api/projects/{id}/chats/{chatId}/jobs", (
            string id,
            string chatId,
            AskRequest request,
            LocalStore store,
            JobQueue queue,
            HttpContext ctx) =>
        {
            // Chat jobs pass null documents and the chat id, while the project-level jobs route
            // passes request.Documents and a null chat id.
            RequireOrdinaryQuestion(request);
            return Results.Accepted(null, queue.Start(
                store.Get(id),
                request.Question,
                request.Model,
                request.Top,
                null,
                request.Mode,
                chatId,
                OllamaStatus.RequestedRevision(ctx)).Snapshot());
        });
        app.MapPost("/api/projects/{id}/knowledge/metadata", (string id, KnowledgeMetadataRequest request,
            LocalStore store, JobQueue queue) =>
        {
            // The initialization check runs before and after the metadata is read, so a
            // reinitialization that starts during the read turns the response into an error
            // instead of mixed data.
            var paths = store.PathsFor(store.Get(id));
            if (queue.IsInitializing(id)) throw new InvalidOperationException("Projekt sa inicializuje. Počkaj na dokončenie.");
            var project = TxtProject.OpenPrepared(paths);
            // With failIfUnsupported false, unsupported documents do not stop the collection; the
            // metadata and scan issues are returned with the documents.
            var metadata = KnowledgeMetadata.Collect(project, request.Documents, failIfUnsupported: false);
            var status = ProjectInitializer.GetStatus(paths);
            if (queue.IsInitializing(id)) throw new InvalidOperationException("Projekt sa počas načítania zmenil. Obnov prehľad.");
            return Results.Ok(new
            {
                documents = metadata,
                metadataIssues = project.Metadata.Issues,
                scanIssues = project.ScanIssues,
                initialization = status
            });
        });
        app.MapPost("/api/projects/{id}/knowledge/read", (string id, KnowledgeRequest request, LocalStore store,
            JobQueue queue) =>
        {
            var project = store.Get(id);
            var paths = store.PathsFor(project);
            // Knowledge reads need the project to be both idle and already initialized; the model
            // name is validated before any stored data is read.
            if (queue.IsInitializing(id) || !ProjectInitializer.GetStatus(paths).Initialized)
                throw new InvalidOperationException("Projekt najprv inicializuj alebo znovu inicializuj dokumenty.");
            ValidateStoredModelName(request.Model);
            var read = KnowledgeWorkflow.Read(paths, request.Documents, request.Model,
                request.RebuildWhole);
            return Results.Ok(new
            {
                read.ProjectId,
                read.Documents,
                read.DocumentMetadata,
                reviews = KnowledgeDecisions.Read(paths, read)
            });
        });
        app.MapPost("/api/projects/{id}/knowledge/decisions", (string id, KnowledgeDecisionRequest request,
            LocalStore store, JobQueue queue) =>
        {
            var project = store.Get(id);
            var paths = store.PathsFor(project);
            if (queue.IsInitializing(id) || !ProjectInitializer.GetStatus(paths).Initialized)
                throw new InvalidOperationException("Projekt najprv inicializuj alebo znovu inicializuj dokumenty.");
            ValidateStoredModelName(request.Model);
            // A missing ExpectedRevision fails with ArgumentException before any decision is made,
            // so a client cannot apply a decision without naming the revision it saw.
            var expectedRevision = request.ExpectedRevision ?? throw new ArgumentException(
                "Chýba očakávaná verzia rozhodnutia.");
            return Results.Ok(KnowledgeDecisions.Decide(
                paths,
                request.Model,
                request.Documents,
                request.RebuildWhole,
                request.ProposalId,
                expectedRevision,
                request.Action,
                request.EditedText));
        });
        app.MapPost("/api/projects/{id}/knowledge/rebuild-plan", (
            string id,
            KnowledgeRequest request,
            LocalStore store,
            JobQueue queue) =>
        {
            var project = store.Get(id);
            var paths = store.PathsFor(project);
            if (queue.IsInitializing(id) || !ProjectInitializer.GetStatus(paths).Initialized)
                throw new InvalidOperationException("Projekt najprv inicializuj alebo znovu inicializuj dokumenty.");
            ValidateStoredModelName(request.Model);
            var plan = KnowledgeWorkflow.PlanWhole(
                paths,
                request.Documents,
                request.Model);
            // The project may have been reinitialized while planning; recheck
            // before returning the plan for confirmation.
            if (queue.IsInitializing(id)
                || !ProjectInitializer.GetStatus(paths).Initialized)
            {
                throw new InvalidOperationException(
                    "Projekt sa počas plánovania zmenil. Obnov a znovu inicializuj dokumenty.");
            }
            return Results.Ok(plan);
        });
        // This route has no initialization check; the project from the store and the requested
        // Ollama revision go straight to StartKnowledge.
        app.MapPost("/api/projects/{id}/knowledge/jobs", (string id, KnowledgeRequest request, LocalStore store,
            JobQueue queue, HttpContext ctx) =>
            Results.Accepted(null, queue.StartKnowledge(
                store.Get(id),
                request.Model,
                request.Documents,
                request.RebuildWhole,
                OllamaStatus.RequestedRevision(ctx)).Snapshot()));
        app.MapPost("/api/projects/{id}/documents/filter", (string id, DocumentFilter filter, LocalStore store,
            JobQueue queue) =>
        {
            var project = store.Get(id);
            var paths = store.PathsFor(project);
            // The same check before and after the filter brackets the read of prepared data, so
            // results from a project that began reinitializing are never returned.
            if (queue.IsInitializing(id)) throw new InvalidOperationException("Projekt sa inicializuje. Počkaj na dokončenie.");
            var prepared = TxtProject.OpenPrepared(paths);
            var filtered = DocumentFiltering.Apply(prepared, filter);
            ResearchCoverage? researchCoverage = null;
            string? researchCoverageWarning = null;
            try
            {
                // Whole-document reports read the complete approved profiles;
                // profile reports read the index. Both are plain reads.
                researchCoverage = ResearchCoverage.From(project.Mode == 3
                    ? ResearchWorkflow.ReadWhole(prepared, project.CoreProjectId)
                    : ResearchWorkflow.ReadProfiles(prepared, project.CoreProjectId));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Filtering remains directly usable; only the displayed
                // research coverage could not be checked at this moment.
                researchCoverageWarning = "Rozsah obsahového rešeršu sa nepodarilo overiť. Obnov prehľad projektu.";
            }
            var status = ProjectInitializer.GetStatus(paths);
            if (queue.IsInitializing(id)) throw new InvalidOperationException("Projekt sa počas filtrovania zmenil. Obnov a znovu inicializuj dokumenty.");
            return Results.Ok(new
            {
                files = filtered,
                allFiles = prepared.Files,
                metadata = prepared.Metadata,
                initialization = status,
                researchCoverage,
                researchCoverageIssue = researchCoverageWarning,
                readiness = ProjectReadiness.From(prepared, status),
                totalFiles = prepared.Files.Count,
                searchableDocuments = prepared.Documents.Count,
                scanIssues = prepared.ScanIssues
            });
        });
        // Three optional query values pick the response shape: none returns passages only;
        // citationDocument=true returns the hashes without spans; an offset and length return
        // citation spans within the prepared text.
        app.MapGet("/api/projects/{id}/documents/{documentId}", (string id, string documentId,
            LocalStore store, int? citationOffset, int? citationLength, bool? citationDocument, CancellationToken ct) =>
        {
            var project = TxtProject.OpenPrepared(store.PathsFor(store.Get(id)), ct);
            var passages = project.ReadDocument(documentId);
            if (citationDocument != true && citationOffset is null && citationLength is null)
                // Without a citation request only the passages are returned.
                return Results.Ok(new
                {
                    passages
                });
            var document = project.Documents.Single(document => document.Id == documentId);
            var fullText = project.ReadFullText(documentId);
            // When citationDocument is not true, both offset and length must be present. For
            // example, offset 120 without a length throws ArgumentException rather than returning
            // partial spans.
            var spans = citationDocument == true
                ? Array.Empty<ResearchRetrieval.CitationSpan>()
                : ResearchRetrieval.GetCitationSpans(fullText, passages,
                    citationOffset ?? throw new ArgumentException("Chýba rozsah citácie v pripravenom texte."),
                    citationLength ?? throw new ArgumentException("Chýba rozsah citácie v pripravenom texte."));
            return Results.Ok(new
            {
                passages,
                sourceSha256 = document.Sha256,
                // The prepared text has no stored hash of its own, so derive
                // it from the text served here.
                preparedTextSha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(fullText))),
                citationPassageIds = spans.Select(s => s.PassageId),
                citationSpans = spans
            });
        });
        app.MapGet("/api/projects/{id}/documents/{documentId}/original", (string id, string documentId, LocalStore store) =>
        {
            var paths = store.PathsFor(store.Get(id));
            // The source root is validated before the prepared project is opened, and its full
            // name is the anchor for every path check below.
            var root = TxtProject.ValidateRoot(paths.SourceRoot);
            var project = TxtProject.OpenPrepared(paths);
            var file = project.Files.SingleOrDefault(item => item.Id == documentId) ?? throw new KeyNotFoundException();
            // Oversized files and extensions that are neither plain text nor supported by the
            // extractor get 404 even though they are listed in the project.
            if (file.Status == ProjectFileStatus.Oversized
                || (!DocumentExtractor.IsPlainText(file.Extension) && !DocumentExtractor.Supports(file.Extension)))
                return Results.NotFound();
            if (file.ParentId is not null)
                // Extracted attachments have no standalone source file; their
                // original content comes from the prepared project.
                return Results.File(project.ReadOriginal(documentId), "application/octet-stream");
            // Stored relative paths use forward slashes and are converted to the platform
            // separator; GetFullPath then resolves any ".." segments before the containment check.
            var target = Path.GetFullPath(Path.Combine(root.FullName, file.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
            var relative = Path.GetRelativePath(root.FullName, target);
            // With root C:\data and a stored path "../x", the target becomes C:\x and the relative
            // path "..\x", which is refused. A target on another drive yields a rooted relative
            // path and is refused too.
            if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                return Results.NotFound();
            var targetInfo = new FileInfo(target);
            // A final or intermediate reparse point fails closed.
            for (FileSystemInfo? current = targetInfo;
                current is not null && !current.FullName.Equals(root.FullName, StringComparison.OrdinalIgnoreCase);
                current = current is FileInfo fileInfo ? fileInfo.Directory : ((DirectoryInfo)current).Parent)
            {
                current.Refresh();
                if (!current.Exists || current.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    return Results.NotFound();
            }
            // The file opens read-only and allows other readers but no writers while it is open;
            // Results.File disposes the stream once the response has been written.
            var stream = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read);
            return Results.File(stream, "application/octet-stream");
        });
        app.MapGet("/api/projects/{id}/jobs", (string id, LocalStore store, JobQueue queue) =>
        {
            // The lookup's result is discarded; it only runs before the queue is consulted for
            // this project's active jobs.
            store.Get(id);
            return queue.Active(id);
        });
        // Bound as a method group, PlanBatch gets its route id, body, services and cancellation
        // token from ASP.NET Core binding.
        app.MapPost("/api/projects/{id}/batch-plan", PlanBatch);
        app.MapPost("/api/projects/{id}/jobs", (
            string id,
            AskRequest request,
            LocalStore store,
            JobQueue queue,
            HttpContext ctx) =>
        {
            RequireOrdinaryQuestion(request);
            return Results.Accepted(null, queue.Start(
                store.Get(id),
                request.Question,
                request.Model,
                request.Top,
                request.Documents,
                request.Mode,
                null,
                OllamaStatus.RequestedRevision(ctx)).Snapshot());
        });
        app.MapGet("/api/projects/{id}/jobs/{jobId}", (string id, string jobId, LocalStore store, JobQueue queue) =>
        {
            store.Get(id);
            return queue.Get(id, jobId).Snapshot();
        });
        app.MapPost("/api/projects/{id}/jobs/{jobId}/cancel", (string id, string jobId, LocalStore store, JobQueue queue) =>
        {
            store.Get(id);
            queue.Get(id, jobId).Cancel();
            // The response confirms only that cancellation was requested; the job may still be
            // running when the client receives it.
            return Results.Ok(new { cancellationRequested = true });
        });
        app.MapGet("/api/projects/{id}/sources/{passageId}", (string id, string passageId, LocalStore store) =>
        {
            var paths = store.PathsFor(store.Get(id));
            var project = TxtProject.OpenPrepared(paths);
            // The passage and every passage of its document are returned together, so a client can
            // show the cited passage inside its document.
            var source = project.GetPassage(passageId);
            return Results.Ok(new
            {
                source,
                passages = project.ReadDocument(source.DocumentId)
            });
        });
    }

    /// <summary>
    /// Rejects a model name that OllamaClient does not accept as a local model name, before any
    /// stored knowledge for that model is read.
    /// </summary>
    private static void ValidateStoredModelName(string model)
    {
        if (!OllamaClient.IsSupportedLocalModelName(model)) throw new ArgumentException("Neplatný názov lokálneho modelu.");
    }

    // Timeline and knowledge questions start a new chat through the
    // first-question endpoint; ordinary questions carry neither.
    private static void RequireOrdinaryQuestion(AskRequest request)
    {
        if (request.Timeline is not null)
            throw new ArgumentException("Otázku k udalosti odošli ako prvú správu v novom lokálnom chate.");
        if (request.Knowledge is not null)
            throw new ArgumentException("Otázku k označeným poznatkom odošli ako prvú správu v novom lokálnom chate.");
    }

    /// <summary>
    /// Estimates the size of a batch question without starting it and refuses the same timeline and
    /// knowledge questions as the job routes. It needs an idle, initialized project and returns
    /// counts only.
    /// </summary>
    internal static BatchPlan PlanBatch(string id, AskRequest request, LocalStore store, ChatStore chats, JobQueue queue, CancellationToken ct)
    {
        // An existing chat supplies its own document scope; otherwise the
        // request's documents apply, or all documents when none are given.
        RequireOrdinaryQuestion(request);
        var paths = store.PathsFor(store.Get(id));
        if (queue.IsInitializing(id)) throw new InvalidOperationException("Projekt sa inicializuje. Počkaj na dokončenie.");
        if (!ProjectInitializer.GetStatus(paths).Initialized)
            throw new InvalidOperationException("Projekt najprv inicializuj alebo znovu inicializuj dokumenty.");
        var project = TxtProject.OpenPrepared(paths);
        // When a chat id is given, the chat's stored documents replace request.Documents. That
        // chat's earlier turns for the same scope key are added as follow-up context.
        var scopedDocuments = request.ChatId is null ? request.Documents : chats.Get(id, request.ChatId).Documents;
        ConversationTurn[]? followUpContext = request.ChatId is null
            ? null
            : chats.Context(id, request.ChatId, ChatStore.ScopeKey(project, scopedDocuments), project);
        // A null scope, whether from the request or from the chat, means every document in the
        // prepared project.
        var documents = scopedDocuments ?? JobQueue.AllDocuments(project);
        var parts = BatchWorkflow.Plan(project, request.Question, documents, request.Top, ct, followUpContext);
        // The counts are distinct documents, total passages and planned parts. For example, parts
        // A with 3 passages, A with 2 and B with 4 give 2 documents, 9 passages and 3 parts.
        return new BatchPlan(parts.Select(p => p.DocumentId).Distinct().Count(), parts.Sum(p => p.Passages.Count), parts.Count);
    }
}
