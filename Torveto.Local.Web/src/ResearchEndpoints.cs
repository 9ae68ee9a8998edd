/*
 * Maps the HTTP routes for a project's research data: saved timeline filters, timeline reads and
 * edits, links between events and findings, timeline versions, document summaries, citation
 * review, and research jobs. Each read handler loads the project and refuses to run while the
 * JobQueue is preparing it. It then builds paths, optionally attaches registrations from the
 * injected delegate, and calls ResearchWorkflow. Afterwards it checks the queue again, so a result
 * produced while preparation started is thrown away instead of returned. Timeline edits and
 * version saves run inside queue.InitializeProject, which hands them the paths, rather than beside
 * it. Every route passes through ProjectOperationFilter.
 */
using Microsoft.AspNetCore.Http.HttpResults;

static class ResearchEndpoints
{
    /// <summary>
    /// When essTimelineRegistry is null, or returns null, every handler sets paths.EssRegistrations
    /// to null. The delegate is called once per request with that request's HttpContext.
    /// </summary>
    internal static void Map(IEndpointRouteBuilder routes, Func<HttpContext, WebProject, IReadOnlyDictionary<string, DateOnly?>?>? essTimelineRegistry = null)
    {
        // The filter on the group applies to all three filter routes below, so they need no filter
        // of their own.
        var timelineFilters = routes.MapGroup("/api/projects/{id}/research/timeline/filters")
            .AddEndpointFilter<ProjectOperationFilter>();
        timelineFilters.MapGet("", (string id, LocalStore store) => store.TimelineFilters(id));
        timelineFilters.MapPost("", (string id, SaveTimelineFilter input, LocalStore store) => store.SaveNamedTimelineFilter(id, input));
        // Removal takes its target from the request body instead of the URL, and it always answers
        // 204 with no body once the store call returns.
        timelineFilters.MapPost("/remove", (string id, RemoveTimelineFilter input, LocalStore store) =>
        {
            store.RemoveNamedTimelineFilter(id, input);
            return Results.NoContent();
        });

        routes.MapPost("/api/projects/{id}/research/timeline", (string id, ResearchReadRequest request, LocalStore store, JobQueue queue, HttpContext ctx, CancellationToken ct) =>
        {
            var project = store.Get(id);
            // This first check refuses work up front; the matching check after the read catches
            // preparation that starts during it.
            if (queue.IsInitializing(id))
                throw new InvalidOperationException("Prebieha príprava dokumentov. Počkaj na dokončenie.");
            // Citations in the timeline are checked against the source files, so a detached folder
            // is an error rather than an empty timeline.
            if (!Directory.Exists(project.Folder))
                throw new InvalidOperationException("Na overenie citácií časovej osi pripoj zdrojové dokumenty.");
            var paths = store.PathsFor(project);
            paths.EssRegistrations = essTimelineRegistry?.Invoke(ctx, project);
            var result = ResearchWorkflow.ReadTimeline(paths, request.Documents, ct);
            // A read that overlapped the start of preparation may mix old and new project state,
            // so it is rejected instead of returned.
            if (queue.IsInitializing(id))
                throw new InvalidOperationException("Projekt sa počas načítania zmenil. Otvor časovú os znova.");
            return Results.Ok(result);
        }).AddEndpointFilter<ProjectOperationFilter>();
        routes.MapPost("/api/projects/{id}/research/timeline/from-finding", (
                string id,
                ResearchFindingReference request,
                LocalStore store,
                JobQueue queue,
                HttpContext ctx,
                CancellationToken ct) =>
            {
                var project = store.Get(id);
                if (queue.IsInitializing(id))
                    throw new InvalidOperationException("Prebieha príprava dokumentov. Počkaj na dokončenie.");
                if (!Directory.Exists(project.Folder))
                    throw new InvalidOperationException("Na otvorenie udalosti pripoj zdrojové listiny.");
                var paths = store.PathsFor(project);
                paths.EssRegistrations = essTimelineRegistry?.Invoke(ctx, project);
                // The flag tells the lookup whether the project is in whole-file online mode. The
                // same flag is passed in the reverse lookup below.
                var events = ResearchWorkflow.FindTimelineEventsForFinding(paths, request, project.Mode == ProjectMode.OnlineWholeFiles, ct);
                if (queue.IsInitializing(id))
                    throw new InvalidOperationException("Projekt sa počas načítania zmenil. Otvor časovú os znova.");
                return Results.Ok(new { events });
            })
            .AddEndpointFilter<ProjectOperationFilter>();
        routes.MapPost("/api/projects/{id}/research/timeline/to-finding", (
                string id,
                TimelineProfileBacklinkRequest request,
                LocalStore store,
                JobQueue queue,
                HttpContext ctx,
                CancellationToken ct) =>
            {
                var project = store.Get(id);
                if (queue.IsInitializing(id))
                    throw new InvalidOperationException("Prebieha príprava dokumentov. Počkaj na dokončenie.");
                if (!Directory.Exists(project.Folder))
                    throw new InvalidOperationException("Na otvorenie zistenia pripoj zdrojové listiny.");
                var paths = store.PathsFor(project);
                paths.EssRegistrations = essTimelineRegistry?.Invoke(ctx, project);
                var backlink = ResearchWorkflow.FindProfileForTimelineEvent(paths, request, project.Mode == ProjectMode.OnlineWholeFiles, ct);
                if (queue.IsInitializing(id))
                    throw new InvalidOperationException("Projekt sa počas načítania zmenil. Otvor časovú os znova.");
                return Results.Ok(backlink);
            })
            .AddEndpointFilter<ProjectOperationFilter>();
        routes.MapPost("/api/projects/{id}/research/timeline/change", (string id, TimelineChange request, LocalStore store, JobQueue queue, HttpContext ctx, CancellationToken ct) =>
        {
            // The queue supplies its own paths, so the folder check uses paths.SourceRoot instead
            // of project.Folder. The response is whatever InitializeProject returns for this work.
            return Results.Ok(queue.InitializeProject(id, paths =>
            {
                if (!Directory.Exists(paths.SourceRoot))
                    throw new InvalidOperationException("Na úpravu časovej osi pripoj zdrojové dokumenty.");
                // The project is loaded inside the callback, at the moment the queued work runs
                // rather than when the request arrived.
                paths.EssRegistrations = essTimelineRegistry?.Invoke(ctx, store.Get(id));
                return ResearchWorkflow.ChangeTimeline(paths, request, ct);
            }));
        })
            .AddEndpointFilter<ProjectOperationFilter>();

        var timelineVersions = routes.MapGroup("/api/projects/{id}/research/timeline/versions")
            .AddEndpointFilter<ProjectOperationFilter>();
        timelineVersions.MapGet("", (string id, LocalStore store) => new { versions = store.TimelineVersions(id) });
        timelineVersions.MapGet("/{versionId}", (string id, string versionId, LocalStore store) => store.TimelineVersion(id, versionId));
        timelineVersions.MapPost("", (string id, SaveTimelineVersion request, LocalStore store, JobQueue queue, HttpContext ctx, CancellationToken ct) =>
        {
            // Input is checked before anything is queued, so bad input fails at once; the call
            // yields the set of event keys the version must contain.
            var expectedKeys = LocalStore.ValidateTimelineVersionInput(request);
            return Results.Ok(queue.InitializeProject(id, paths =>
            {
                if (!Directory.Exists(paths.SourceRoot))
                    throw new InvalidOperationException("Na uloženie verzie pripoj zdrojové listiny.");
                var project = store.Get(id);
                paths.EssRegistrations = essTimelineRegistry?.Invoke(ctx, project);
                var current = ResearchWorkflow.ReadTimeline(paths, request.Documents, ct);
                // This is an optimistic concurrency check. If the client read revision 7 and a
                // change has since moved the timeline to 8, the save is rejected and the client
                // must reload.
                if (current.Revision != request.Revision)
                    throw new InvalidOperationException("Časová os sa medzičasom zmenila. Obnov ju pred uložením verzie.");
                // Only events whose key was named in the request are kept. If the request names 3
                // keys and only 2 still match, 2 != 3 and the save fails instead of storing a
                // partial version.
                var events = current.Events.Where(item => expectedKeys.Contains(item.Key)).ToArray();
                if (events.Length != expectedKeys.Count)
                    throw new InvalidOperationException("Niektorá udalosť už nie je v aktuálnom výbere. Obnov časovú os.");
                return store.SaveTimelineVersion(project, request, events, ct);
            }));
        });

        routes.MapPost("/api/projects/{id}/research/read", (string id, ResearchReadRequest request, LocalStore store, JobQueue queue, CancellationToken ct) =>
        {
            var project = store.Get(id);
            if (queue.IsInitializing(id))
                throw new InvalidOperationException("Prebieha príprava dokumentov. Počkaj na dokončenie.");
            var paths = store.PathsFor(project);
            // Projects not in whole-file mode read profiles and skip the folder check. Whole-file
            // projects read the documents while the folder exists, and otherwise fall back to the
            // saved summaries under CoreProjectId.
            var result = project.Mode != ProjectMode.OnlineWholeFiles
                ? ResearchWorkflow.ReadProfiles(paths, request.Documents, ct)
                : Directory.Exists(project.Folder)
                    ? ResearchWorkflow.ReadWhole(paths, request.Documents, ct)
                    : ResearchWorkflow.ReadSavedSummaries(paths, project.CoreProjectId, request.Documents, ct);
            if (queue.IsInitializing(id))
                throw new InvalidOperationException("Projekt sa počas načítania zmenil. Obnov prehľad.");
            return Results.Ok(result);
        }).AddEndpointFilter<ProjectOperationFilter>();
        routes.MapGet("/api/projects/{id}/research/citations/review", (string id, LocalStore store, JobQueue queue, CancellationToken ct) =>
        {
            var project = store.Get(id);
            // Unlike the later route, this one does not re-check the queue between loading the
            // project and building the review, so the second check covers the whole review.
            if (queue.IsInitializing(id))
                throw new InvalidOperationException("Prebieha príprava dokumentov. Počkaj na dokončenie.");
            var result = ResearchWorkflow.ReadCitationReview(
                store.PathsFor(project),
                project.CoreProjectId,
                project.Mode == ProjectMode.OnlineWholeFiles,
                ct);
            if (queue.IsInitializing(id))
                throw new InvalidOperationException("Projekt sa počas načítania zmenil. Obnov prehľad citácií.");
            return Results.Ok(result);
        }).AddEndpointFilter<ProjectOperationFilter>();
        routes.MapGet("/api/projects/{id}/documents/{documentId}/summary", (string id, string documentId, LocalStore store, JobQueue queue, CancellationToken ct) =>
        {
            var project = store.Get(id);
            if (queue.IsInitializing(id))
                throw new InvalidOperationException("Prebieha príprava dokumentov. Počkaj na dokončenie.");
            // A valid id is exactly 66 characters: "d-" followed by 64 hex digits, lowercase only.
            // For example, "d-" plus 64 lowercase hex digits passes, while the same id with an
            // uppercase 'A' fails.
            bool valid = documentId.Length == 66 &&
                         documentId.StartsWith("d-", StringComparison.Ordinal) &&
                         documentId.Skip(2).All(c => c is >= 'a' and <= 'f' or >= '0' and <= '9');
            if (!valid)
                return Results.BadRequest(new { error = "Neplatná identita dokumentu." });
            var paths = store.PathsFor(project);
            // Whole-file projects use ReadLatest and all others use ReadLatestLocal; both look the
            // document up under CoreProjectId.
            var profile = project.Mode == ProjectMode.OnlineWholeFiles
                ? ResearchWorkflow.ReadLatest(paths, project.CoreProjectId, documentId, ct)
                : ResearchWorkflow.ReadLatestLocal(paths, project.CoreProjectId, documentId, ct);
            if (queue.IsInitializing(id))
                throw new InvalidOperationException("Projekt sa počas načítania zmenil. Obnov prehľad.");
            return Results.Ok(new { profile });
        }).AddEndpointFilter<ProjectOperationFilter>();
        routes.MapPost("/api/projects/{id}/research/plan", async Task<IResult> (string id, ResearchRequest request, JobQueue queue, HttpContext ctx, CancellationToken ct) =>
        {
            // The revision asked for in the request context is passed through unchanged; this
            // route only plans and returns the plan with 200.
            return Results.Ok(await queue.PlanLocalResearchAsync(id, request, ct, OllamaStatus.RequestedRevision(ctx)));
        }).AddEndpointFilter<ProjectOperationFilter>();
        routes.MapPost("/api/projects/{id}/research/jobs", async Task<IResult> (string id, ResearchRequest request, JobQueue queue, HttpContext ctx, CancellationToken ct) =>
        {
            var snapshot = await queue.StartLocalResearchAsync(id, request, ct, OllamaStatus.RequestedRevision(ctx));
            // The job started, so the route answers 202 with a snapshot of it and no location URI.
            return Results.Accepted(null, snapshot.Snapshot());
        }).AddEndpointFilter<ProjectOperationFilter>();
    }
}
