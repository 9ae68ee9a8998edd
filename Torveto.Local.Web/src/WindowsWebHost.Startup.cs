/*
 * Starts the local Windows web server and keeps it running until shutdown. It resolves and checks
 * a state directory, then uses a named ready signal to defer to another desktop instance already
 * serving the same directory and port. It opens the identity and entitlement stores and builds the
 * session, pairing, licensing, cloud, court-portal and local-model services once. Endpoint lambdas
 * capture these objects, so every request shares the same stores, session registry, job queue and
 * lock objects. Static pages and scripts need no session; everything under /api passes a session
 * middleware and then each handler's own same-origin and session or admin checks.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Torveto.Local.Access;
using Torveto.Local.Identity;
using Torveto.Local.Identity.Sqlite;
using Torveto.Local.Licensing;
using Torveto.Local.Online;
using Torveto.Local.Pilot;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

[SupportedOSPlatform("windows")]
internal static partial class WindowsWebHost
{
    /// <summary>
    /// Runs the whole startup path. With initialize set, it only prepares storage and returns
    /// without configuring a server. Otherwise it blocks inside app.Run until the host stops. A
    /// null package means every value comes from settings and environment variables; a non-null
    /// package supplies issuer, URIs, keys, pairing mode and update data directly.
    /// </summary>
    public static void Run(
        WebApplicationBuilder builder,
        int port,
        bool initialize,
        WindowsDesktopPackage? package,
        bool openBrowser)
    {
        // Unpackaged runs take the directory from the Setting helper. Packaged runs use the
        // environment variable when it is set, and otherwise a fixed folder under the current
        // user's local application-data directory.
        var directory = package is null
            ? Setting("TORVETO_WINDOWS_STATE_DIR")
            : Environment.GetEnvironmentVariable("TORVETO_WINDOWS_STATE_DIR")
                ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TorvetoAILocalState");
        // Normalizing first makes the ancestor walk below see absolute paths, with "." and ".."
        // segments already resolved. For example, a relative "state" with working directory
        // C:\Work becomes C:\Work\state.
        directory = Path.GetFullPath(directory);
        // Walks from the directory itself up to the drive root and stops startup if any existing
        // level is a reparse point, such as a symbolic link or junction. For C:\Data\State it
        // checks C:\Data\State, then C:\Data, then C:\. A level that does not exist yet is
        // skipped, because Exists is false for it.
        for (var current = new DirectoryInfo(directory);
            current is not null;
            current = current.Parent)
        {
            if (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Adresár Windows režimu musí byť bez presmerovaní.");
        }
        // Starts as true so that runs which open no ready signal (unpackaged, or initialization)
        // always continue as the serving process.
        var owner = true;
        // Only a packaged run that is not initializing opens the named signal, keyed by the
        // directory without its trailing separator plus the port. OpenReadySignal reports through
        // owner whether this process should serve. The handle is disposed when Run returns, which
        // for the owner happens after the server has stopped.
        using var ready = package is not null && !initialize
            ? WindowsDesktopInstance.OpenReadySignal(
                Path.TrimEndingDirectorySeparator(directory),
                port,
                out owner)
            : null;
        // owner can only be false after OpenReadySignal ran, so ready is non-null here. Another
        // process holds the signal, so this one waits up to ten seconds for it to be set. On
        // success it only opens the browser on that port. On timeout it prints an error and sets
        // exit code 1. Either way it returns without serving.
        if (!owner)
        {
            if (ready!.WaitOne(TimeSpan.FromSeconds(10)))
            {
                if (openBrowser)
                    WindowsDesktopInstance.OpenBrowser(port);
            }
            else
            {
                Console.Error.WriteLine(
                    "Torveto AI Local sa spúšťa alebo ukončuje. Skúste to znova o chvíľu.");
                Environment.ExitCode = 1;
            }
            return;
        }
        // Only packaged runs create the directory. Unpackaged runs need it to exist already, and
        // the check below stops startup otherwise.
        if (package is not null)
            Directory.CreateDirectory(directory);
        if (!Directory.Exists(directory))
            throw new DirectoryNotFoundException(
                "Vytvorte lokálny adresár Windows režimu s prístupom pre účet služby.");
        // Both SQLite databases sit directly inside the checked state directory.
        var identityDatabase = Path.Combine(directory, "identity.sqlite");
        var entitlementDatabase = Path.Combine(directory, "entitlements.sqlite");
        // For packaged runs, PrepareDesktopState readies the directory and both databases and
        // returns the installation value. Unpackaged runs leave it null here and read it from a
        // setting further down.
        var installation = package is null
            ? null
            : PrepareDesktopState(directory, identityDatabase, entitlementDatabase);
        // Initialization mode ends here, before any store is opened for serving or any endpoint is
        // mapped. Unpackaged runs create the stores through InitializeState. Packaged runs were
        // already prepared by PrepareDesktopState above, so they only print the confirmation.
        if (initialize)
        {
            if (package is null)
                InitializeState(identityDatabase, entitlementDatabase);
            Console.WriteLine("Úložisko Windows režimu je pripravené.");
            return;
        }
        // Issuer, backend origin, verification URI and public keys each come from the package when
        // one is present, and from settings otherwise. Both URIs are parsed as absolute, so a
        // relative or malformed setting makes the Uri constructor throw and startup stops.
        var issuer = package?.Issuer ?? Setting("TORVETO_WINDOWS_ISSUER");
        if (installation is null)
            installation = Setting("TORVETO_WINDOWS_INSTALLATION");
        var origin = package?.BackendOrigin
            ?? new Uri(Setting("TORVETO_WINDOWS_BE_ORIGIN"), UriKind.Absolute);
        var verificationUri = package?.VerificationUri
            ?? new Uri(Setting("TORVETO_WINDOWS_VERIFICATION_URI"), UriKind.Absolute);
        var keys = package?.PublicKeys
            ?? WindowsLicenseKeys.Read(
                Setting("TORVETO_LOCAL_PUBLIC_KEY_PATH"),
                Setting("TORVETO_LOCAL_KEY_ID"));
        var pairingProfile = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(
                $"{issuer}\n{origin.AbsoluteUri}\n{verificationUri.AbsoluteUri}\n{keys.Keys.Single()}")));
        // Both stores are opened with OpenExisting, so they are expected to be in place from
        // initialization or desktop preparation. The four Prepare calls run at once, before the
        // identity store is handed to any service below.
        var identities = IdentityStore.OpenExisting(identityDatabase);
        var entitlements = SqliteEntitlementCache.OpenExisting(entitlementDatabase);
        identities.PrepareEssProjectLinks();
        identities.PreparePrivateChatTurns();
        identities.PrepareAccountProfiles();
        identities.PrepareUserSettings();
        // The checkpoint depends on both the state directory and the installation value. The same
        // instance is given to offline access and to the online entitlement refresh, so both work
        // against one checkpoint object.
        var checkpoint = new ProtectedCheckpoint(new ProtectedClockCheckpointStore(
            directory,
            installation));
        // Offline product access combines the two stores, the checkpoint, the verification keys,
        // the issuer and the installation value. It is handed to both the Windows session service
        // and the project access service.
        var offline = new OfflineProductAccess(
            identities,
            entitlements,
            checkpoint,
            keys,
            issuer,
            installation);
        // One registry, created with SessionLifetime, is shared by Windows sessions and project
        // access. A session recorded at login is therefore the one that project access later
        // consults.
        var sessions = new SessionRegistry(SessionLifetime, SessionCapacity);
        var windowsSessions = new WindowsSessionService(
            sessions,
            identities,
            offline,
            SessionLifetime);
        var projects = new ProjectAccessService(sessions, identities, offline);
        // The ESS root setting is kept under the state directory. The environment variable is
        // passed through as-is, which is null when it is unset.
        var essSettings = new WindowsEssRootSettings(
            directory,
            Environment.GetEnvironmentVariable("TORVETO_WINDOWS_ESS_ROOT"));
        // The model settings are stored under the state directory, together with a flag saying
        // whether the connection is already configured through the environment.
        var ollama = new WindowsOllamaSettings(
            directory,
            OllamaConnection.IsEnvironmentConfigured);
        // A single lock object is shared by the project chats and by the cloud connections that
        // pairing registers, so both serialize on the same monitor.
        var sessionGate = new object();
        var chats = new EssProjectChats(identities, sessionGate);
        // Clients declared with using stay alive until Run returns, which happens only after
        // app.Run stops blocking. The endpoint lambdas capture them, so they remain usable for the
        // whole server lifetime. Pairing calls time out after 15 seconds and entitlement calls
        // after 20.
        using var pairing = new PairingClient(
            origin,
            verificationUri,
            TimeSpan.FromSeconds(15));
        using var online = new OnlineEntitlementClient(origin, TimeSpan.FromSeconds(20));
        using var cloudHistory = new LocalCloudHistoryClient(origin);
        using var cloudProjects = new LocalCloudProjectClient(origin);
        var cloudSessions =
            new System.Collections.Concurrent.ConcurrentDictionary<Guid, CloudAccountConnection>();
        var savedCloudSessions = new ProtectedCloudSessionStore(
            directory,
            installation,
            origin);
        // The refresh writes through the same identity store, entitlement cache and checkpoint
        // that offline access reads, using the online client for backend calls.
        var entitlementRefresh = new OnlineEntitlementRefresh(
            identities,
            entitlements,
            online,
            checkpoint,
            keys,
            issuer,
            installation);
        // Pilot ownership is kept in the state directory. Its SelectedId is read again on every
        // /pilot request, not captured once at startup.
        var pilotOwnership = new WindowsPilotOwnership(directory);
        // Local project data lives in a separate location from the state directory: the
        // environment variable when set, otherwise its own folder under local application data.
        // The same instance is registered as a singleton below, so container-resolved services and
        // the lambdas here share it.
        var localProjects = new LocalStore(Environment.GetEnvironmentVariable("TORVETO_LOCAL_DATA_DIR") ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TorvetoAILocal"));
        var usagePc = Task.Run(WindowsHardwareInfo.ReadUsagePcAsync);
        var appVersion = typeof(WindowsWebHost).Assembly.GetName().Version!.ToString();
        // Pairing mode comes from the package, then from the environment variable, and defaults to
        // "v2". Any value other than the two accepted ones stops startup.
        var pairingMode = package?.PairingMode
            ?? Environment.GetEnvironmentVariable("TORVETO_WINDOWS_PAIRING_MODE")
            ?? "v2";
        if (pairingMode is not ("v2" or "legacy-test"))
            throw new ArgumentException("Neznámy režim párovania.");
        // legacy-test is accepted only when both the issuer and the origin equal the one fixed test
        // host that WindowsPairingService and WindowsDesktopPackage accept too. AbsoluteUri of a
        // host-only URI always ends in a slash, so an origin configured without the slash still
        // yields the slashed form compared here.
        if (pairingMode == "legacy-test" &&
            (issuer != "https://test-issuer.example" || origin.AbsoluteUri != "https://test-issuer.example/"))
            throw new ArgumentException(
                "Staršie párovanie je dostupné iba pre izolovaný testovací Torveto.");
        // legacyPairing exists only in legacy-test mode. Whether it is null later decides whether
        // the cloud project endpoints are mapped at all.
        using var legacyPairing = pairingMode == "legacy-test"
            ? new LegacyDesktopPairingClient()
            : null;
        // The shared state of this run (HostScope, WindowsWebHost.ScopeHandlers.cs): its usage
        // report and cloud connection become the pairing callbacks, and the handlers of
        // WindowsWebHost.EssHandlers/.ScopeGuards read it.
        var scope = new HostScope
        {
            pilotOwnership = pilotOwnership, localProjects = localProjects, essSettings = essSettings,
            ollama = ollama, usagePc = usagePc, online = online, installation = installation,
            appVersion = appVersion, sessionGate = sessionGate, cloudSessions = cloudSessions,
            directory = directory, port = port, ready = ready!, openBrowser = openBrowser, // ready: null when unpackaged; Run signals it itself
            pairingMode = pairingMode, pairingProfile = pairingProfile, offline = offline,
            identities = identities, issuer = issuer, cloudHistory = cloudHistory,
            legacyPairing = legacyPairing!, origin = origin, windowsSessions = windowsSessions,
            sessions = sessions, savedCloudSessions = savedCloudSessions, projects = projects,
            chats = chats
        };
        // Both branches pass the same entitlement refresh, Windows session service and usage
        // report. The v2 branch uses the pairing client and opens the cloud session at once; the
        // legacy branch uses the legacy client plus the online entitlement client and only keeps
        // the proof (SaveCloudSession), since legacy-test maps no cloud routes.
        var desktopPairing = legacyPairing is null
            ? new WindowsPairingService(
                pairing,
                entitlementRefresh,
                windowsSessions,
                reportUsage: scope.ReportLicenseRefreshAsync,
                connectCloud: scope.ConnectCloudAsync)
            : new WindowsPairingService(
                legacyPairing,
                online,
                entitlementRefresh,
                windowsSessions,
                reportUsage: scope.ReportLicenseRefreshAsync,
                connectCloud: scope.SaveCloudSession);
        // attempts wraps the chosen pairing service with the installation value and both URIs. The
        // /api/windows/pairings start and poll endpoints go through it.
        var attempts = new WindowsWebPairings(
            desktopPairing,
            installation,
            origin,
            verificationUri);
        var essArchiveGate = new object();
        using var justiceSessions = new JusticeSessions();
        using var justiceLogins = new JusticeWebLogins(justiceSessions);
        (scope.attempts, scope.essArchiveGate, scope.justiceSessions, scope.justiceLogins) =
            (attempts, essArchiveGate, justiceSessions, justiceLogins);
        using var updateClient = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false
        })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        // The update public key is read from the application's base directory only for packaged
        // runs. Unpackaged runs pass null for the key.
        var updateKey = package is null
            ? null
            : WindowsUpdateFeed.ReadPublicKey(AppContext.BaseDirectory);
        // The update service is registered as a singleton and then as a hosted service through a
        // factory that resolves that same singleton. The container therefore holds one instance,
        // which runs in the background and can also be injected; HostScope.CreateUpdateService
        // builds it from the update client, key and state directory.
        (scope.updateClient, scope.updateKey) = (updateClient, updateKey);
        builder.Services.AddSingleton(scope.CreateUpdateService);
        builder.Services.AddHostedService(services =>
            services.GetRequiredService<WindowsUpdateService>());
        // Every registration has to happen before builder.Build below, because the service
        // collection becomes read-only once the application is built.
        builder.Services.AddAuthentication("Windows");
        builder.Services.AddSingleton(localProjects);
        builder.Services.AddSingleton(ollama);
        builder.Services.AddSingleton<ChatStore>();
        builder.Services.AddSingleton<JobQueue>();
        // HostScope.ConfigureHttpSys listens on 127.0.0.1 and localhost at the port and turns off
        // anonymous access, so requests must arrive with Windows authentication (NTLM or
        // Negotiate). This is what gives the login endpoint its Windows identity.
        builder.WebHost.UseHttpSys(scope.ConfigureHttpSys);
        // From here on, services are resolved from the built container. The three JobQueue lookups
        // below all return the same singleton, so cloud questions, research and connections share
        // one queue.
        var app = builder.Build();
        var cloudQuestions = new CloudProjectQuestions(
            localProjects,
            app.Services.GetRequiredService<JobQueue>(),
            cloudHistory,
            cloudProjects);
        using var updateHttpClient = SupportFeedbackEndpoints.CreateClient(origin);
        using var cloudResearchClient = new CloudResearchClient(origin);
        var cloudResearch = new CloudProjectResearch(
            localProjects,
            app.Services.GetRequiredService<JobQueue>(),
            cloudResearchClient);
        var cloudConnections = new CloudProjectConnections(
            localProjects,
            app.Services.GetRequiredService<JobQueue>(),
            cloudProjects,
            cloudHistory,
            origin);
        (scope.cloudQuestions, scope.cloudResearch, scope.cloudConnections) =
            (cloudQuestions, cloudResearch, cloudConnections);
        // The static ESS handlers of WindowsWebHost.EssHandlers reach this run's state through
        // activeScope.
        activeScope = scope;
        // A ready handle exists only in a packaged serving instance, so unpackaged runs skip this
        // signaling entirely.
        if (ready is not null)
        {
            // The signal is set under SignalLock once the host has started. This wakes a second
            // launch that is waiting in the ten-second wait above, and that launch then only opens
            // the browser.
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                try
                {
                    lock (WindowsDesktopInstance.SignalLock)
                        ready.Set();
                }
                catch { }
            });
            // On shutdown, ready is reset before the end signal is set, so a launch that arrives
            // meanwhile no longer treats this server as running. When EndReadySignal returns null,
            // a manual-reset event named by WindowsDesktopInstance.End is created so that there is
            // something to set. Exceptions in either callback are discarded, so the lifetime
            // callbacks do not throw into host start or stop.
            app.Lifetime.ApplicationStopping.Register(() =>
            {
                try
                {
                    using var ended = WindowsDesktopInstance.EndReadySignal()
                        ?? new EventWaitHandle(
                            false,
                            EventResetMode.ManualReset,
                            WindowsDesktopInstance.End);
                    lock (WindowsDesktopInstance.SignalLock)
                        ready.Reset();
                    ended.Set();
                }
                catch { }
            });
        }
        // HostScope.OnStarted opens the browser on a packaged first start (openBrowser) once the
        // host listens; both also set and reset the ready signal of a packaged run.
        app.Lifetime.ApplicationStarted.Register(scope.OnStarted);
        app.Lifetime.ApplicationStopping.Register(scope.OnStopping);
        // Authentication runs before the session middleware and the endpoints, so context.User is
        // already filled when the login handler looks for the Windows account.
        app.UseAuthentication();
        // Gate for every path under /api. The segment match ignores case, so /API/x matches while
        // /apiary does not. The caller's Windows identity and its external identity are kept in
        // HttpContext.Items, where the guards of WindowsWebHost.EssHandlers/.ScopeGuards read them;
        // a request without a usable Windows identity gets 401 and never reaches routing. GateAsync
        // then asks for the session of X-Torveto-Session (all but sign-in and pairing) and turns
        // what the handlers throw into their answers (Failure). Paths outside /api pass through
        // untouched.
        app.Use(async (context, next) =>
        {
            if (!context.Request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase))
            {
                await next();
                return;
            }
            if (context.User.Identity is not System.Security.Principal.WindowsIdentity windows
                || Torveto.Local.Identity.Windows.WindowsIdentityBinding.FromAuthenticatedToken(windows) is not { } external)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            context.Items[typeof(System.Security.Principal.WindowsIdentity)] = windows;
            context.Items[typeof(ExternalIdentity)] = external;
            await GateAsync(context, sessions, identities, next);
        });
        // Pages, stylesheets, scripts and the logo are outside /api, so the middleware lets them
        // through without a session. They are the wwwroot files served by StaticRoutes.
        var files = new StaticRoutes();
        app.MapGet("/", () => PageFile("windows.html"));
        app.MapGet("/pilot", () => PageFile("index.html"));
        app.MapGet("/prirucka.html", () => PageFile("prirucka.html"));
        app.MapGet("/prirucka.css", () => PageFile("prirucka.css"));
        app.MapGet("/logo/torveto_ai_local_logo_transparent.png", files.Logo);
        // The update endpoints are open only to the same-origin page of the user who runs this
        // process.
        WindowsUpdateEndpoints.Map(app, context => ApplicationRequestSource.IsSameOrigin(context, origin) && IsCurrentUser(context));
        app.MapGet("/app.js", files.AppScript);
        app.MapGet("/app.css", files.AppStyles);
        app.MapGet("/timeline-export.js", files.TimelineExportScript);
        app.MapGet("/timeline-compare.js", files.TimelineCompareScript);
        app.MapGet("/dialogs.js", files.DialogsScript);
        app.MapGet("/dialogs.css", files.DialogsStyles);
        app.MapGet("/support.js", files.SupportScript);
        app.MapGet("/account-details.js", files.AccountDetailsScript);
        app.MapGet("/document-selections.js", files.DocumentSelectionsScript);
        app.MapGet("/knowledge-filters.js", files.KnowledgeFiltersScript);
        app.MapGet("/knowledge-topics.js", files.KnowledgeTopicsScript);
        app.MapGet("/citation-review.js", files.CitationReviewScript);
        app.MapGet("/support.css", files.SupportStyles);
        // Support feedback reads its context (installation, proof, diagnostics, bound account)
        // from the host scope. The HTTP client used for it was created for the backend origin.
        SupportFeedbackEndpoints.Map(app, updateHttpClient,
            (context, receiverVersion, ct) => ApplicationRequestSource.IsSameOrigin(context, origin)
                ? scope.SupportContextAsync(context, ct, receiverVersion)
                : throw new UnauthorizedAccessException());
        app.MapGet("/ollama-status.js", files.OllamaStatusScript);
        // Requests from another origin get 401 here even though the middleware has already
        // accepted their Windows identity.
        app.MapGet("/api/session",
            (HttpContext context) => ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Json(scope.SessionInfo(context))
                : Results.Unauthorized());
        // The profile is built from the installation value and the account bound to the session.
        app.MapGet("/api/account", (HttpContext context) => AccountProfileData(scope, context));
        PilotProjectEndpoints.Map(app, ReadOllamaStatus, (context, project) => scope.ReadTimelineRegistry(context, project)!);
        // Every project and cloud handler below first checks the origin; the session, account and
        // binding checks run inside the host scope's handlers.
        app.MapPost("/api/projects/{id}/open-folder",
            (string id, HttpContext context) => ApplicationRequestSource.IsSameOrigin(context, origin)
                ? scope.OpenProjectFolder(id, context)
                : Task.FromResult(Results.Unauthorized()));
        // The cloud project, history, research and job endpoints are mapped only in v2 pairing
        // mode. In legacy-test mode these routes do not exist.
        if (legacyPairing is null)
        {
            // Resolving binds the local project to its own history project unless it is bound
            // already.
            app.MapPost("/api/projects/{id}/cloud-history/project",
                (string id, HttpContext context) => Cloud(context, () => scope.ResolveCloudProject(id, context)));
            // With an external key, resolving reads the account's cloud project of that key.
            app.MapPost("/api/projects/{id}/cloud-project/resolve",
                (string id, ForeignKeyRequest? request, HttpContext context) => Cloud(context, () => request?.ExternalKey is { } key
                    ? scope.WithCloudOwnerAsync(id, context, (session, owner, _, ct) => cloudProjects.GetAsync(session, owner, key, ct))
                    : scope.ResolveCloudProject(id, context)));
            // One page of the account's online projects, starting after the given cursor.
            app.MapGet("/api/projects/{id}/cloud-projects",
                (string id, string? after, HttpContext context) => Cloud(context, () => scope.ListCloudProjects(id, after, context)));
            // Linking runs in two steps: prepare stores a five-minute preview of the chosen (or a
            // newly claimed) online project, and confirm uses that preview once.
            app.MapPost("/api/projects/{id}/cloud-project/prepare",
                (string id, CloudProjectPrepareRequest request, HttpContext context) => Cloud(context, () => scope.PrepareCloudProject(id, request, context)));
            app.MapPost("/api/projects/{id}/cloud-project/confirm",
                (string id, CloudProjectConfirmRequest request, HttpContext context) => Cloud(context, () => scope.ConfirmCloudProject(id, request, context)));
            // A missing archived query value counts as false.
            app.MapGet("/api/projects/{id}/cloud-history",
                (string id, string? after, bool? archived, HttpContext context) => Cloud(context, () => scope.ListCloudHistory(id, after, archived, context)));
            app.MapGet("/api/projects/{id}/cloud-history/{threadId}",
                (string id, string threadId, HttpContext context) => Cloud(context, () => scope.ReadCloudChat(id, threadId, context)));
            // Updates the document context of one cloud chat thread.
            app.MapPatch("/api/projects/{id}/cloud-history/{threadId}/documents",
                (string id, string threadId, CloudChatDocuments request, HttpContext context) => Cloud(context, () => scope.SaveCloudChatDocuments(id, threadId, request, context)));
            // The action segment is forwarded unchanged.
            app.MapPost("/api/projects/{id}/cloud-history/{threadId}/state/{action}",
                (string id, string threadId, string action, HttpContext context) => Cloud(context, () => scope.ChangeCloudChatState(id, threadId, action, context)));
            // The project's saved cloud answers (its history threads), under an answers property.
            app.MapGet("/api/projects/{id}/cloud-answers",
                (string id, HttpContext context) => Cloud(context, () => scope.WithCloudProjectAsync(id, context,
                    async (session, project, _, ct) => new { answers = await cloudHistory.ListAsync(session, project, null, ct) }, false, true)));
            app.MapPost("/api/projects/{id}/cloud-research/plan",
                (string id, CloudResearchRequest request, HttpContext context) => Cloud(context, () => scope.PlanCloudResearch(id, request, context)));
            app.MapPost("/api/projects/{id}/cloud-research/jobs",
                (string id, CloudResearchRequest request, HttpContext context) => Cloud(context, () => scope.StartCloudResearch(id, request, context)));
            app.MapPost("/api/projects/{id}/cloud-answers",
                (string id, CloudAskRequest request, HttpContext context) => Cloud(context, () => scope.AskCloud(id, request, context)));
            // With the :guid route constraint, a segment that is not a GUID does not match.
            app.MapGet("/api/projects/{id}/cloud-jobs/{chatId:guid}/active",
                (string id, Guid chatId, HttpContext context) => Cloud(context, () => scope.GetCloudJobStatus(id, chatId, context)));
            app.MapGet("/api/projects/{id}/cloud-jobs",
                (string id, HttpContext context) => Cloud(context, () => scope.ListCloudJobs(id, context)));
            // One turn's job status, and its recovery, read from the project's bound history.
            app.MapGet("/api/projects/{id}/cloud-jobs/{chatId:guid}/{turnId:guid}",
                (string id, Guid chatId, Guid turnId, HttpContext context) => Cloud(context, () => scope.WithCloudProjectAsync(id, context,
                    (session, project, _, ct) => cloudHistory.JobStatusAsync(session, project, chatId, turnId, ct), false, false)));
            app.MapPost("/api/projects/{id}/cloud-jobs/{chatId:guid}/{turnId:guid}/recover",
                (string id, Guid chatId, Guid turnId, HttpContext context) => Cloud(context, () => scope.WithCloudProjectAsync(id, context,
                    (session, project, validate, ct) => cloudQuestions.RecoverAsync(id, session, project, chatId, turnId, validate, ct), false, false)));
        }
        // The Windows scripts and stylesheet are mapped in both pairing modes.
        app.MapGet("/windows.js", files.WindowsScript);
        app.MapGet("/windows-chat.js", files.WindowsChatScript);
        app.MapGet("/windows.css", files.WindowsStyles);
        // A login creates a session only for a same-origin request authenticated by Windows whose
        // identity maps to an active local user allowed to use the product; otherwise 401.
        app.MapPost("/api/windows/login",
            (HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : SignIn(context, windowsSessions.StartFromVerifiedWindowsToken(GetIdentity(context))));
        app.MapGet("/api/windows/session", (HttpContext context) => ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Json(scope.SessionInfo(context))
            : Results.Unauthorized());
        // Account details require a same-origin request and a session; each failure gives 401.
        app.MapGet("/api/windows/account", (HttpContext context) =>
            ApplicationRequestSource.IsSameOrigin(context, origin)
                ? AccountProfileData(scope, context)
                : Results.Unauthorized());
        app.MapPost("/api/windows/projects/choose-folder",
            async (HttpContext context) => ApplicationRequestSource.IsSameOrigin(context, origin)
                ? await ChooseFolder(context)
                : Results.Unauthorized());
        // Settings endpoints need an admin session: a session of the Windows user who runs this
        // process. A same-origin caller without one gets AdminSessionRequired, a response separate
        // from plain 401.
        app.MapGet("/api/windows/settings/ess-root", (HttpContext context) =>
            !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsAdminSession(scope, context) is null
                ? AdminSessionRequired()
                : Results.Json(new { folder = essSettings.Current.Folder }));
        app.MapPost("/api/windows/settings/ess-root/choose-folder",
            async (HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : WindowsAdminSession(scope, context) is null
                ? AdminSessionRequired()
                : await ChooseFolder(context));
        // The submitted folder is saved only after both the origin and admin checks pass; a folder
        // the settings refuse gives 400 with the reason.
        app.MapPost("/api/windows/settings/ess-root",
            (HttpContext context, EssRootRequest request) =>
            {
                if (!ApplicationRequestSource.IsSameOrigin(context, origin)) return Results.Unauthorized();
                if (WindowsAdminSession(scope, context) is null) return AdminSessionRequired();
                try { return Results.Json(new { folder = essSettings.Save(request.Folder).Folder }); }
                catch (Exception error) when (error is ArgumentException or IOException or InvalidOperationException)
                {
                    return Results.BadRequest(Message(error.Message));
                }
            });
        app.MapGet("/api/windows/settings/ollama", async (HttpContext context) =>
        {
            if (!ApplicationRequestSource.IsSameOrigin(context, origin)) return Results.Unauthorized();
            if (WindowsAdminSession(scope, context) is not { } admin) return AdminSessionRequired();
            return Results.Json(await OllamaStatus.ReadAsync(ollama.Current, true, identities.ReadDefaultModel(admin), null, context.RequestAborted));
        });
        // Built after app.Build because it needs the application lifetime and a logger from the
        // container.
        var ollamaModelManagement = new OllamaModelManagement(
            app.Lifetime,
            app.Services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<OllamaModelManagement>>());
        // The model endpoints take the admin's session (Guid.Empty for another user, who gets no
        // defaults) and allow changes only to a same-origin admin.
        OllamaModelEndpoints.Map(
            app,
            ollama,
            ollamaModelManagement,
            identities,
            context => WindowsAdminSession(scope, context) ?? Guid.Empty,
            context => ApplicationRequestSource.IsSameOrigin(context, origin) && WindowsAdminSession(scope, context) is not null);
        // Failed saves answer 400 with the settings as currently stored and the error message.
        app.MapPost("/api/windows/settings/ollama",
            async (HttpContext context, OllamaSettingsRequest request) =>
            {
                if (!ApplicationRequestSource.IsSameOrigin(context, origin)) return Results.Unauthorized();
                if (WindowsAdminSession(scope, context) is not { } admin) return AdminSessionRequired();
                WindowsOllamaSettings.Snapshot saved;
                try { saved = ollama.Save(request); }
                catch (Exception error)
                {
                    return Results.Json(new { settings = OllamaStatus.Profile(ollama.Current, true), message = error.Message }, statusCode: StatusCodes.Status400BadRequest);
                }
                return Results.Json(await OllamaStatus.ReadAsync(saved, true, identities.ReadDefaultModel(admin), null, context.RequestAborted));
            });
        // Only check, install, uninstall and confirm are accepted; other actions get 404 before any
        // installer work.
        app.MapPost("/api/windows/settings/ollama/installation/{action}",
            async (HttpContext context, string action, OllamaSettingsRequest request) =>
            {
                if (!ApplicationRequestSource.IsSameOrigin(context, origin))
                    return Results.Unauthorized();
                if (WindowsAdminSession(scope, context) is null)
                    return AdminSessionRequired();
                if (action is not ("check" or "install" or "uninstall" or "confirm"))
                    return Results.NotFound();
                try { return Results.Json(await OllamaInstallationAsync(ollama, action, request.ExpectedRevision, context.RequestAborted)); }
                catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    return Results.Json(new { settings = OllamaStatus.Profile(ollama.Current, true), message = error.Message }, statusCode: StatusCodes.Status400BadRequest);
                }
            });
        // Testing previews the submitted settings without saving them and reads their model
        // selection (models, the admin's default, the named model). Any failure becomes 400 with
        // only its message.
        app.MapPost("/api/windows/settings/ollama/test",
            async (HttpContext context, OllamaSettingsRequest request) =>
            {
                if (!ApplicationRequestSource.IsSameOrigin(context, origin)) return Results.Unauthorized();
                if (WindowsAdminSession(scope, context) is not { } admin) return AdminSessionRequired();
                try { return Results.Json(await OllamaStatus.ReadAsync(ollama.Preview(request), true, identities.ReadDefaultModel(admin), request.Model, context.RequestAborted)); }
                catch (Exception error) { return Results.Json(new { message = error.Message }, statusCode: StatusCodes.Status400BadRequest); }
            });
        // The default model is kept per local user.
        app.MapGet("/api/windows/settings/default-model", (HttpContext context) =>
            !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsAdminSession(scope, context) is not { } admin
                ? AdminSessionRequired()
                : Results.Json(new { model = identities.ReadDefaultModel(admin) }));
        app.MapPost("/api/windows/settings/default-model",
            (HttpContext context, DefaultModelRequest request) =>
            {
                if (!ApplicationRequestSource.IsSameOrigin(context, origin)) return Results.Unauthorized();
                if (WindowsAdminSession(scope, context) is not { } admin) return AdminSessionRequired();
                // A null model clears the default, as the model-removal conflict asks.
                if (request.Model is null) identities.ClearDefaultModel(admin);
                else identities.SaveDefaultModel(admin, request.Model);
                return Results.Json(new { model = request.Model });
            });
        // Cloud devices of the admin's account: list, and revoke one device.
        CloudDeviceEndpoints.Map(app, (context, revoke) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Task.FromResult(Results.Unauthorized())
            : WindowsAdminSession(scope, context) is null
                ? Task.FromResult(AdminSessionRequired())
                : scope.CloudDevicesAsync(context, revoke));
        // Retire and logout both require a same-origin request; both end the session of the
        // header token, and logout also drops its court-portal sign-in.
        app.MapPost("/api/windows/session/retire", (HttpContext context) => ApplicationRequestSource.IsSameOrigin(context, origin)
            ? EndSession(scope, context, false)
            : Results.Unauthorized());
        app.MapPost("/api/windows/logout", (HttpContext context) => ApplicationRequestSource.IsSameOrigin(context, origin)
            ? EndSession(scope, context, true)
            : Results.Unauthorized());
        // Logout that also drops the cloud connection of the session's user and its saved session.
        app.MapPost("/api/logout-profile", (HttpContext context) => ApplicationRequestSource.IsSameOrigin(context, origin)
            ? LogoutProfile(scope, context)
            : Results.Unauthorized());
        // The cloud state of a licensed session: online, and the assistant's warnings.
        app.MapGet("/api/activity", (HttpContext context) => ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Json(CloudActivity(scope, context))
            : Results.Unauthorized());
        // Pairing links the Windows user who runs this process to a Torveto account, so it is open
        // to that user only, before any local session exists.
        app.MapPost("/api/windows/pairings",
            async (HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin) || !IsCurrentUser(context)
                ? Results.Unauthorized()
                : Results.Json(await attempts.StartAsync(context.RequestAborted)));
        // The route constraint accepts only a GUID pairing id; an unknown attempt gives 404.
        app.MapPost("/api/windows/pairings/{id:guid}/poll",
            async (Guid id, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin) || !IsCurrentUser(context)
                ? Results.Unauthorized()
                : await attempts.PollAsync(id, context.RequestAborted, Theme(context)) is { } result
                    ? Results.Json(result)
                    : Results.NotFound());
        // Every court-portal route shares this prefix and checks the origin; the session checks
        // run in RequireJusticeSession and the ESS guards.
        var justiceAccess = app.MapGroup("/api/windows/justice");
        justiceAccess.MapGet("/access", (HttpContext context) =>
        {
            if (!ApplicationRequestSource.IsSameOrigin(context, origin)) return Results.Unauthorized();
            var session = scope.RequireSession(context);
            return Results.Json(new { mode = offline.EssMode(session.UserId), user = justiceSessions.CurrentUser(session.Token) });
        });
        // The sign-in runs in the background in a browser; it stays valid only while the session
        // still resolves to the same user.
        justiceAccess.MapPost("/login", (HttpContext context) =>
        {
            if (!ApplicationRequestSource.IsSameOrigin(context, origin)) return Results.Unauthorized();
            var session = scope.RequireSession(context);
            return justiceLogins.Start(session.Token, GetIdentity(context), offline.EssMode(session.UserId),
                () => sessions.Resolve(session.Token) == session.UserId);
        });
        justiceAccess.MapGet("/status", (HttpContext context) =>
        {
            if (!ApplicationRequestSource.IsSameOrigin(context, origin)) return Results.Unauthorized();
            var session = scope.RequireSession(context);
            return Results.Json(justiceLogins.Status(session.Token, offline.EssMode(session.UserId)));
        });
        justiceAccess.MapPost("/logout", (HttpContext context) =>
        {
            if (!ApplicationRequestSource.IsSameOrigin(context, origin)) return Results.Unauthorized();
            justiceLogins.Disconnect(scope.RequireSession(context).Token);
            return Results.NoContent();
        });
        // Progress of a case-list ("cases") or document-list ("documents") load; caseId narrows
        // the document progress to one case.
        justiceAccess.MapGet("/progress", (HttpContext context, string? kind, long? caseId) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : Results.Json(justiceSessions.Progress(scope.RequireJusticeSession(context).Token, kind ?? "cases", caseId)));
        // Cases and documents are read from the court portal and kept in the local ESS store.
        justiceAccess.MapGet("/cases", async (HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : await WindowsJusticeCasesAsync(scope, context));
        justiceAccess.MapGet("/cases/{caseId:long}/documents", async (long caseId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : await WindowsJusticeDocumentsAsync(scope, context, caseId));
        // Downloading is a POST that goes through the court portal into the local ESS store.
        // Reading the stored original is a GET served from that store.
        justiceAccess.MapPost("/cases/{caseId:long}/documents/{documentId}/download", async (long caseId, string documentId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : await WindowsJusticeDownloadAsync(scope, context, caseId, documentId));
        justiceAccess.MapGet("/cases/{caseId:long}/documents/{documentId}/original", (long caseId, string documentId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : ServeEssDocument(JusticeUserId(scope, context), caseId, documentId, context));
        // The offline routes read only from the local ESS store and never call the court portal.
        justiceAccess.MapGet("/offline/accounts", (HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : Results.Json(new { accounts = EssStorage(context).Local.Accounts(RequireEssSession(context).Owner) }));
        justiceAccess.MapGet("/offline/accounts/{justiceId:long}/cases", (long justiceId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : Results.Json(new { cases = OfflineCases(scope, context, justiceId) }));
        justiceAccess.MapGet("/offline/accounts/{justiceId:long}/cases/{caseId:long}/documents", (long justiceId, long caseId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : Results.Json(new { documents = OfflineDocuments(scope, context, justiceId, caseId) }));
        justiceAccess.MapGet("/offline/accounts/{justiceId:long}/cases/{caseId:long}/documents/{documentId}/original", (long justiceId, long caseId, string documentId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : ServeEssDocument(justiceId, caseId, documentId, context));
        // Preparing unpacks an archive filing into the case's preview folders.
        justiceAccess.MapPost("/offline/accounts/{justiceId:long}/cases/{caseId:long}/documents/{documentId}/archive/prepare", (long justiceId, long caseId, string documentId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : scope.OpenEssArchive(EssStorage(context).Local, RequireEssSession(context).Owner, justiceId, caseId, documentId));
        justiceAccess.MapGet("/offline/accounts/{justiceId:long}/cases/{caseId:long}/documents/{documentId}/archive", (long justiceId, long caseId, string documentId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : ListEssDocumentEntries(justiceId, caseId, documentId, context));
        justiceAccess.MapGet("/offline/accounts/{justiceId:long}/cases/{caseId:long}/documents/{documentId}/archive/{entryId}", (long justiceId, long caseId, string documentId, string entryId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : ReadEssDocumentEntry(justiceId, caseId, documentId, entryId, context));
        // The connected case belongs to the signed-in court-portal user; the offline variant takes
        // the portal account id from the route.
        justiceAccess.MapPost("/cases/{caseId:long}/project", (long caseId, HttpContext context) =>
            !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : CreateCurrentUserProject(caseId, context));
        justiceAccess.MapPost("/offline/accounts/{justiceId:long}/cases/{caseId:long}/project", (long justiceId, long caseId, HttpContext context) =>
            !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : CreateJusticeProject(justiceId, caseId, context));
        justiceAccess.MapPost("/offline/accounts/{justiceId:long}/cases/{caseId:long}/open-folder",
            (long justiceId, long caseId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Task.FromResult(Results.Unauthorized())
                : OpenEssCaseFolder(justiceId, caseId, context));
        app.MapGet("/api/windows/projects", (HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : ListWorkspaceProjects(context));
        // A workspace project linked to an exported ESS case: its inventory, a filtered search,
        // an original document and an access probe.
        app.MapGet("/api/windows/projects/{projectId:guid}/ess",
            (Guid projectId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : ReadEssProject(projectId, context));
        app.MapPost("/api/windows/projects/{projectId:guid}/ess/search",
            (Guid projectId, DocumentFilter request, HttpContext context) =>
                !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : FilterEssProjectDocuments(projectId, request, context));
        app.MapGet("/api/windows/projects/{projectId:guid}/ess/documents/{documentId}/original",
            (Guid projectId, string documentId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : OpenEssProjectOriginal(projectId, documentId, context));
        app.MapGet("/api/windows/projects/{projectId:guid}/ess/access",
            (Guid projectId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : CheckEssProject(projectId, context));
        // All chat routes are nested under one project id; each goes through the project guard.
        var chatApi = app.MapGroup("/api/windows/projects/{projectId:guid}/ess/chats");
        chatApi.MapGet("/", (Guid projectId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : ListEssProjectChats(projectId, context));
        chatApi.MapPost("/", (Guid projectId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : CreateEssProjectChat(projectId, context));
        chatApi.MapGet("/models", (Guid projectId, HttpContext context) =>
            !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Task.FromResult(Results.Unauthorized())
                : ListEssProjectModels(projectId, context));
        // before is optional and pages the history backwards.
        chatApi.MapGet("/{chatId:guid}", (Guid projectId, Guid chatId, long? before, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : ReadEssChatHistory(projectId, chatId, before, context));
        chatApi.MapPost("/{chatId:guid}/turns", (Guid projectId, Guid chatId, EssChatRequest request, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Task.FromResult(Results.Unauthorized())
            : AskEssChat(projectId, chatId, request, context));
        // Exported ESS cases: state of the export, account probe, cases, a case's documents with
        // its project link, linking a case to a workspace project, and an original document.
        var essApi = app.MapGroup("/api/windows/ess");
        essApi.MapGet("/status", (HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : ReadEssStatus(context));
        essApi.MapGet("/access", (HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : CheckEssAccount(context));
        essApi.MapGet("/cases", (HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : ListEssCases(context));
        essApi.MapGet("/cases/{caseId}/documents", (string caseId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : ReadEssCaseDocuments(caseId, context));
        essApi.MapPost("/cases/{caseId}/project", (string caseId, EssProjectRequest request, HttpContext context) =>
            !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : LinkEssCaseProject(caseId, request, context));
        essApi.MapGet("/cases/{caseId}/documents/{documentId}/original", (string caseId, string documentId, HttpContext context) =>
            !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : OpenEssCaseOriginal(caseId, documentId, context));
        // Blocks until the host stops. The using declarations above are then disposed in reverse
        // order, and the ready handle, declared first, is released last.
        app.Run();

        // Cloud routes answer 401 to another origin before the host scope's handler runs.
        Task<IResult> Cloud(HttpContext context, Func<Task<IResult>> handler) =>
            ApplicationRequestSource.IsSameOrigin(context, origin) ? handler() : Task.FromResult(Results.Unauthorized());
    }
}
