/*
 * Serves the browser interface files and hosts the request handlers for a local server that only
 * accepts Windows-authenticated callers. HostScope keeps the shared state for one host run:
 * stores, settings, cloud clients, the cloud session map and the ready event. Best-effort usage
 * statistics feed the licence refresh report. HTTP.sys is set up on the loopback addresses.
 * Started and stopping callbacks toggle the ready event. Each cloud endpoint hands its work as a
 * callback to WithCloudOwnerAsync or WithCloudProjectAsync with fixed boolean arguments.
 * StaticRoutes returns files from the wwwroot folder under the application base directory with
 * explicit content types.
 */
using System.IO.Compression;
using Torveto.Local.Access;
using Torveto.Local.Identity;
using Torveto.Local.Identity.Sqlite;
using Torveto.Local.Identity.Windows;
using Torveto.Local.Online;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Extensions.FileProviders;

internal static partial class WindowsWebHost
{
    private sealed partial class HostScope
    {
        public WindowsPilotOwnership pilotOwnership;
        public LocalStore localProjects;
        public WindowsEssRootSettings essSettings;
        public WindowsOllamaSettings ollama;
        public Task<LocalUsagePc> usagePc;
        public OnlineEntitlementClient online;
        public string installation;
        public string appVersion;
        /// <summary>
        /// Lock object taken by SaveCloudSession around its write to cloudSessions.
        /// </summary>
        public object sessionGate;
        /// <summary>
        /// Cloud account connections keyed by local user id; saving replaces any earlier entry for
        /// that user.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentDictionary<Guid, CloudAccountConnection> cloudSessions;
        public HttpClient updateClient;
        /// <summary>
        /// May be null; it is passed as it is to the update service.
        /// </summary>
        public System.Security.Cryptography.RSAParameters? updateKey;
        public string directory;
        public int port;
        /// <summary>
        /// Set when the host has started and reset when it stops, so code waiting on it only
        /// proceeds while the listener is up.
        /// </summary>
        public EventWaitHandle ready;
        public bool openBrowser;
        public string pairingMode;
        public string pairingProfile;
        public OfflineProductAccess offline;
        public IdentityStore identities;
        public string issuer;
        public LocalCloudHistoryClient cloudHistory;
        public LegacyDesktopPairingClient legacyPairing;
        public CloudProjectConnections cloudConnections;
        public CloudProjectQuestions cloudQuestions;
        public CloudProjectResearch cloudResearch;
        public Uri origin;
        public Torveto.Local.Access.WindowsSessionService windowsSessions;
        public JusticeWebLogins justiceLogins;
        public Torveto.Local.Identity.SessionRegistry sessions;
        public ProtectedCloudSessionStore savedCloudSessions;
        public WindowsWebPairings attempts;
        public JusticeSessions justiceSessions;
        public ProjectAccessService projects;
        public EssProjectChats chats;
        public object essArchiveGate;

        /// <summary>
        /// Every figure is optional: the result carries null for anything that could not be read,
        /// and lookup failures of the listed kinds are swallowed instead of failing the caller.
        /// claimRegistry switches the ownership test from IsOwner to IsOwnerOrClaim.
        /// </summary>
        public async Task<LocalUsageStatistics> CollectUsageStatisticsAsync(Guid? owner, string? theme, CancellationToken ct, bool claimRegistry = false)
        {
            int? mode1 = null, mode2 = null, mode3 = null, archived = null, modelCount = null;
            IReadOnlyList<string>? modelNames = null;
            (int? total, int? complete, int? needsSourceFiles)? essStatistics = null;
            try
            {
                // Local project counts are gathered only when an owner is given and passes the
                // ownership test. Without an owner, all four project figures stay null.
                if (owner is { } registryOwner && (claimRegistry ? pilotOwnership.IsOwnerOrClaim(registryOwner) : pilotOwnership.IsOwner(registryOwner)))
                {
                    var projects = localProjects.List();
                    // Projects are counted per mode. For example, modes [1,1,3] give mode1=2,
                    // mode2=0, mode3=1.
                    mode1 = projects.Count(p => p.Mode == 1);
                    mode2 = projects.Count(p => p.Mode == 2);
                    mode3 = projects.Count(p => p.Mode == 3);
                    archived = localProjects.ListArchived().Length;
                }
                // ESS statistics need an owner but not the ownership test above. If an earlier
                // step throws, the catch below leaves this tuple null while any counts already
                // assigned are kept.
                if (owner is { } essOwner)
                    essStatistics = essSettings.Current.Local.TryStatistics(essOwner);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or OverflowException)
            {
            }
            try
            {
                // Models are queried only for a connection in "local" mode, so a missing or other
                // connection leaves modelCount and modelNames null.
                var connection = ollama.Current.Connection;
                if (connection is not null && connection.Mode == "local")
                {
                    // The linked source cancels the query after two seconds or when the caller
                    // cancels, whichever comes first.
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    deadline.CancelAfter(TimeSpan.FromSeconds(2));
                    var names = await OllamaClient.GetLocalModelNamesAsync(connection, deadline.Token);
                    modelCount = names.Count;
                    // modelCount keeps the full total, while the reported names skip any over 128
                    // characters and stop at 30.
                    modelNames = names.Where(name => name.Length <= 128).Take(30).ToArray();
                }
            }
            catch (Exception error) when (error is ArgumentException or HttpRequestException or IOException or InvalidOperationException
                or System.Text.Json.JsonException)
            {
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
            }
            // The last flag marks a trimmed list: 45 models give 30 names and true, 10 short names
            // give false, and it is null when no models were queried.
            return new(mode1, mode2, mode3, archived, modelCount,
                essStatistics?.total, essStatistics?.complete, essStatistics?.needsSourceFiles, theme, modelNames,
                modelCount.HasValue ? modelCount.Value != modelNames?.Count : null);
        }

        /// <summary>
        /// Statistics are gathered with claimRegistry set, then the PC details task is awaited, and
        /// both go to the online usage report under the "TorvetoLocal.LicenseRefresh" event name.
        /// The integer result is whatever ReportUsageAsync returns.
        /// </summary>
        public async Task<int> ReportLicenseRefreshAsync(Guid owner, string proof, string? theme, CancellationToken ct)
        {
            var statistics = await this.CollectUsageStatisticsAsync(owner, theme, ct, true);
            // WaitAsync lets the caller's token end this wait even if the usagePc task has not
            // finished.
            var pc = await this.usagePc.WaitAsync(ct);
            return await this.online.ReportUsageAsync(proof, this.installation, "TorvetoLocal.LicenseRefresh", this.appVersion, pc, statistics, null, ct);
        }

        /// <summary>
        /// Synchronous despite the Task signature; it stores the session with the owner, proof and
        /// expiry, and null for the other two fields.
        /// </summary>
        public Task SaveCloudSession(Guid localUser, Guid owner, string proof, DateTimeOffset expires, CancellationToken ct)
        {
            lock (this.sessionGate)
                this.cloudSessions[localUser] = new(owner, null, proof, expires, null);
            return Task.CompletedTask;
        }

        public WindowsUpdateService CreateUpdateService(IServiceProvider services)
        {
            // The installer launcher is passed only when the application is installed; otherwise
            // the service gets null in its place.
            return new WindowsUpdateService(
                this.updateClient, this.updateKey, this.directory,
                WindowsUpdateService.IsInstalled() ? WindowsUpdateService.LaunchInstaller : null,
                services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<WindowsUpdateService>>(),
                services.GetRequiredService<IHostApplicationLifetime>());
        }

        public void ConfigureHttpSys(Microsoft.AspNetCore.Server.HttpSys.HttpSysOptions options)
        {
            // Both loopback names are registered so the browser can reach the host through either
            // one on the chosen port.
            options.UrlPrefixes.Add($"http://127.0.0.1:{this.port}/");
            options.UrlPrefixes.Add($"http://localhost:{this.port}/");
            options.Authentication.Schemes = Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes.NTLM |
                Microsoft.AspNetCore.Server.HttpSys.AuthenticationSchemes.Negotiate;
            // With anonymous access turned off, every request must complete NTLM or Negotiate
            // authentication before it reaches a handler.
            options.Authentication.AllowAnonymous = false;
            // The limit is 256 MiB plus 64 KiB: 268,435,456 + 65,536 = 268,500,992 bytes.
            options.MaxRequestBodySize = 256L * 1024 * 1024 + 64L * 1024;
        }

        public void OnStarted()
        {
            // The ready event is set before the browser is opened, so waiters are released even
            // when no browser is launched.
            this.ready?.Set();
            if (this.openBrowser)
                WindowsDesktopInstance.OpenBrowser(this.port);
        }

        public void OnStopping()
        {
            this.ready?.Reset();
        }

        /// <summary>
        /// If the request has no session header, the user comes from the active identity that
        /// matches the external issuer and subject, and may be null. Otherwise the session is
        /// required and its user id is returned.
        /// </summary>
        public Guid? FindSignedInUser(ref ExternalSignIn signIn)
        {
            if (!signIn.ctx.Request.Headers.ContainsKey(SessionHeader))
                return this.identities!.FindActiveUser(signIn.external.Issuer, signIn.external.Subject);
            return RequireSession(signIn.ctx).Item2;
        }

        public object SessionInfo(Microsoft.AspNetCore.Http.HttpContext ctx)
        {
            // cloudHistory is true only when no legacy pairing client is configured.
            return new { token = RequireSession(ctx).Item1, mode = "windows", cloudHistory = this.legacyPairing is null };
        }

        public IReadOnlyDictionary<string, DateOnly?>? ReadTimelineRegistry(Microsoft.AspNetCore.Http.HttpContext ctx, WebProject project)
        {
            // Only projects whose ESS origin kind is "justice" have a timeline registry; all
            // others get null.
            if (project.EssOrigin?.Kind != "justice")
                return null;
            var actorId = RequireSession(ctx).Item2;
            var actorMode = this.offline!.EssMode(actorId);
            // The ESS account is looked up only when the actor's access mode is not None. With no
            // account the result is null, and the mode being FirstPage is passed on as a flag.
            var actorAccount = actorMode != Torveto.Local.Access.EssAccessMode.None
                ? this.offline.EssAccount(actorId) : null;
            return actorAccount is { } account
                ? ProjectEssProvenance.ReadTimelineRegistry(
                    project, EssStorage(ctx).Local, actorId, account,
                    actorMode == Torveto.Local.Access.EssAccessMode.FirstPage) : null;
        }

        public Task<IResult> OpenProjectFolder(string id, Microsoft.AspNetCore.Http.HttpContext ctx)
        {
            // The folder comes from the local project record for the id.
            return OpenFolderInExplorer(ctx, this.localProjects!.Get(id).Folder);
        }

        public Task<IResult> ResolveCloudProject(string id, Microsoft.AspNetCore.Http.HttpContext ctx)
        {
            // Unlike the other owner-based endpoints, this one names the result type explicitly
            // and passes true as the third flag.
            return this.WithCloudOwnerAsync<WebProject>(id, ctx, (_, owner, validate, ct) =>
                this.cloudConnections!.ResolveAsync(id, owner, validate, ct),
                false, false, true);
        }

        public Task<IResult> ListCloudProjects(string id, string? after, Microsoft.AspNetCore.Http.HttpContext ctx)
        {
            return this.WithCloudOwnerAsync(id, ctx, (session, owner, validate, ct) =>
                this.cloudConnections!.ListAsync(id, session, owner, validate, after, ct), false, false, false);
        }

        public Task<IResult> PrepareCloudProject(string id, WindowsWebHost.CloudProjectPrepareRequest input,
            Microsoft.AspNetCore.Http.HttpContext ctx)
        {
            return this.WithCloudOwnerAsync(id, ctx, (session, owner, validate, ct) =>
                this.cloudConnections!.PrepareAsync(id, input.ProjectId, session, owner, validate, ct), false, false, false);
        }

        public Task<IResult> ConfirmCloudProject(string id, WindowsWebHost.CloudProjectConfirmRequest input,
            Microsoft.AspNetCore.Http.HttpContext ctx)
        {
            return this.WithCloudOwnerAsync(id, ctx, (session, owner, validate, ct) =>
                this.cloudConnections!.ConfirmAsync(id, input.PreviewId, session, owner, validate, ct), false, false, false);
        }

        public Task<IResult> ListCloudHistory(string id, string? after, bool? archived,
            Microsoft.AspNetCore.Http.HttpContext ctx)
        {
            // A missing archived query value counts as false.
            return this.WithCloudProjectAsync(id, ctx, (session, project, _, ct) =>
                this.cloudHistory!.ListAsync(session, project, after, ct, archived == true), false, true);
        }

        public Task<IResult> ReadCloudChat(string id, string threadId, Microsoft.AspNetCore.Http.HttpContext ctx)
        {
            return this.WithCloudProjectAsync(id, ctx, (session, project, validate, ct) =>
                this.cloudQuestions!.ReadChatAsync(id, session, project, threadId, validate, ct), false, true);
        }

        public Task<IResult> SaveCloudChatDocuments(string id, string threadId, CloudChatDocuments input,
            Microsoft.AspNetCore.Http.HttpContext ctx)
        {
            return this.WithCloudProjectAsync(id, ctx, (session, project, validate, ct) =>
                this.cloudQuestions!.SaveChatDocumentsAsync(id, session, project, threadId, input, validate, ct),
                false, false);
        }

        public Task<IResult> ChangeCloudChatState(string id, string threadId, string action, Microsoft.AspNetCore.Http.HttpContext ctx)
        {
            return this.WithCloudProjectAsync(id, ctx, (session, project, validate, ct) =>
                this.cloudQuestions!.ChangeChatStateAsync(id, session, project, threadId, action, validate, ct),
                false, false);
        }

        public Task<IResult> GetCloudCapability(string id, Microsoft.AspNetCore.Http.HttpContext ctx)
        {
            // The project argument is not used here, and the first flag is true, as it is for
            // ListCloudJobs.
            return this.WithCloudProjectAsync(id, ctx, (session, _, validate, ct) =>
                this.cloudQuestions!.GetCapabilityAsync(id, session, validate, ct), true, false);
        }

        public Task<IResult> PlanCloudResearch(string id, CloudResearchRequest input,
            Microsoft.AspNetCore.Http.HttpContext ctx)
        {
            return this.WithCloudProjectAsync(id, ctx, (session, _, validate, ct) =>
                this.cloudResearch!.PlanAsync(id, session, input, validate, ct), false, false);
        }

        public Task<IResult> StartCloudResearch(string id, CloudResearchRequest input, Microsoft.AspNetCore.Http.HttpContext ctx)
        {
            // The request state is captured in a CloudResearchStart object, and its StartAsync
            // method serves as the callback in place of a lambda.
            var start = new WindowsWebHost.CloudResearchStart { host = this, ctx = ctx, id = id, input = input };
            return this.WithCloudProjectAsync<object>(start.id, start.ctx, start.StartAsync, false, false);
        }

        public Task<IResult> AskCloud(string id, CloudAskRequest input, Microsoft.AspNetCore.Http.HttpContext ctx)
        {
            return this.WithCloudProjectAsync(id, ctx, (session, project, validate, ct) =>
                this.cloudQuestions!.AskAsync(id, session, input, validate, ct, project), false, false);
        }

        public Task<IResult> GetCloudJobStatus(string id, Guid chatId, Microsoft.AspNetCore.Http.HttpContext ctx)
        {
            // No validation callback is forwarded; the fourth argument to JobStatusAsync is null.
            return this.WithCloudProjectAsync(id, ctx, (session, project, _, ct) =>
                this.cloudHistory!.JobStatusAsync(session, project, chatId, null, ct), false, false);
        }

        public Task<IResult> ListCloudJobs(string id,
            Microsoft.AspNetCore.Http.HttpContext ctx)
        {
            // HistoryProjectId is read from the local project inside the callback, so that lookup
            // runs only when the owner wrapper calls it.
            return this.WithCloudOwnerAsync(id, ctx, (session, owner, validate, ct) => this.cloudConnections!.JobsAsync(
                    session, owner, this.localProjects!.Get(id).HistoryProjectId, validate, ct),
                true, false, false);
        }
    }

    private sealed partial class StaticRoutes
    {
        internal IResult Logo()
        {
            // The path is built from AppContext.BaseDirectory, not the working directory, so files
            // resolve the same way whatever directory the process starts in. Each script and
            // stylesheet route below repeats this pattern with its own file name and an explicit
            // UTF-8 content type.
            return Results.File(Path.Combine(AppContext.BaseDirectory, "wwwroot", "logo", "torveto_ai_local_logo_transparent.png"), "image/png");
        }

        internal IResult AppScript()
        {
            return Results.File(Path.Combine(AppContext.BaseDirectory, "wwwroot", "app.js"), "text/javascript; charset=utf-8");
        }

        internal IResult AppStyles()
        {
            return Results.File(Path.Combine(AppContext.BaseDirectory, "wwwroot", "app.css"), "text/css; charset=utf-8");
        }

        internal IResult TimelineExportScript()
        {
            return Results.File(Path.Combine(AppContext.BaseDirectory, "wwwroot", "timeline-export.js"), "text/javascript; charset=utf-8");
        }

        internal IResult TimelineCompareScript()
        {
            return Results.File(Path.Combine(AppContext.BaseDirectory, "wwwroot", "timeline-compare.js"), "text/javascript; charset=utf-8");
        }

        internal IResult DialogsScript()
        {
            return Results.File(Path.Combine(AppContext.BaseDirectory, "wwwroot", "dialogs.js"), "text/javascript; charset=utf-8");
        }

        internal IResult DialogsStyles()
        {
            return Results.File(Path.Combine(AppContext.BaseDirectory, "wwwroot", "dialogs.css"), "text/css; charset=utf-8");
        }

        internal IResult SupportScript()
        {
            return Results.File(Path.Combine(AppContext.BaseDirectory, "wwwroot", "support.js"), "text/javascript; charset=utf-8");
        }

        internal IResult AccountDetailsScript()
        {
            return Results.File(Path.Combine(AppContext.BaseDirectory, "wwwroot", "account-details.js"), "text/javascript; charset=utf-8");
        }

        internal IResult DocumentSelectionsScript()
        {
            return Results.File(Path.Combine(AppContext.BaseDirectory, "wwwroot", "document-selections.js"), "text/javascript; charset=utf-8");
        }

        internal IResult KnowledgeFiltersScript()
        {
            return Results.File(Path.Combine(AppContext.BaseDirectory, "wwwroot", "knowledge-filters.js"), "text/javascript; charset=utf-8");
        }

        internal IResult KnowledgeTopicsScript()
        {
            return Results.File(Path.Combine(AppContext.BaseDirectory, "wwwroot", "knowledge-topics.js"), "text/javascript; charset=utf-8");
        }

        internal IResult CitationReviewScript()
        {
            return Results.File(Path.Combine(AppContext.BaseDirectory, "wwwroot", "citation-review.js"), "text/javascript; charset=utf-8");
        }

        internal IResult SupportStyles()
        {
            return Results.File(Path.Combine(AppContext.BaseDirectory, "wwwroot", "support.css"), "text/css; charset=utf-8");
        }

        internal IResult OllamaStatusScript()
        {
            return Results.File(Path.Combine(AppContext.BaseDirectory, "wwwroot", "ollama-status.js"), "text/javascript; charset=utf-8");
        }

        internal object SignedInState()
        {
            // Fixed payload that reports the session as signed in, with a user-facing message.
            return new { state = "signed_in", message = "Prihlásenie je aktívne." };
        }

        internal IResult ManualCodeGone()
        {
            // Answers with status 410 and a JSON error message instead of accepting a manually
            // typed code.
            return Results.Json(new { error = "Voľné zadávanie kódu bolo nahradené overeným pripojením projektu. Obnov aplikáciu." }, statusCode: StatusCodes.Status410Gone);
        }

        internal IResult WindowsScript()
        {
            return Results.File(Path.Combine(AppContext.BaseDirectory, "wwwroot", "windows.js"), "text/javascript; charset=utf-8");
        }

        internal IResult WindowsChatScript()
        {
            return Results.File(Path.Combine(AppContext.BaseDirectory, "wwwroot", "windows-chat.js"), "text/javascript; charset=utf-8");
        }

        internal IResult WindowsStyles()
        {
            return Results.File(Path.Combine(AppContext.BaseDirectory, "wwwroot", "windows.css"), "text/css; charset=utf-8");
        }
    }
}
