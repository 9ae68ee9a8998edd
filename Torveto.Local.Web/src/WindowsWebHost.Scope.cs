/*
 * Joins the handlers of WindowsWebHost.EssHandlers to the host scope of the running Windows host
 * and adds the scope's cloud steps its endpoints call. The ESS handlers are static: they reach the
 * scope that Run stores in activeScope through the members below, each of which reads it, so a
 * handler called before Run has set it fails with InvalidOperationException. Cloud work checks the
 * project, gets a session for the caller's cloud account and validates the local session and the
 * registered connection before and after the remote call; a replaced, expired or refused session
 * becomes a retry or status reply, as in CloudDevicesAsync.
 */
using Torveto.Local.Access;
using Torveto.Local.Identity;
using Torveto.Local.Identity.Sqlite;
using Torveto.Local.Online;
using Torveto.Local.Pilot;

internal static partial class WindowsWebHost
{
    /// <summary>
    /// The scope of the running host; Run sets it once, before the app starts serving.
    /// </summary>
    private static HostScope? activeScope;

    private static HostScope Scope => activeScope ?? throw new InvalidOperationException("Windows režim ešte nie je spustený.");

    private static OfflineProductAccess offline => Scope.offline;
    private static IdentityStore identities => Scope.identities;
    private static ProjectAccessService projects => Scope.projects;
    private static JusticeSessions justiceSessions => Scope.justiceSessions;
    private static object sessionGate => Scope.sessionGate;
    private static WindowsOllamaSettings ollama => Scope.ollama;
    private static EssProjectChats chats => Scope.chats;
    private static string pairingMode => Scope.pairingMode;
    private static WindowsPilotOwnership pilotOwnership => Scope.pilotOwnership;
    private static LocalStore localProjects => Scope.localProjects;
    private static WindowsEssRootSettings essSettings => Scope.essSettings;

    /// <summary>
    /// The session token and the local user of the request (HostScope.RequireSession).
    /// </summary>
    private static (string Token, Guid Owner) RequireOfflineSession(HttpContext ctx) => Scope.RequireSession(ctx);

    private static (string Token, Guid Owner) RequireJusticeSession(HttpContext ctx) => Scope.RequireJusticeSession(ctx);

    /// <summary>
    /// The local user and the ESS account linked to it (HostScope.RequireEssAccount).
    /// </summary>
    private static (Guid Owner, Guid Account) RequireEssAccountInfo(HttpContext ctx) => Scope.RequireEssAccount(ctx);

    /// <summary>
    /// The ESS link of a workspace project, the ESS account and the local user
    /// (HostScope.RequireEssProjectLink).
    /// </summary>
    private static (EssProjectLink Link, Guid Account, Guid Owner) RequireEssProject(HttpContext ctx, Guid projectId) =>
        Scope.RequireEssProjectLink(ctx, projectId);

    private static (ProjectPaths Paths, ArchiveSnapshot Archive) ImportedArchive(EssLocalStore localEss, Guid owner, long justiceId, long caseId, string documentId) =>
        Scope.FindEssArchive(localEss, owner, justiceId, caseId, documentId);

    /// <summary>
    /// The stored original of one court-portal document as a file, from the local ESS store
    /// (archive preparation is HostScope.OpenEssArchive's own route).
    /// </summary>
    internal static IResult ServeImportedArchive(EssLocalStore localEss, Guid owner, long justiceId, long caseId, string documentId)
    {
        var (stream, name) = localEss.OpenDocument(owner, justiceId, caseId, documentId);
        return Results.File(stream, ContentType(name), name);
    }

    private sealed partial class HostScope
    {
        /// <summary>
        /// Runs one cloud call for local project `id` with the caller's cloud account (passed to
        /// `work` as the owner) and answers 200 with its result. historyOnly requires cloud history
        /// consent and requireBinding a binding to this account and origin before any session is
        /// opened; a capability probe leaves the project checks to `work`, which answers for a
        /// project without cloud processing itself.
        /// </summary>
        internal async Task<IResult> WithCloudOwnerAsync<T>(string id, HttpContext ctx,
            Func<LocalCloudSession, Guid, Action, CancellationToken, Task<T>> work,
            bool requireBinding = false, bool capability = false, bool historyOnly = false)
        {
            var user = RequireSession(ctx);
            var project = localProjects.Get(id);
            if (historyOnly && !capability) LocalStore.RequireCloudHistory(project);
            var cloud = CloudConnection(user.UserId);
            if (cloud is null) return CloudStatusResult(CloudConnectionStatus.NotConnected);
            if (requireBinding && !capability) LocalStore.RequireCloudBinding(project, cloud.OwnerId, origin);
            var session = await EnsureCloudSessionAsync(user.UserId, cloud, ctx.RequestAborted);
            if (session is null) return CloudStatusResult(cloud.Status);
            try
            {
                void Validate() => ValidateCloudSession(ctx, user, cloud, session);
                Validate();
                var result = await work(session, cloud.OwnerId, Validate, ctx.RequestAborted);
                // A result fetched with a session that was replaced meanwhile is never returned.
                Validate();
                return Results.Ok(result);
            }
            catch (Exception error) when (error is CloudSessionSupersededException or CloudSessionExpiredException
                or CloudPermissionException or CloudAccessException or HttpRequestException or InvalidDataException)
            {
                return await CloudFailureAsync(error, user.UserId, cloud, session, ctx.RequestAborted);
            }
        }

        /// <summary>
        /// A usable session of `cloud` or null (its Status then says why): a pairing proof opens
        /// one, the refresh token renews one; force skips a still-valid session, and `rejected`
        /// names the session a cloud call refused. A new session is saved for the next start while
        /// `cloud` is still the connection registered for `localUser`.
        /// </summary>
        internal async Task<LocalCloudSession?> EnsureCloudSessionAsync(Guid localUser, CloudAccountConnection cloud,
            CancellationToken ct, bool force = false, LocalCloudSession? rejected = null)
        {
            var before = cloud.Session;
            var session = await cloud.GetSessionAsync(
                async (proof, token) => await cloudHistory.OpenSessionAsync(proof, installation, cloud.OwnerId, token),
                cloudHistory.SessionServiceAvailableAsync, ct, force,
                (current, token) => cloudHistory.RefreshSessionAsync(current, installation, cloud.OwnerId, token),
                rejected);
            // A copy that cannot be written only costs a new sign-in at the next start.
            if (session is not null && !ReferenceEquals(session, before))
                lock (sessionGate)
                    if (cloudSessions.TryGetValue(localUser, out var active) && ReferenceEquals(active, cloud))
                        try { savedCloudSessions.Save(localUser, cloud.OwnerId, session); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) { }
            return session;
        }

        /// <summary>
        /// The signed-in user of the request as FindSignedInUser gives it; may be null.
        /// </summary>
        internal Guid? CurrentUser(HttpContext ctx, ExternalIdentity external)
        {
            var signIn = new ExternalSignIn(ctx, external);
            return FindSignedInUser(ref signIn);
        }
    }

    /// <summary>
    /// One cloud research start; StartAsync is the callback StartCloudResearch hands to
    /// WithCloudProjectAsync.
    /// </summary>
    private sealed class CloudResearchStart
    {
        public HostScope host = null!;
        public HttpContext ctx = null!;
        public string id = "";
        public CloudResearchRequest input = null!;

        /// <summary>
        /// The research runs on after the request; each of its calls gets a fresh session of the
        /// user who started it, or CloudAccessException when none can be had.
        /// </summary>
        public Task<object> StartAsync(LocalCloudSession session, Guid project, Action validate, CancellationToken ct)
        {
            var user = host.RequireSession(ctx).UserId;
            return host.cloudResearch.StartAsync(id, session, input, validate, async token =>
                (host.CloudConnection(user) is { } cloud ? await host.EnsureCloudSessionAsync(user, cloud, token) : null)
                    ?? throw new CloudAccessException(), ct);
        }
    }
}
