/*
 * Maps the HTTP routes for a project's saved knowledge filters and user facts. Reads call
 * LocalStore directly, while every change to user facts is handed to JobQueue.MutateUserKnowledge
 * as a lambda that receives the project's paths and calls UserKnowledge. Each mutation also
 * records an actor built per request from HttpContext.Items, so the author's verification status
 * travels with the change.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

internal static class UserKnowledgeEndpoints
{
    /// <summary>
    /// Returns a verified actor only when an earlier step stored a ProjectModeActor in Items with a
    /// non-empty UserId; a missing entry or Guid.Empty yields an unverified actor with a null id.
    /// </summary>
    private static UserKnowledgeActor Actor(HttpContext context) => context.Items[typeof(ProjectModeActor)] is ProjectModeActor actor && actor.UserId != Guid.Empty ? new UserKnowledgeActor("verified_local", actor.UserId) : new UserKnowledgeActor("local_unverified", null);

    internal static void Map(IEndpointRouteBuilder routes)
    {
        // All three filter routes share ProjectOperationFilter through this group.
        var filters = routes.MapGroup("/api/projects/{id}/knowledge/filters").AddEndpointFilter<ProjectOperationFilter>();
        filters.MapGet("", (string id, LocalStore store) => store.KnowledgeFilters(id));
        filters.MapPost("", (string id, SaveKnowledgeFilter input, LocalStore store) => store.SaveNamedKnowledgeFilter(id, input));
        // Removal returns 204 No Content rather than a body.
        filters.MapPost("/remove", (string id, RemoveKnowledgeFilter input, LocalStore store) => { store.RemoveNamedKnowledgeFilter(id, input); return Results.NoContent(); });
        routes.MapGet("/api/projects/{id}/knowledge/user-facts", (string id, LocalStore store) => UserKnowledge.Read(store.PathsFor(store.Get(id)), true));
        routes.MapGet("/api/projects/{id}/knowledge/user-facts/{factId}/revisions/{revision:int}", (string id, string factId, int revision, LocalStore store) =>
            UserKnowledge.ReadRevision(store.PathsFor(store.Get(id)), factId, revision)).AddEndpointFilter<ProjectOperationFilter>();
        routes.MapPost("/api/projects/{id}/knowledge/user-facts/groups/change", (string id, UserKnowledgeGroupChange request, JobQueue queue) =>
            Results.Ok(queue.MutateUserKnowledge(id, paths => UserKnowledge.ChangeGroups(paths, request)))).AddEndpointFilter<ProjectOperationFilter>();
        // The import also receives whether the project runs in SanitizedCloud mode and the
        // request's abort token, which is cancelled when the client disconnects.
        routes.MapPost("/api/projects/{id}/knowledge/user-facts/from-research", (string id, ImportResearchFact request, LocalStore store, JobQueue queue, HttpContext context) =>
            Results.Ok(queue.MutateUserKnowledge(id, paths => UserKnowledge.ImportResearchFinding(paths, request.GroupId, request.Finding, Actor(context), store.Get(id).Mode == AiKnowledgeMode.SanitizedCloud, context.RequestAborted)))).AddEndpointFilter<ProjectOperationFilter>();
        routes.MapPost("/api/projects/{id}/knowledge/user-facts", (string id, CreateUserFact request, JobQueue queue, HttpContext context) =>
            Results.Ok(queue.MutateUserKnowledge(id, paths => UserKnowledge.Create(paths, request.Text, Actor(context), request.Link)))).AddEndpointFilter<ProjectOperationFilter>();
        routes.MapPatch("/api/projects/{id}/knowledge/user-facts/{factId}", (string id, string factId, ChangeUserFact request, JobQueue queue, HttpContext context) =>
        {
            // A missing expected revision fails with ArgumentException before anything is queued,
            // so an update never runs without a revision.
            var revision = request.ExpectedRevision ?? throw new ArgumentException("Chýba verzia poznatku. Obnov jeho prehľad.");
            return Results.Ok(queue.MutateUserKnowledge(id, paths => UserKnowledge.Update(paths, factId, revision, request.Action, Actor(context), request.Text, request.Link)));
        }).AddEndpointFilter<ProjectOperationFilter>();
    }

    /// <summary>
    /// Request bodies: Link is optional on create, and on change Text and Link default to null.
    /// </summary>
    internal sealed record CreateUserFact(string Text, UserKnowledgeLink? Link = null);
    internal sealed record ImportResearchFact(string GroupId, ResearchFindingReference Finding);
    internal sealed record ChangeUserFact(int? ExpectedRevision, string Action, string? Text = null, UserKnowledgeLink? Link = null);
}
