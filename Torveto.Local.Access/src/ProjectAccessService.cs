/*
 * Gates project and private-chat operations behind two checks: a session token must resolve to a
 * user through SessionRegistry, and IProductAccess must allow that user. Project reads and
 * private-chat calls then load an AuthorizationSnapshot and require ProjectAuthorization to allow
 * Read before the store call runs. Listing projects and changing membership pass only the user
 * check and hand the resolved user to the store. Every refusal is the same
 * UnauthorizedAccessException.
 */
using System.Diagnostics.CodeAnalysis;
using Torveto.Local.Identity;
using Torveto.Local.Identity.Sqlite;

namespace Torveto.Local.Access;

public sealed class ProjectAccessService
{
    private SessionRegistry sessions; private IdentityStore store; private IProductAccess productAccess;
    public ProjectAccessService(SessionRegistry sessions, IdentityStore store, IProductAccess productAccess)
    { this.sessions = sessions; this.store = store; this.productAccess = productAccess; }
    public IReadOnlyList<ProjectResource> ListProjects(string sessionToken, bool archived = false)
    { Guid user = RequireUser(sessionToken); return store.ListProjectsAs(user, archived); }
    /// <summary>
    /// Loads the snapshot once and returns the project from it, so the object returned is the one
    /// the Read check just approved.
    /// </summary>
    public ProjectResource ReadProject(string sessionToken, Guid projectId)
    { Guid user = RequireUser(sessionToken); AuthorizationSnapshot snapshot = store.ReadSnapshot(user, projectId); if (!ProjectAuthorization.AllowsProject(snapshot.User, snapshot.Membership, snapshot.Project, ProjectOperation.Read)) throw Denied(); return snapshot.Project; }
    public IReadOnlyList<PrivateChat> ListPrivateChats(string sessionToken, Guid projectId)
    { Guid user = RequireProjectReader(sessionToken, projectId); return store.ListPrivateChatsAs(user, projectId); }
    public PrivateChat FindPrivateChat(string sessionToken, Guid projectId, Guid chatId)
    { Guid user = RequireProjectReader(sessionToken, projectId); return store.FindPrivateChatAs(user, projectId, chatId); }
    public PrivateChat CreatePrivateChatMetadata(string sessionToken, Guid projectId)
    { Guid user = RequireProjectReader(sessionToken, projectId); return store.CreatePrivateChatMetadataAs(user, projectId); }
    public void SetMembership(string sessionToken, Guid projectId, Guid userId, ProjectRole role)
    { Guid actor = RequireUser(sessionToken); store.SetMembershipAs(actor, projectId, userId, role); }
    public bool RemoveMembership(string sessionToken, Guid projectId, Guid userId)
    { Guid actor = RequireUser(sessionToken); return store.RemoveMembershipAs(actor, projectId, userId); }
    /// <summary>
    /// Dependencies are checked on every call, before the token is resolved, so a service built
    /// with a null dependency fails with ArgumentNullException rather than a denial. An unknown
    /// token and a user without product access both end in Denied.
    /// </summary>
    private Guid RequireUser(string token)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(productAccess);
        Guid? user = sessions.Resolve(token);
        if (user is null || !productAccess.IsAllowed(user.Value)) throw Denied();
        return user.Value;
    }
    private Guid RequireProjectReader(string token, Guid projectId)
    {
        Guid user = RequireUser(token);
        AuthorizationSnapshot snapshot = store.ReadSnapshot(user, projectId);
        // One success predicate covers who/where/what: no distinct project/chat oracle.
        if (!ProjectAuthorization.AllowsProject(snapshot.User, snapshot.Membership, snapshot.Project, ProjectOperation.Read)) throw Denied();
        return user;
    }
    /// <summary>
    /// A fresh exception for each refusal, always with the same message.
    /// </summary>
    private static UnauthorizedAccessException Denied() => new("Project not available.");
}
