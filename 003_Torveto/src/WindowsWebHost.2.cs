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
        // A single lock object is shared by the project chats and by the feedback-event
        // expectation built for pairing, so both serialize on the same monitor.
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
        // legacy-test is accepted only when both the issuer and the origin equal one fixed test
        // host. AbsoluteUri of a host-only URI always ends in a slash, so an origin configured
        // without the slash still yields the slashed form compared here.
        if (pairingMode == "legacy-test" &&
            (issuer != "https://staging.example" || origin.AbsoluteUri != "https://staging.example/"))
            throw new ArgumentException(
                "Staršie párovanie je dostupné iba pre izolovaný testovací Torveto.");
        // legacyPairing exists only in legacy-test mode. Whether it is null later decides whether
        // the cloud project endpoints are mapped at all.
        using var legacyPairing = pairingMode == "legacy-test"
            ? new LegacyDesktopPairingClient()
            : null;
        // The shared state of this run (HostScope, WindowsWebHost.3.cs): its usage report and cloud
        // connection become the pairing callbacks, and the handlers of WindowsWebHost.4/.5 read it.
        var scope = new HostScope
        {
            pilotOwnership = pilotOwnership, localProjects = localProjects, essSettings = essSettings,
            ollama = ollama, usagePc = usagePc, online = online, installation = installation,
            appVersion = appVersion, sessionGate = sessionGate, cloudSessions = cloudSessions,
            directory = directory, port = port, ready = ready!, openBrowser = openBrowser,
            pairingMode = pairingMode, pairingProfile = pairingProfile, offline = offline,
            identities = identities, issuer = issuer, cloudHistory = cloudHistory,
            legacyPairing = legacyPairing!, origin = origin, windowsSessions = windowsSessions,
            sessions = sessions, savedCloudSessions = savedCloudSessions, projects = projects,
            chats = chats
        };
        // Both branches pass the same entitlement refresh, Windows session service and feedback
        // callbacks. The v2 branch uses the pairing client, while the legacy branch uses the
        // legacy client plus the online entitlement client. Only one branch runs, so only one
        // feedback expectation is created.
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
                connectCloud: scope.ConnectCloudAsync);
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
        // runs. Unpackaged runs pass null for the key, version and channel.
        var updateKey = package is null
            ? null
            : WindowsUpdateFeed.ReadPublicKey(AppContext.BaseDirectory);
        // The update service is registered as a singleton and then as a hosted service through a
        // factory that resolves that same singleton. The container therefore holds one instance,
        // which runs in the background, can also be injected, and receives the ready handle.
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
        // Turning off anonymous access at the HTTP.sys listener means requests must arrive with
        // Windows authentication. This is what populates the account claim the login endpoint
        // reads.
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
        // Authentication runs before the session middleware and the endpoints, so context.User is
        // already filled when the login handler looks for the Windows account claim.
        app.UseAuthentication();
        // Session gate for every path under /api. The segment match ignores case, so /API/x
        // matches while /apiary does not. A request whose path SessionPath cannot map is answered
        // with 401 and never reaches routing. The one exception is exactly /api/session/pairings,
        // and PathString equality also ignores case. Paths outside /api pass through untouched,
        // and the handlers still repeat their own origin and session checks.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase)
                && SessionPath(context.Request.Path.Value) is null
                && context.Request.Path != "/api/session/pairings")
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });
        // Pages, stylesheets, scripts and the logo are outside /api, so the middleware lets them
        // through without a session.
        app.MapGet("/", () => Results.Content(Page(),
            "text/html; charset=utf-8",
            Encoding.UTF8));
        app.MapGet("/pilot", () => Results.Content(PilotStart.Page(pilotOwnership.SelectedId),
            "text/html; charset=utf-8",
            Encoding.UTF8));
        app.MapGet("/prirucka.html", () => Results.Content(ProductGuideContent.Page,
            "text/html; charset=utf-8",
            Encoding.UTF8));
        app.MapGet("/prirucka.css", () => Results.Content(ProductGuideContent.Stylesheet,
            "text/css; charset=utf-8",
            Encoding.UTF8));
        app.MapGet("/logo/torveto_ai_local_logo_transparent.png",
            () => ApplicationLogoFile.Result());
        // The update endpoints receive IsSameOriginRequest as the filter they apply to incoming
        // requests.
        WindowsUpdateEndpoints.Map(app, IsSameOriginRequest);
        app.MapGet("/app.js", () => Results.Content(DesktopBrowserApp.Script,
            "application/javascript; charset=utf-8"));
        app.MapGet("/app.css", () => Results.Content(Css,
            "text/css; charset=utf-8",
            Encoding.UTF8));
        app.MapGet("/timeline-export.js", () => Results.Content(DocumentTimelineExportScript.Script,
            "application/javascript; charset=utf-8"));
        app.MapGet("/timeline-compare.js", () => Results.Content(DocumentTimelineComparisonScript.Script,
            "application/javascript; charset=utf-8"));
        app.MapGet("/dialogs.js", () => Results.Content(ProjectDocumentSelectionScript.Script,
            "application/javascript; charset=utf-8"));
        app.MapGet("/dialogs.css", () => Results.Content(ProjectDocumentSelectionStyle.Stylesheet,
            "text/css; charset=utf-8",
            Encoding.UTF8));
        app.MapGet("/support.js", () => Results.Content(SupportFeedbackScript.Script,
            "application/javascript; charset=utf-8"));
        app.MapGet("/account-details.js", () => Results.Content(AccountDetailsScript.Script,
            "application/javascript; charset=utf-8"));
        app.MapGet("/document-selections.js", () => Results.Content(DocumentSelectionScript.Script,
            "application/javascript; charset=utf-8"));
        app.MapGet("/knowledge-filters.js", () => Results.Content(KnowledgeFilterScript.Script,
            "application/javascript; charset=utf-8"));
        app.MapGet("/knowledge-topics.js", () => Results.Content(ProductKnowledgeReView.Selection.Script,
            "application/javascript; charset=utf-8"));
        app.MapGet("/citation-review.js", () => Results.Content(CitationReviewScript.Script,
            "application/javascript; charset=utf-8"));
        app.MapGet("/support.css", () => Results.Content(SupportFeedbackStyle.Stylesheet,
            "text/css; charset=utf-8",
            Encoding.UTF8));
        // Support feedback reads are allowed only for same-origin requests whose path maps to a
        // session. The HTTP client used for them was created for the backend origin.
        SupportFeedbackEndpoints.Map(app, updateHttpClient, new SupportFeedbackEndpoints.ReadContext(
            context => ApplicationRequestSource.IsSameOrigin(context, origin) && SessionPath(context.Request.Path.Value) is not null));
        app.MapGet("/ollama-status.js", () => Results.Content(ProjectOllamaStatus.Script,
            "application/javascript; charset=utf-8"));
        // Requests from another origin get 401 here even though the middleware has already
        // accepted their session.
        app.MapGet("/api/session",
            (HttpContext context) => ApplicationRequestSource.IsSameOrigin(context, origin)
                ? SessionData(context)
                : Results.Unauthorized());
        // This handler makes no origin check of its own; only the /api middleware gates it. The
        // profile is built from the installation value.
        app.MapGet("/api/account", () => AccountProfileData(installation));
        PilotProjectEndpoints.Map(app, WindowsPilotProjects, SessionModelRetirements);
        // Every project and cloud handler below first checks the origin and then SessionPath,
        // answering 401 if either fails.
        app.MapPost("/api/projects/{id}/open-folder",
            async (string id, HttpContext context) =>
            {
                if (!ApplicationRequestSource.IsSameOrigin(context, origin))
                    return Results.Unauthorized();
                var session = SessionPath(context.Request.Path.Value);
                if (session is null)
                    return Results.Unauthorized();
                WebProject? project;
                // Any exception while turning the route id into a project key or loading it
                // becomes 400. A well-formed id that finds no project becomes 404.
                try { project = localProjects.Get(new(id)); }
                catch { return Results.BadRequest(Message("Neplatný projekt.")); }
                if (project is null)
                    return Results.NotFound();
                return await WindowsFolders.OpenProjectAsync(project.Folder);
            });
        // The cloud project, history, research and job endpoints are mapped only in v2 pairing
        // mode. In legacy-test mode these routes do not exist.
        if (legacyPairing is null)
        {
            // When no account project is linked, the response is JSON with a null cloudProjectId.
            // Otherwise it reads the link and returns its cloud project. A link conflict gets its
            // own result, and any other failure becomes 404.
            app.MapPost("/api/projects/{id}/cloud-history/project",
                (string id, HttpContext context) =>
                {
                    if (!ApplicationRequestSource.IsSameOrigin(context, origin))
                        return Results.Unauthorized();
                    var session = SessionPath(context.Request.Path.Value);
                    if (session is null)
                        return Results.Unauthorized();
                    try
                    {
                        var account = cloudConnections.AccountProjectId(session, id);
                        return account is null
                            ? Results.Json(new { cloudProjectId = (Guid?)null })
                            : Results.Json(cloudConnections.Read(session, account.Value).CloudProject);
                    }
                    catch (CloudLinkConflict error) { return CloudLinkConflictResult(error); }
                    catch { return Results.NotFound(); }
                });
            // Catch clauses are tried in order, so cancellation becomes a problem response, a
            // WebException becomes 502 built by ProjectLoadFailure, and anything else becomes 404.
            app.MapPost("/api/projects/{id}/cloud-project/resolve",
                async (string id, ForeignKeyRequest request, HttpContext context) =>
                {
                    if (!ApplicationRequestSource.IsSameOrigin(context, origin))
                        return Results.Unauthorized();
                    var session = SessionPath(context.Request.Path.Value);
                    if (session is null)
                        return Results.Unauthorized();
                    try
                    {
                        return Results.Json(await ResolveCloudProjectAsync(
                            session,
                            id,
                            request.ExternalKey,
                            context.RequestAborted));
                    }
                    catch (OperationCanceledException)
                    {
                        return Results.Problem("Cloud projekt sa nepodarilo načítať. Skúste to znova.");
                    }
                    catch (WebException error)
                    {
                        return Results.Json(ProjectLoadFailure(error), statusCode: StatusCodes.Status502BadGateway);
                    }
                    catch { return Results.NotFound(); }
                });
            app.MapGet("/api/projects/{id}/cloud-projects",
                async (string id, string? externalKey, HttpContext context) =>
                {
                    if (!ApplicationRequestSource.IsSameOrigin(context, origin))
                        return Results.Unauthorized();
                    var session = SessionPath(context.Request.Path.Value);
                    if (session is null)
                        return Results.Unauthorized();
                    try
                    {
                        return Results.Json(await ListCloudProjectsAsync(
                            session,
                            id,
                            externalKey,
                            context.RequestAborted));
                    }
                    catch (OperationCanceledException) { return Results.Problem("Cloud projekty sa nepodarilo načítať. Skúste to znova."); }
                    catch (WebException error)
                    {
                        return Results.Json(WindowsCloudDocuments.ListFailure(error), statusCode: StatusCodes.Status502BadGateway);
                    }
                    catch { return Results.NotFound(); }
                });
            // EnsureMutationAllowed runs before the backend lookup, so a refused mutation throws
            // before any cloud request is made. The resolved project must already have a saved
            // document catalog; otherwise the thrown InvalidOperationException becomes 400. The
            // paging fields from the lookup are passed through unchanged.
            app.MapPost("/api/projects/{id}/cloud-project/prepare",
                async (string id, CloudProjectPrepareRequest request, HttpContext context) =>
                {
                    if (!ApplicationRequestSource.IsSameOrigin(context, origin))
                        return Results.Unauthorized();
                    var session = SessionPath(context.Request.Path.Value);
                    if (session is null)
                        return Results.Unauthorized();
                    try
                    {
                        cloudConnections.EnsureMutationAllowed(session, id);
                        var project = await ResolveCloudProjectAsync(
                            session,
                            id,
                            request.ExternalKey,
                            context.RequestAborted);
                        if (!project.Cataloged)
                            throw new InvalidOperationException(
                                "Najprv načítajte a uložte zoznam cloud dokumentov.");
                        return Results.Json(cloudConnections.PrepareProjectLink(
                            session,
                            id,
                            project.ExternalKey!,
                            project.Returned,
                            project.ServerTime,
                            project.Total,
                            project.Limit,
                            project.Offset,
                            project.Truncated));
                    }
                    catch (CloudLinkConflict error) { return CloudLinkConflictResult(error); }
                    catch (InvalidOperationException error) { return Results.BadRequest(Message(error.Message)); }
                    catch (ProjectDocumentLoadFailure error)
                    {
                        return Results.Json(WindowsCloudDocuments.ListFailure(error), statusCode: StatusCodes.Status502BadGateway);
                    }
                    catch (OperationCanceledException) { return Results.Problem("Spojenie s cloud projektom bolo prerušené."); }
                    catch (WebException error) { return Results.Json(ProjectLoadFailure(error), statusCode: StatusCodes.Status502BadGateway); }
                    catch { return Results.NotFound(); }
                });
            // Confirm repeats the prepare checks, but an InvalidOperationException here maps to
            // 409 rather than 400.
            app.MapPost("/api/projects/{id}/cloud-project/confirm",
                async (string id, CloudProjectConfirmRequest request, HttpContext context) =>
                {
                    if (!ApplicationRequestSource.IsSameOrigin(context, origin))
                        return Results.Unauthorized();
                    var session = SessionPath(context.Request.Path.Value);
                    if (session is null)
                        return Results.Unauthorized();
                    try
                    {
                        cloudConnections.EnsureMutationAllowed(session, id);
                        var project = await ResolveCloudProjectAsync(
                            session,
                            id,
                            request.ExternalKey,
                            context.RequestAborted);
                        if (!project.Cataloged)
                            throw new InvalidOperationException(
                                "Najprv načítajte a uložte zoznam cloud dokumentov.");
                        // request.LinkId!.Value throws InvalidOperationException when the body
                        // carries no link id, so a missing id also ends as 409. A present
                        // PreviousProject becomes true, and a null ConfirmRemoteClosures counts as
                        // false.
                        return Results.Json(cloudConnections.Confirm(
                            session,
                            id,
                            project.ExternalKey!,
                            request.LinkId!.Value,
                            request.PreviousProject is not null,
                            project.Returned,
                            project.ServerTime,
                            project.Total,
                            project.Limit,
                            project.Offset,
                            project.Truncated,
                            request.ConfirmRemoteClosures == true));
                    }
                    catch (CloudLinkConflict error) { return CloudLinkConflictResult(error); }
                    catch (InvalidOperationException error) { return Results.Conflict(Message(error.Message)); }
                    catch (OperationCanceledException) { return Results.Problem("Spojenie s cloud projektom bolo prerušené."); }
                    catch (WebException error) { return Results.Json(ProjectLoadFailure(error), statusCode: StatusCodes.Status502BadGateway); }
                    catch { return Results.NotFound(); }
                });
            // When all is omitted or false, the latest state is read synchronously with the
            // external key derived from the route id. When all is true, the full history is
            // loaded, with the optional externalKey query value.
            app.MapGet("/api/projects/{id}/cloud-history",
                async (string id, string? externalKey, bool? all, HttpContext context) =>
                {
                    if (!ApplicationRequestSource.IsSameOrigin(context, origin))
                        return Results.Unauthorized();
                    var session = SessionPath(context.Request.Path.Value);
                    if (session is null)
                        return Results.Unauthorized();
                    try
                    {
                        if (all != true)
                            return Results.Json(cloudHistory.LatestState(
                                AuthenticatedSession(session),
                                ExternalKey(id).Value));
                        return Results.Json(await CloudProjectHistoryAsync(
                            session,
                            id,
                            externalKey,
                            context.RequestAborted));
                    }
                    catch (OperationCanceledException) { return Results.Problem("Minulosť sa nepodarilo načítať. Skúste to znova."); }
                    catch (WebException error) { return Results.Json(CloudHistoryFailure(error), statusCode: StatusCodes.Status502BadGateway); }
                    catch { return Results.NotFound(); }
                });
            // The thread id is bound as a string and parsed here, so a malformed value gets 404
            // before any backend call.
            app.MapGet("/api/projects/{id}/cloud-history/{threadId}",
                async (string id, string threadId, HttpContext context) =>
                {
                    if (!ApplicationRequestSource.IsSameOrigin(context, origin))
                        return Results.Unauthorized();
                    var session = SessionPath(context.Request.Path.Value);
                    if (session is null)
                        return Results.Unauthorized();
                    if (!Guid.TryParse(threadId, out var thread))
                        return Results.NotFound();
                    try { return Results.Json(await CloudHistoryEntryAsync(session, id, thread, context.RequestAborted)); }
                    catch (OperationCanceledException) { return Results.Problem("Otázku sa nepodarilo načítať. Skúste to znova."); }
                    catch (WebException error) { return Results.Json(CloudHistoryFailure(error), statusCode: StatusCodes.Status502BadGateway); }
                    catch { return Results.NotFound(); }
                });
            // Updates the document context of one cloud chat thread. Validation failures raised as
            // InvalidOperationException become 400, and backend failures become 502.
            app.MapPatch("/api/projects/{id}/cloud-history/{threadId}/documents",
                async (string id, string threadId, CloudChatDocuments request, HttpContext context) =>
                {
                    if (!ApplicationRequestSource.IsSameOrigin(context, origin))
                        return Results.Unauthorized();
                    var session = SessionPath(context.Request.Path.Value);
                    if (session is null)
                        return Results.Unauthorized();
                    if (!Guid.TryParse(threadId, out var thread))
                        return Results.NotFound();
                    try { return Results.Json(await CloudChatDocumentContextAsync(
                        session,
                        id,
                        thread,
                        request,
                        context.RequestAborted)); }
                    catch (InvalidOperationException error) { return Results.BadRequest(Message(error.Message)); }
                    catch (OperationCanceledException) { return Results.Problem("Dokumentový stav chatu sa nepodarilo uložiť. Skúste to znova."); }
                    catch (WebException error) { return Results.Json(CloudHistoryFailure(error), statusCode: StatusCodes.Status502BadGateway); }
                    catch { return Results.NotFound(); }
                });
            // The action segment is forwarded unchanged to CloudHistoryStateAsync. Any failure
            // other than cancellation or a WebException becomes 404.
            app.MapPost("/api/projects/{id}/cloud-history/{threadId}/state/{action}",
                async (string id, string threadId, string action, HttpContext context) =>
                {
                    if (!ApplicationRequestSource.IsSameOrigin(context, origin))
                        return Results.Unauthorized();
                    var session = SessionPath(context.Request.Path.Value);
                    if (session is null)
                        return Results.Unauthorized();
                    if (!Guid.TryParse(threadId, out var thread))
                        return Results.NotFound();
                    try { return Results.Json(await CloudHistoryStateAsync(
                        session, id, thread, action, context.RequestAborted)); }
                    catch (OperationCanceledException) { return Results.Problem("Zmenu vlákna sa nepodarilo uložiť. Skúste to znova."); }
                    catch (WebException error) { return Results.Json(CloudHistoryFailure(error), statusCode: StatusCodes.Status502BadGateway); }
                    catch { return Results.NotFound(); }
                });
            // The answers list is wrapped in an object under an answers property rather than
            // returned as a bare array.
            app.MapGet("/api/projects/{id}/cloud-answers",
                async (string id, HttpContext context) =>
                {
                    if (!ApplicationRequestSource.IsSameOrigin(context, origin))
                        return Results.Unauthorized();
                    var session = SessionPath(context.Request.Path.Value);
                    if (session is null)
                        return Results.Unauthorized();
                    try
                    {
                        return Results.Json(new
                        {
                            answers = await CloudProjectAnswersAsync(session, id, context.RequestAborted)
                        });
                    }
                    catch (OperationCanceledException)
                    {
                        return Results.Problem("Uložené cloud odpovede sa nepodarilo načítať.");
                    }
                    catch (WebException error)
                    {
                        return Results.Json(
                            CloudHistoryFailure(error),
                            statusCode: StatusCodes.Status502BadGateway);
                    }
                    catch { return Results.NotFound(); }
                });
            // ArgumentException, including its subclasses such as ArgumentNullException, and
            // InvalidOperationException both become 400. A CloudResearchException carries its own
            // status code. Unavailable product knowledge becomes Results.Problem, which defaults
            // to status 500.
            app.MapPost("/api/projects/{id}/cloud-research/plan",
                async (string id, CloudResearchRequest request, HttpContext context) =>
                {
                    if (!ApplicationRequestSource.IsSameOrigin(context, origin))
                        return Results.Unauthorized();
                    var session = SessionPath(context.Request.Path.Value);
                    if (session is null)
                        return Results.Unauthorized();
                    try
                    {
                        return Results.Json(await cloudResearch.PlanAsync(
                            session,
                            id,
                            request,
                            context.RequestAborted));
                    }
                    catch (ArgumentException error)
                    {
                        return Results.BadRequest(Message(error.Message));
                    }
                    catch (InvalidOperationException error)
                    {
                        return Results.BadRequest(Message(error.Message));
                    }
                    catch (CloudResearchException error)
                    {
                        return Results.Json(
                            new { message = error.Message },
                            statusCode: error.StatusCode);
                    }
                    catch (OperationCanceledException)
                    {
                        return Results.Problem("Cloud rešerš sa nepodarilo pripraviť.");
                    }
                    catch (Torveto.Local.Online.Knowledge.ProductKnowledgeUnavailableException)
                    {
                        return Results.Problem(
                            "Produktové preskúsanie je dočasne nedostupné. Upravte otázku alebo skúste neskôr.");
                    }
                    catch { return Results.NotFound(); }
                });
            // Queueing is synchronous and takes no cancellation token. The response is 200 with
            // whatever Queue returns.
            app.MapPost("/api/projects/{id}/cloud-research/jobs",
                (string id, CloudResearchRequest request, HttpContext context) =>
                {
                    if (!ApplicationRequestSource.IsSameOrigin(context, origin))
                        return Results.Unauthorized();
                    var session = SessionPath(context.Request.Path.Value);
                    if (session is null)
                        return Results.Unauthorized();
                    try
                    {
                        return Results.Ok(cloudResearch.Queue(session, id, request));
                    }
                    catch (ArgumentException error)
                    {
                        return Results.BadRequest(Message(error.Message));
                    }
                    catch (InvalidOperationException error)
                    {
                        return Results.BadRequest(Message(error.Message));
                    }
                    catch { return Results.NotFound(); }
                });
            // CloudQuestionTimeout is caught before the InvalidOperationException handlers and
            // answers 502 with an error property rather than message. An InvalidOperationException
            // whose message contains one fixed marker word is filtered to 409, and the rest become
            // 400. UnauthorizedAccessException becomes 409, asking for the cloud project
            // authorization to be renewed.
            app.MapPost("/api/projects/{id}/cloud-answers",
                async (string id, CloudAskRequest request, HttpContext context) =>
                {
                    if (!ApplicationRequestSource.IsSameOrigin(context, origin))
                        return Results.Unauthorized();
                    var session = SessionPath(context.Request.Path.Value);
                    if (session is null)
                        return Results.Unauthorized();
                    try
                    {
                        return Results.Json(await cloudQuestions.AskAsync(
                            session,
                            id,
                            request,
                            context.RequestAborted));
                    }
                    catch (ArgumentException error) { return Results.BadRequest(Message(error.Message)); }
                    catch (CloudQuestionTimeout error)
                    {
                        return Results.Json(
                            new { error = error.Message },
                            statusCode: StatusCodes.Status502BadGateway);
                    }
                    catch (InvalidOperationException error) when (error.Message.Contains("otočený", StringComparison.Ordinal))
                    {
                        return Results.Conflict(Message(error.Message));
                    }
                    catch (InvalidOperationException error) { return Results.BadRequest(Message(error.Message)); }
                    catch (OperationCanceledException) { return Results.Problem("Cloud systém neodpovedal včas. Skúste to znova."); }
                    catch (UnauthorizedAccessException) { return Results.Conflict(Message("Autorizáciu cloud projektu je potrebné obnoviť.")); }
                    catch (WebException error) { return Results.Json(CloudQuestionFailure(error), statusCode: StatusCodes.Status502BadGateway); }
                    catch { return Results.NotFound(); }
                });
            // With the :guid route constraints, a segment that is not a GUID does not match this
            // route at all. This lookup passes no cancellation token.
            app.MapGet("/api/projects/{id}/cloud-jobs/{chatId:guid}/active",
                async (string id, Guid chatId, HttpContext context) =>
                {
                    if (!ApplicationRequestSource.IsSameOrigin(context, origin))
                        return Results.Unauthorized();
                    var session = SessionPath(context.Request.Path.Value);
                    if (session is null)
                        return Results.Unauthorized();
                    try { return Results.Json(await ActiveCloudJobAsync(session, id, chatId)); }
                    catch (OperationCanceledException) { return Results.Problem("Priebeh cloud otázky sa nepodarilo načítať."); }
                    catch { return Results.NotFound(); }
                });
            app.MapGet("/api/projects/{id}/cloud-jobs",
                async (string id, HttpContext context) =>
                {
                    if (!ApplicationRequestSource.IsSameOrigin(context, origin))
                        return Results.Unauthorized();
                    var session = SessionPath(context.Request.Path.Value);
                    if (session is null)
                        return Results.Unauthorized();
                    try { return Results.Json(await CloudPrivateTasksAsync(session, id)); }
                    catch (OperationCanceledException) { return Results.Problem("Cloud otázky sa nepodarilo načítať."); }
                    catch { return Results.NotFound(); }
                });
            // InvalidOperationException becomes 409 through CloudTaskMessage, and a WebException
            // becomes 502 through CloudPrivateTaskProblem.
            app.MapGet("/api/projects/{id}/cloud-jobs/{chatId:guid}/{turnId:guid}",
                async (string id, Guid chatId, Guid turnId, HttpContext context) =>
                {
                    if (!ApplicationRequestSource.IsSameOrigin(context, origin))
                        return Results.Unauthorized();
                    var session = SessionPath(context.Request.Path.Value);
                    if (session is null)
                        return Results.Unauthorized();
                    try { return Results.Json(await CloudPrivateTaskAsync(session, id, chatId, turnId)); }
                    catch (OperationCanceledException) { return Results.Problem("Priebeh cloud otázky sa nepodarilo načítať."); }
                    catch (InvalidOperationException error) { return Results.Json(CloudTaskMessage(error.Message), statusCode: StatusCodes.Status409Conflict); }
                    catch (WebException error) { return Results.Json(CloudPrivateTaskProblem(error), statusCode: StatusCodes.Status502BadGateway); }
                    catch { return Results.NotFound(); }
                });
            // Recovery uses the same error mapping as the task read above, but passes the
            // request's abort token on.
            app.MapPost("/api/projects/{id}/cloud-jobs/{chatId:guid}/{turnId:guid}/recover",
                async (string id, Guid chatId, Guid turnId, HttpContext context) =>
                {
                    if (!ApplicationRequestSource.IsSameOrigin(context, origin))
                        return Results.Unauthorized();
                    var session = SessionPath(context.Request.Path.Value);
                    if (session is null)
                        return Results.Unauthorized();
                    try { return Results.Json(await CloudPrivateTaskRecoveryAsync(session, id, chatId, turnId, context.RequestAborted)); }
                    catch (OperationCanceledException) { return Results.Problem("Cloud odpoveď sa nepodarilo načítať."); }
                    catch (InvalidOperationException error) { return Results.Json(CloudTaskMessage(error.Message), statusCode: StatusCodes.Status409Conflict); }
                    catch (WebException error) { return Results.Json(CloudPrivateTaskProblem(error), statusCode: StatusCodes.Status502BadGateway); }
                    catch { return Results.NotFound(); }
                });
        }
        // The Windows scripts and stylesheet are mapped in both pairing modes.
        app.MapGet("/windows.js", () => Results.Content(WindowsScript,
            "application/javascript; charset=utf-8"));
        // One response joins four shared scripts and the Windows chat script with newlines, always
        // in this fixed order.
        app.MapGet("/windows-chat.js", () => Results.Content(ProductKnowledgeReView.Selection.Script
            + "\n" + RemovalTraceScript.Script + "\n" + ChatTranscriptFacts.Script + "\n" + FactualSourceDisplayScript.Script + "\n" + WindowsChatScript,
            "application/javascript; charset=utf-8"));
        app.MapGet("/windows.css", () => Results.Content(WindowsStyle,
            "text/css; charset=utf-8"));
        // A login creates a session only for a same-origin, authenticated request that carries a
        // non-empty Windows account name claim. Any missing part gives 401.
        app.MapPost("/api/windows/login",
            (HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : context.User is { Identity.IsAuthenticated: true } user
                && user.FindFirstValue(ClaimTypes.WindowsAccountName) is { Length: > 0 } account
                    ? CreateSessionResponse(windowsSessions, account)
                    : Results.Unauthorized());
        // The session data helper receives the pilot project and model retirement helpers
        // alongside the Windows session service.
        app.MapGet("/api/windows/session", (HttpContext context) => ApplicationRequestSource.IsSameOrigin(context, origin)
            ? WindowsSessionData(context, windowsSessions, WindowsPilotProjects, SessionModelRetirements)
            : Results.Unauthorized());
        // Account details require a same-origin request, a session from the path, and an
        // authenticated account for that session. Each failure gives 401.
        app.MapGet("/api/windows/account", (HttpContext context) =>
            ApplicationRequestSource.IsSameOrigin(context, origin)
            && SessionPath(context.Request.Path.Value) is { } session
            && AuthenticatedSession(session) is { } account
                ? Results.Json(AccountProfileData(installation, account))
                : Results.Unauthorized());
        app.MapPost("/api/windows/projects/choose-folder",
            async (HttpContext context) => ApplicationRequestSource.IsSameOrigin(context, origin)
            && SessionPath(context.Request.Path.Value) is not null
                ? await WindowsFolders.PickAsync()
                : Results.Unauthorized());
        // Settings endpoints use WindowsAdminSessionPath. A same-origin caller without an admin
        // session gets AdminSessionRequired, a response separate from plain 401.
        app.MapGet("/api/windows/settings/ess-root", (HttpContext context) =>
            !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsAdminSessionPath(context.Request.Path.Value) is null
                ? AdminSessionRequired()
                : Results.Json(essSettings.Read()));
        app.MapPost("/api/windows/settings/ess-root/choose-folder",
            async (HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : WindowsAdminSessionPath(context.Request.Path.Value) is null
                ? AdminSessionRequired()
                : await WindowsFolders.PickAsync());
        // The submitted path is handed to EssRootData only after both the origin and admin checks
        // pass.
        app.MapPost("/api/windows/settings/ess-root",
            (HttpContext context, EssRootRequest request) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : WindowsAdminSessionPath(context.Request.Path.Value) is null
                ? AdminSessionRequired()
                : EssRootData(request.Path));
        // Reading the model selection can fail with any exception. The endpoint then still answers
        // 200 with the plain stored settings.
        app.MapGet("/api/windows/settings/ollama", async (HttpContext context) =>
        {
            if (!ApplicationRequestSource.IsSameOrigin(context, origin)) return Results.Unauthorized();
            if (WindowsAdminSessionPath(context.Request.Path.Value) is null) return AdminSessionRequired();
            try { return Results.Json(ToResponse(ollama.Read(), null, await ollama.ReadModelSelectionAsync())); }
            catch { return Results.Json(ollama.Read()); }
        });
        // Built after app.Build because it needs the application lifetime and a logger from the
        // container.
        var ollamaModelManagement = new OllamaModelManagement(
            app.Lifetime,
            app.Services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<OllamaModelManagement>>());
        // The session resolver returns Guid.Empty when no admin session is found, so the model
        // endpoints always receive a Guid.
        OllamaModelEndpoints.Map(
            app,
            ollama,
            ollamaModelManagement,
            identities,
            context => WindowsAdminSessionPath(context.Request.Path.Value) ?? Guid.Empty,
            IsSameOriginRequest);
        // Failed saves answer 400 with the settings as currently stored, plus the error through
        // ToResponse.
        app.MapPost("/api/windows/settings/ollama",
            async (HttpContext context, OllamaSettingsRequest request) =>
            {
                if (!ApplicationRequestSource.IsSameOrigin(context, origin)) return Results.Unauthorized();
                var admin = WindowsAdminSessionPath(context.Request.Path.Value);
                if (admin is null) return AdminSessionRequired();
                try
                {
                    return Results.Json(ToResponse(
                        ollama.Save(request.PortableRoot, request.ServiceAddress), null, null));
                }
                catch (Exception error)
                {
                    return Results.Json(ToResponse(ollama.Read(), error, null), statusCode: 400);
                }
            });
        // Only check, install and confirm are accepted; other actions get 404 before any installer
        // work. The installer is given the settings resolved for the request's portable root, and
        // the response re-reads the stored settings afterwards.
        app.MapPost("/api/windows/settings/ollama/installation/{action}",
            async (HttpContext context, string action, OllamaSettingsRequest request) =>
            {
                if (!ApplicationRequestSource.IsSameOrigin(context, origin))
                    return Results.Unauthorized();
                var admin = WindowsAdminSessionPath(context.Request.Path.Value);
                if (admin is null)
                    return AdminSessionRequired();
                if (action is not ("check" or "install" or "confirm"))
                    return Results.NotFound();
                try
                {
                    var installResult = await OllamaInstaller.RunAsync(
                        ollama.Read(request.PortableRoot),
                        request.ServiceAddress,
                        action,
                        context.RequestAborted);
                    return Results.Json(ToResponse(ollama.Read(), null, null, installResult));
                }
                catch (Exception error)
                {
                    return Results.Json(ToResponse(ollama.Read(), error, null), statusCode: 400);
                }
            });
        // Testing resolves settings for the submitted portable root. Any failure becomes 400 with
        // only its message.
        app.MapPost("/api/windows/settings/ollama/test",
            async (HttpContext context, OllamaSettingsRequest request) =>
            {
                if (!ApplicationRequestSource.IsSameOrigin(context, origin)) return Results.Unauthorized();
                if (WindowsAdminSessionPath(context.Request.Path.Value) is null) return AdminSessionRequired();
                try { return Results.Json(ToResponse(ollama.Read(request.PortableRoot), null, await ollama.ReadModelSelectionAsync())); }
                catch (Exception error) { return Results.Json(new { message = error.Message }, statusCode: 400); }
            });
        // The default model is reported from the current settings and saved through
        // SaveDefaultModelData with the same settings object.
        app.MapGet("/api/windows/settings/default-model", (HttpContext context) =>
            !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsAdminSessionPath(context.Request.Path.Value) is null
                ? AdminSessionRequired()
                : Results.Json(DefaultModelData(ollama.Read())));
        app.MapPost("/api/windows/settings/default-model",
            (HttpContext context, DefaultModelRequest request) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : WindowsAdminSessionPath(context.Request.Path.Value) is null
                ? AdminSessionRequired()
                : SaveDefaultModelData(ollama, request));
        // Cloud device endpoints receive a resolver that maps the request path to a cloud session
        // only for an admin.
        CloudDeviceEndpoints.Map(app, context => CloudSessionForAdmin(context.Request.Path.Value));
        // Retire and logout both require a same-origin request. The session handling happens
        // inside the helpers.
        app.MapPost("/api/windows/session/retire", (HttpContext context) => ApplicationRequestSource.IsSameOrigin(context, origin)
            ? RetireWindowsSession(context, windowsSessions)
            : Results.Unauthorized());
        app.MapPost("/api/windows/logout", (HttpContext context) => ApplicationRequestSource.IsSameOrigin(context, origin)
            ? LogoutWindowsSession(context, windowsSessions)
            : Results.Unauthorized());
        // Starting a pairing needs a Windows session from WindowsSessionPath, not an admin
        // session. Without one, the answer is PartialSessionRequired.
        app.MapPost("/api/windows/pairings",
            async (HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is null
                ? PartialSessionRequired()
                : Results.Json(await attempts.StartAsync()));
        // The route constraint accepts only a GUID pairing id. The session check happens inside
        // WindowsPairingPoll.
        app.MapPost("/api/windows/pairings/{id:guid}/poll",
            async (Guid id, HttpContext context) => ApplicationRequestSource.IsSameOrigin(context, origin)
                ? await WindowsPairingPoll(id, context, windowsSessions, attempts)
                : Results.Unauthorized());
        // Every court-portal route shares this prefix. Each handler checks the origin, then
        // WindowsSessionPath, and otherwise answers PartialSessionRequired.
        var justiceAccess = app.MapGroup("/api/windows/justice");
        justiceAccess.MapGet("/access", (HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } session
                ? PartialSessionRequired()
                : Results.Json(justiceSessions.Read(session)));
        justiceAccess.MapPost("/login", (HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } session
                ? PartialSessionRequired()
                : justiceLogins.Start(session));
        // The login attempt id comes from the query string; when it is absent, ToString on the
        // empty value gives an empty string.
        justiceAccess.MapGet("/status", (HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } session
                ? PartialSessionRequired()
                : justiceLogins.Status(session, context.Request.Query["id"].ToString()));
        justiceAccess.MapPost("/logout", (HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } session
                ? PartialSessionRequired()
                : Results.Json(justiceSessions.Revoke(session)));
        // Both externalKey and jobId are optional query values, and the request's abort token is
        // passed on.
        justiceAccess.MapGet("/progress", async (HttpContext context, string? externalKey, long? jobId) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } session
                ? PartialSessionRequired()
                : await WindowsJusticeProgressAsync(session, externalKey, jobId, online, justiceSessions, context.RequestAborted));
        justiceAccess.MapGet("/cases", async (HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } session
                ? PartialSessionRequired()
                : await WindowsJusticeCatalogResultAsync(session, online, justiceSessions, context.RequestAborted));
        justiceAccess.MapGet("/cases/{caseId:long}/documents", async (long caseId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } session
                ? PartialSessionRequired()
                : await WindowsJusticeDocumentsResultAsync(session, caseId, online, justiceSessions, context.RequestAborted));
        // Downloading is a POST that goes through the online client. Reading the stored original
        // is a GET served from local projects.
        justiceAccess.MapPost("/cases/{caseId:long}/documents/{documentId}/download", async (long caseId, string documentId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } session
                ? PartialSessionRequired()
                : await WindowsJusticeDownloadResultAsync(session, caseId, documentId, online, justiceSessions, context.RequestAborted));
        justiceAccess.MapGet("/cases/{caseId:long}/documents/{documentId}/original", (long caseId, string documentId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } session
                ? PartialSessionRequired()
                : WindowsJusticeOriginalResult(session, caseId, documentId, localProjects));
        // The offline routes read only from local projects and never call the online client.
        justiceAccess.MapGet("/offline/accounts", (HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } session
                ? PartialSessionRequired()
                : Results.Json(new { accounts = WindowsOfflineJustice.Accounts(session, localProjects) }));
        justiceAccess.MapGet("/offline/accounts/{justiceId:long}/cases", (long justiceId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } session
                ? PartialSessionRequired()
                : Results.Json(new { cases = WindowsOfflineJustice.Cases(session, justiceId, localProjects) }));
        justiceAccess.MapGet("/offline/accounts/{justiceId:long}/cases/{caseId:long}/documents", (long justiceId, long caseId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } session
                ? PartialSessionRequired()
                : Results.Json(new { documents = WindowsOfflineJustice.Documents(session, justiceId, caseId, localProjects) }));
        justiceAccess.MapGet("/offline/accounts/{justiceId:long}/cases/{caseId:long}/documents/{documentId}/original", (long justiceId, long caseId, string documentId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } session
                ? PartialSessionRequired()
                : WindowsOfflineJustice.Original(session, justiceId, caseId, documentId, localProjects));
        // essProjects is passed by reference, so this call can replace the shared value that the
        // ESS project routes below read.
        justiceAccess.MapPost("/offline/accounts/{justiceId:long}/cases/{caseId:long}/documents/{documentId}/archive/prepare", (long justiceId, long caseId, string documentId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } session
                ? PartialSessionRequired()
                : Results.Json(WindowsOfflineJustice.ArchiveProject(session, justiceId, caseId, documentId, localProjects, ref essProjects)));
        justiceAccess.MapGet("/offline/accounts/{justiceId:long}/cases/{caseId:long}/documents/{documentId}/archive", (long justiceId, long caseId, string documentId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } session
                ? PartialSessionRequired()
                : WindowsOfflineJustice.Preview(session, justiceId, caseId, documentId, localProjects));
        justiceAccess.MapGet("/offline/accounts/{justiceId:long}/cases/{caseId:long}/documents/{documentId}/archive/{entryId}", (long justiceId, long caseId, string documentId, string entryId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } session
                ? PartialSessionRequired()
                : WindowsOfflineJustice.ArchiveEntry(session, justiceId, caseId, documentId, entryId, localProjects));
        // The connected case goes through the online client. The offline variant at the next route
        // also passes the portal account id and local projects.
        justiceAccess.MapPost("/cases/{caseId:long}/project", (long caseId, HttpContext context) =>
            !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } session
                ? PartialSessionRequired()
                : JusticeProject(session, caseId, connected:true, online));
        justiceAccess.MapPost("/offline/accounts/{justiceId:long}/cases/{caseId:long}/project", (long justiceId, long caseId, HttpContext context) =>
            !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } session
                ? PartialSessionRequired()
                : JusticeProject(session, caseId, connected:false, online, justiceId, localProjects));
        // A case with no stored archive project throws, and any exception here, including that
        // one, becomes 400 carrying the exception message.
        justiceAccess.MapPost("/offline/accounts/{justiceId:long}/cases/{caseId:long}/open-folder",
            async (long justiceId, long caseId, HttpContext context) =>
            {
                if (!ApplicationRequestSource.IsSameOrigin(context, origin))
                    return Results.Unauthorized();
                var session = WindowsSessionPath(context.Request.Path.Value, windowsSessions);
                if (session is null)
                    return PartialSessionRequired();
                try
                {
                    if (WindowsOfflineJustice.ArchiveProjectId(
                        session,
                        justiceId,
                        caseId,
                        localProjects) is not { } projectId)
                        throw new InvalidOperationException(
                            "Vybrané archívne podanie nie je uložené v projekte.");
                    return await WindowsFolders.OpenProjectAsync(localProjects
                        .Get(projectId)!.Folder);
                }
                catch (Exception error)
                {
                    return Results.Problem(error.Message, statusCode: StatusCodes.Status400BadRequest);
                }
            });
        app.MapGet("/api/windows/projects", (HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is { } session
                ? WindowsProjects(session, localProjects)
                : PartialSessionRequired());
        // If the project exists locally and the offline court-portal check returns a status, that
        // status is returned. Otherwise the session is resolved again and the status comes from
        // WindowsProjectStatus over essProjects. For example, a local project with no offline
        // status takes the second path.
        app.MapGet("/api/windows/projects/{projectId:guid}/ess",
            (Guid projectId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is { } session
                && localProjects.Get(projectId) is { } localProject
                && WindowsOfflineJustice.OpenESSStatus(session, projectId, localProjects) is { } openStatus
                    ? Results.Json(openStatus)
                    : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } canonicalSession
                        ? PartialSessionRequired()
                        : WindowsProjectStatus(canonicalSession, identities, essProjects, projectId, identities.ResolveEssProjectIdentity));
        // Search falls back the same way: an offline status from the court-portal store wins,
        // otherwise the search runs against essProjects.
        app.MapPost("/api/windows/projects/{projectId:guid}/ess/search",
            (Guid projectId, DocumentFilter request, HttpContext context) =>
                !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is { } session
                && localProjects.Get(projectId) is { } localProject
                && WindowsOfflineJustice.OpenESSStatus(session, projectId, localProjects) is { } openStatus
                    ? Results.Json(openStatus)
                    : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } canonicalSession
                        ? PartialSessionRequired()
                        : WindowsProjectSearch(canonicalSession, request, identities, essProjects, projectId));
        app.MapGet("/api/windows/projects/{projectId:guid}/ess/documents/{documentId}/original",
            (Guid projectId, string documentId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } session
                ? PartialSessionRequired()
                : WindowsProjectOriginal(session, projectId, documentId));
        // Access likewise prefers the offline court-portal answer, and otherwise opens access
        // using the ESS root path read at request time.
        app.MapGet("/api/windows/projects/{projectId:guid}/ess/access",
            async (Guid projectId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is { } session
                && localProjects.Get(projectId) is { } localProject
                && WindowsOfflineJustice.OpenESS(session, projectId, localProjects) is { } openAccess
                    ? Results.Json(openAccess)
                    : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } canonicalSession
                        ? PartialSessionRequired()
                        : await WindowsESSProjectAccess(canonicalSession, projectId, essSettings.Read().Path));
        // All chat routes are nested under one project id. Each requires a Windows session from
        // the path.
        var chatApi = app.MapGroup("/api/windows/projects/{projectId:guid}/ess/chats");
        chatApi.MapGet("/", (Guid projectId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is { } session
                ? chats.Threads(session, projectId)
                : PartialSessionRequired());
        // A new chat is created only when the project status is ready, and it receives that
        // status's AccessGeneration. Otherwise the answer is 409 with a newly computed status
        // value.
        chatApi.MapPost("/", (Guid projectId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } session
                ? PartialSessionRequired()
                : WindowsProjectStatus(session, identities, essProjects, projectId, identities.ResolveEssProjectIdentity).Value is ESSProjectStatus { IsReady: true } status
                    ? chats.NewChat(session, projectId, status.AccessGeneration)
                    : Results.Conflict(WindowsProjectStatus(session, identities, essProjects, projectId, identities.ResolveEssProjectIdentity).Value));
        // Without both a portable root and a service address the model list is empty and
        // configured is false. A null selection gives the same answer plus a null defaultModel.
        // Otherwise both the efficiency and smart model lists are returned with their active
        // models.
        chatApi.MapGet("/models", async (Guid projectId, HttpContext context) =>
            !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is null
                ? PartialSessionRequired()
                : ollama.Read().PortableRoot is null || ollama.Read().ServiceAddress is null
                ? Results.Json(new { provider = new { id = "ollama", active = false }, models = new object[0], activeModel = (string?)null, configured = false })
                : await ollama.ReadModelSelectionAsync() is not { } selection
                ? Results.Json(new { provider = new { id = "ollama", active = false }, models = new object[0], activeModel = (string?)null, configured = false, defaultModel = (string?)null })
                : Results.Json(new
                {
                    provider = new { id = "ollama", active = selection.Efficiency.Provider == "cloud" },
                    models = selection.Efficiency.Models,
                    activeModel = selection.Efficiency.Model,
                    configured = selection.Efficiency.ProviderReady,
                    defaultModel = selection.Default,
                    smartModels = selection.Smart.Models,
                    activeSmartModel = selection.Smart.Model
                }));
        // fromTurn is optional and is forwarded to the chat read as-is.
        chatApi.MapGet("/{chatId:guid}", (Guid projectId, Guid chatId, long? fromTurn, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
                ? Results.Unauthorized()
                : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is { } session
                ? chats.Chat(session, projectId, chatId, fromTurn)
                : PartialSessionRequired());
        // Answering requires a ready project status. It uses that status's AccessGeneration, the
        // request's abort token and the model settings read for this request.
        chatApi.MapPost("/{chatId:guid}/turns", (Guid projectId, Guid chatId, EssChatRequest request, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            ? Results.Unauthorized()
            : WindowsSessionPath(context.Request.Path.Value, windowsSessions) is not { } session
                ? PartialSessionRequired()
                : WindowsProjectStatus(session, identities, essProjects, projectId, identities.ResolveEssProjectIdentity).Value is ESSProjectStatus { IsReady: true } status
                    ? chats.Answer(session, projectId, chatId, request, status.AccessGeneration, context.RequestAborted, ollama.Read())
                    : Conflict("Otvorený ESS projekt nie je pripravený."));
        // These routes use the general SessionPath and GlobalAccess instead of the Windows session
        // lookup.
        var essApi = app.MapGroup("/api/windows/ess");
        essApi.MapGet("/status", (HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            || SessionPath(context.Request.Path.Value) is null
                ? Results.Unauthorized()
                : Results.Json(essSettings.Status()));
        essApi.MapGet("/access", (HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            || SessionPath(context.Request.Path.Value) is null
                ? Results.Unauthorized()
                : Results.Json(new { access = projects.ReadGlobalAccess(true) }));
        // Cases are listed only when both ess.select and ess.open are granted. Otherwise the
        // answer is still 200 with an empty list.
        essApi.MapGet("/cases", (HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            || GlobalAccess(projects, context.Request.Path.Value) is not { } access
                ? Results.Unauthorized()
                : EssCall(essSettings.Status().Path,
                    client => new { cases = access.Decide("ess.select") && access.Decide("ess.open") ? client.Cases() : [] }));
        // Documents are listed only when ess.select is granted; otherwise the list is empty.
        essApi.MapGet("/cases/{caseId}/documents", (string caseId, HttpContext context) => !ApplicationRequestSource.IsSameOrigin(context, origin)
            || GlobalAccess(projects, context.Request.Path.Value) is not { } access
                ? Results.Unauthorized()
                : EssCall(essSettings.Status().Path,
                    client => new { documents = access.Decide("ess.select")
                        ? client.Documents(caseId)
                        : Array.Empty<ESSWebDocument>() }));
        // Creates a local project from chosen ESS documents. Write turns thrown errors into a
        // failure response using the given fallback message.
        essApi.MapPost("/cases/{caseId}/project", (string caseId, EssProjectRequest request, HttpContext context) =>
            !ApplicationRequestSource.IsSameOrigin(context, origin)
            || GlobalAccess(projects, context.Request.Path.Value) is not { } access
                ? Results.Unauthorized()
                : Write(() =>
                {
                    var external = ExternalKey(caseId);
                    // Indexing needs ess.index, ess.open and ess.portfolio all granted.
                    if (!access.Decide("ess.index") || !access.Decide("ess.open")
                        || !access.Decide("ess.portfolio"))
                        throw new InvalidOperationException("Na indexovanie je potrebné oprávnenie.");
                    var root = essSettings.Status().Path;
                    if (root.State != "connected" || root.Path is null)
                        throw new InvalidOperationException("Najprv nastavte priečinok ESS.");
                    // The relative path is resolved against the root, so the root must end with a
                    // slash to keep its last segment. For example, a root ending in /ess/ gives
                    // .../ess/v1/portability/, while a root ending in /ess gives /v1/portability/
                    // at the host.
                    var expected = new ESSPortabilityClient(new Uri(new Uri(root.Path), "v1/portability/"))
                        .Documents(caseId);
                    // The selection must be non-empty, hold at most 2048 ids, and contain only ids
                    // of at most 128 characters that appear in the expected list. For example,
                    // three ids with one unknown are all rejected.
                    if (request.DocumentIds is null || !request.DocumentIds.Any()
                        || request.DocumentIds.Length > 2048
                        || request.DocumentIds.Any(id => id.Length > 128
                            || expected.All(document => document.Id != id)))
                        throw new InvalidOperationException("Vybrané podklady sa nepodarilo overiť.");
                    // The staging continuation runs inside the lock for the root path and, inside
                    // that, the per-case gate, then inside the ESS call.
                    var local = localProjects.Stage(new LocalStaging(
                        request.Name ?? expected[0].CaseNumber,
                        request.Client ?? expected[0].CaseNumber,
                        "WindowsESS"), continuation => essLocks.Enter(root.Path,
                            () => WithESSCaseGate(caseId, () => EssCall(root, client =>
                            {
                                // The root status was read before the locks were taken, so these
                                // checks repeat it inside them. If 12 documents were listed but
                                // the root now reports 13, indexing stops.
                                var outputToken = root.OutputToken;
                                var instance = request.InstanceToken;
                                if (outputToken is null || instance is null
                                    || expected.Count != root.DocumentCount)
                                    throw new InvalidOperationException(
                                        "Zoznam ESS podkladov sa zmenil. Skontrolujte výber a skúste indexovanie znova.");
                                // Keeps the request's order. Single throws if an id matches zero
                                // or several expected documents.
                                var planned = request.DocumentIds.Select(id =>
                                    expected.Single(document => document.Id == id)).ToArray();
                                // The proof token is derived from the access, case, root path,
                                // instance and output tokens and two scope names. The same inputs
                                // are checked again before commit.
                                var token = OfflineAccessProofs.Power(
                                    access, caseId, root.Path, instance, outputToken,
                                    "ess_archive_delegate", "ess_archive_use");
                                // A project-file retention identity is prepared only when
                                // ess.project is granted; otherwise the output project gets null.
                                var projectIdentity = projects.Decide("ess.project") ? identities.PrepareProjectFiles() : null;
                                var essAccessIdentity = identities.PrepareESSAccess();
                                var output = new OutputProject(
                                    continuation, request.Name ?? external,
                                    request.Client ?? external, "WindowsESS",
                                    retention: projectIdentity);
                                var archive = new ESSArchiveCopier(client);
                                // Each destination file is protected before the current file is
                                // copied into it. created is the number of staged files.
                                var created = new ESSArchive(output).StageProjectArchiveFiles(planned,
                                    (document, destination) =>
                                    {
                                        WindowsOfflineJustice.ProtectFile(destination);
                                        return archive.CopyCurrentFile(token, balance => { }, document, destination,
                                            CancellationToken.None).SourceBytes;
                                    }).Count;
                                // The staged record is verified and the proofs are rechecked
                                // before the commit. The commit therefore happens only if both
                                // still pass after copying.
                                var stagedRecord = output.VerifyStagedProjectRecord();
                                OfflineAccessProofs.RequireCurrentStaging(
                                    output, projects, caseId, root.Path, instance, outputToken,
                                    "ess_archive_delegate", "ess_archive_use");
                                // Both grants run after the commit and use its handle id. The ESS
                                // access grant stores the instance token as a hex string together
                                // with the access's device.
                                var handle = output.CommitStaging();
                                identities.GrantProjectFile(
                                    handle.Id, output.ProjectId,
                                    retention: projectIdentity);
                                var essAccess = identities.GrantESSAccess(
                                    output.ProjectId, handle.Id, caseId,
                                    root.Path!, Convert.ToHexString(instance), access.Device,
                                    retention: essAccessIdentity);
                                return new { handle.Path, documents = created, projectAccess = new
                                {
                                    projectAccessId = essAccess.AccessId,
                                    retention = essAccess.Retention,
                                    startedAt = essAccess.StartedAt,
                                    expiresAt = essAccess.ExpiresAt
                                } };
                            }))));
                    // The response combines the staged local project as a WebProject with its
                    // project access data.
                    return new { project = new WebProject(local.Id, local.Name, local.Client,
                        local.Origin, local.CreatedAt, local.Retention, local.ExpiresAt,
                        local.RemainingSeconds, local.Timing),
                    projectAccess = local.projectAccess };
                }, "Externý projekt sa nepodarilo vytvoriť."));
        // Fetching an original document goes through EssOriginal with the caller's resolved global
        // access.
        essApi.MapGet("/cases/{caseId}/documents/{documentId}/original", (string caseId, string documentId, HttpContext context) =>
            !ApplicationRequestSource.IsSameOrigin(context, origin)
            || GlobalAccess(projects, context.Request.Path.Value) is not { } access
                ? Results.Unauthorized()
                : EssOriginal(essSettings.Status().Path, caseId, documentId, access));
        // Blocks until the host stops. The using declarations above are then disposed in reverse
        // order, and the ready handle, declared first, is released last.
        app.Run();
    }
}
