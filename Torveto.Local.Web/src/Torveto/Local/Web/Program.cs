/*
 * Runs the local HTTP API: it builds an ASP.NET Core host that needs Windows sign-in, creates the
 * identity, licensing, cloud-session, Ollama and e-filing objects by hand, maps every endpoint as
 * a closure over those shared objects, then serves until the token is cancelled. Start-up order
 * matters: identity metadata is committed and license state synchronized before the offline-access
 * watcher starts, and saved cloud sessions are restored before any route exists. The sessionGate
 * lock object and the cloudSessions dictionary are shared between endpoints and the license
 * coordinator. E-filing routes check the justice session again after each awaited network call, so
 * a sign-out or account switch during a request stops it before cached data is written or
 * returned.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using Torveto.Local.Access;
using Torveto.Local.Identity;
using Torveto.Local.Identity.Sqlite;
using Torveto.Local.Online;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Server.HttpSys;

namespace Torveto.Local.Web;

[SupportedOSPlatform("windows")]
internal static partial class WindowsWebHost
{
    /// <summary>
    /// Builds the host, wires all services and routes, then awaits host.RunAsync, so the returned
    /// task completes only after cancellationToken stops the server.
    /// </summary>
    public static async Task RunAsync(string[] args, string applicationBase, string dataDirectory, CancellationToken cancellationToken)
    {
        var built = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = applicationBase,
            WebRootPath = Path.Combine(applicationBase, "wwwroot")
        });
        // HTTP.sys is set to demand NTLM or Negotiate and to refuse anonymous requests, so
        // requests reach the pipeline with a Windows identity already attached.
        built.WebHost
            .UseKestrelCore()
            .UseKestrelHttpsConfiguration()
            .UseHttpSys(options =>
            {
                options.Authentication.Schemes = AuthenticationSchemes.NTLM | AuthenticationSchemes.Negotiate;
                options.Authentication.AllowAnonymous = false;
            });
        AppBaseUrl.ConfigureListen(built.WebHost);
        // Negotiate is the default scheme, so context.User carries the WindowsIdentity that
        // GetIdentity casts to; any other identity type makes GetIdentity throw.
        built.Services.AddAuthentication(NegotiateDefaults.AuthenticationScheme).AddNegotiate();
        built.Services.AddAuthorization();

        // The services below are not registered in DI; each route lambda captures these local
        // instances, so there is exactly one of each for the process.
        var host = built.Build();
        // Pilot ownership state lives under the current user's
        // LocalApplicationData\Torveto\Pilot, separate from dataDirectory.
        var pilotOwnership = new WindowsPilotOwnership(applicationBase, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Torveto", "Pilot"));
        var essSettings = new WindowsEssRootSettings(dataDirectory);
        var ollama = new WindowsOllamaSettings(dataDirectory);
        // One lock object, passed to the license coordinator and used here by the ESS settings
        // save and both logout routes, so those steps do not interleave with other holders of the
        // lock.
        var sessionGate = new object();
        // Live cloud connections keyed by Guid; the same dictionary instance is given to the
        // license coordinator and the Windows session service, /api/activity reads it and
        // /api/logout-profile removes from it.
        var cloudSessions = new ConcurrentDictionary<Guid, CloudAccountConnection>();
        var identities = new IdentityStore(dataDirectory);
        // The issuer is derived once from the cloud endpoint and reused for every identity lookup,
        // pairing and justice login below.
        var issuer = YR6Api.GetIdentity(YR6LocalCloudEndpoint.Uri);
        // Recovered metadata is committed before any other object reads the identity store.
        identities.CommitMetadata(identities.RecoverMetadata(issuer));
        var offline = new OfflineProductAccess(
            Path.Combine(dataDirectory, "Licensing"),
            Path.Combine(dataDirectory, "OFFLINE-ACCESS.json"),
            Torveto.Local.Licensing.SaasLicenseApi.BaseUri);
        // The coordinator gets the offline access, identity store, issuer, lock and connection
        // dictionary, so license changes can act on the same shared state the endpoints use.
        var licenses = new LicenseStateCoordinator(offline, identities, issuer, sessionGate, cloudSessions);
        // The handler is attached before Start so no state change raised after starting is missed;
        // IO and access failures during a background sync are swallowed so they do not escape the
        // event, while other exceptions still propagate.
        offline.StateChanged += (_, _) =>
        {
            try { licenses.Synchronize(); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        };
        // One explicit synchronization sets the initial license state, since the handler only runs
        // on later changes.
        licenses.Synchronize();
        offline.Start();
        var cloudHistory = new LocalCloudHistoryClient();
        var cloudQuestions = new CloudProjectQuestions(dataDirectory, cloudHistory);
        // Pending questions are recovered before the delete callback below can ask for
        // PendingTurnIds.
        cloudQuestions.Recover();
        // Saved cloud sessions go into file slots wrapped by profile protection bound to the
        // current Windows identity.
        var savedCloudSessions = new ProtectedCloudSessionStore(
            dataDirectory,
            new ProfileProtectedSecretSlotStore(
                new FileSecretSlotStore(dataDirectory),
                LocalUserProfile.RequireCurrentWindowsIdentity()),
            identities,
            YR6LocalCloudEndpoint.Uri);
        var sessions = new SessionRegistry();
        var windowsSessions = new WindowsSessionService(
            identities, issuer, YR6LocalCloudEndpoint.Uri, offline, cloudSessions, cloudHistory,
            delete: id =>
            {
                // A saved cloud session is deleted only when its id has no pending turns, so a
                // later recovery of an in-flight answer can still find it.
                if (!cloudQuestions.PendingTurnIds(id).Any()) savedCloudSessions.Delete(id);
            });
        // Computed once at start-up and not reassigned here; while it is non-null, every
        // /api/session response carries it as cloudError.
        string? cloudRestoreError = Restore();

        var justiceLogins = new JusticeWebLogins(issuer);
        var justiceSessions = new JusticeSessions();

        // Returns the session settings for the caller's Windows identity and appends cloudError
        // only when the start-up restore reported one.
        host.MapGet("/api/session", (HttpContext ctx) => cloudRestoreError == null
            ? Results.Ok(new { settings = windowsSessions.Session(GetIdentity(ctx)) })
            : Results.Ok(new { settings = windowsSessions.Session(GetIdentity(ctx)), cloudError = cloudRestoreError })
        ).AllowAnonymous();
        // Requires a licensed session, then reports the cloud state: no connection gives
        // serviceOnline false; a connection whose session can answer and has, say, two warnings
        // returns both; any other connection returns serviceOnline true with an empty list.
        host.MapGet("/api/activity", (HttpContext ctx) =>
        {
            var session = GetSession(ctx);
            if (!offline.IsAllowed(session.Identity))
                throw new UnauthorizedAccessException();
            var cloud = cloudSessions.TryGetValue(session.ConnectionId, out var connection)
                ? connection.Session is { AssistantCanAnswer: true, AssistantWarnings: { } w } && w.Count > 0
                    ? new { serviceOnline = true, warnings = w.ToArray() }
                    : new { serviceOnline = true, warnings = Array.Empty<string>() }
                : new { serviceOnline = false, warnings = Array.Empty<string>() };
            return Results.Ok(cloud);
        });
        // No {id} placeholder appears in the route, so id, questionId and turnId bind from the
        // query string. The job-creating delegate is handed to Ensure rather than called here, so
        // Ensure decides whether the cloud call runs.
        host.MapPost("/api/projects", (string id, Guid questionId, Guid turnId, HttpContext ctx) =>
            cloudCall(
                id, ctx,
                (session, project, _, ct) => cloudQuestions.Ensure(
                    id,
                    (questionId, turnId),
                    () => cloudHistory.CreatePendingJobAsync(
                        session, questionId, turnId, ct))));
        // cloudCall supplies the session, project and token; the job status is fetched for the
        // chat and turn taken from the route.
        host.MapGet("/api/projects/{id}/jobs/{chatId:guid}/{turnId:guid}", (
            string id, Guid chatId, Guid turnId, HttpContext ctx
        ) => cloudCall(
            id, ctx,
            (session, project, _, ct) => cloudHistory.JobStatusAsync(
                session, project, chatId, turnId, ct)));
        // The validate callback that cloudCall supplies is passed through, so RecoverAsync can
        // re-check the caller during recovery.
        host.MapPost("/api/projects/{id}/jobs/{chatId:guid}/{turnId:guid}/recover", (
            string id, Guid chatId, Guid turnId, HttpContext ctx
        ) => cloudCall(
            id, ctx,
            (session, project, validate, ct) => cloudQuestions.RecoverAsync(
                id, session, project, chatId, turnId,
                validate, ct)));

        // Checks run in order: an unpaired Windows account gets the pairing 403, a paired but
        // unlicensed one gets the license 403, and only then is a session token issued from the
        // verified Windows token.
        host.MapGet("/api/account", (HttpContext ctx) =>
        {
            var external = GetExternal(ctx);
            var user = identities.FindActiveUser(external.Issuer, external.Subject);
            if (user is null)
                return Results.Json(new { error = "Windows účet ešte nie je spárovaný s účtom Torveto. Spárujte ho pri prvom použití." }, statusCode: 403);
            if (!offline.IsAllowed(user.Value))
                return Results.Json(new { error = "Windows účet je spárovaný, ale platnú licenciu Torveto Local sa nepodarilo overiť. Obnovte párovanie." }, statusCode: 403);
            return Results.Ok(new { sessionToken = windowsSessions.StartFromVerifiedWindowsToken(GetIdentity(ctx)) });
        });
        // Only checks the session and its license and returns 204 with no body.
        host.MapPost("/api/cloud/credentials", (HttpContext ctx) =>
        {
            var session = OfflineSession(ctx);
            if (!offline.IsAllowed(session.Item2))
                throw new UnauthorizedAccessException();
            return Results.NoContent();
        });
        // Returns the stored account profile for the session owner under the shared issuer.
        host.MapGet("/api/cloud/profile", (HttpContext ctx) =>
        {
            var session = OfflineSession(ctx);
            if (!offline.IsAllowed(session.Item2))
                throw new UnauthorizedAccessException();
            return Results.Ok(new
            {
                profile = identities.ReadAccountProfile(
                    session.Item2, issuer)
            });
        });
        // Requires both a valid license and pilot ownership (or the right to claim it) before
        // DefaultCloudProject reads the request from ctx.
        host.MapPut("/api/projects/{id}/predvolenyModel",
            async (HttpContext ctx) =>
            {
                var session = OfflineSession(ctx);
                if (!offline.IsAllowed(session.Item2)
                    || !pilotOwnership.IsOwnerOrClaim(session.Item2))
                    throw new UnauthorizedAccessException();
                return await DefaultCloudProject(ctx);
            });

        host.MapGet("/api/settings/ess", (HttpContext ctx) =>
        {
            // Called only for its check; the result is discarded.
            GetOwner(ctx);
            return Results.Ok(new { folder = essSettings.Current.Folder });
        });
        host.MapPut("/api/settings/ess", (HttpContext ctx, EssRootRequest input) =>
        {
            // The owner check and the save run together under sessionGate. GetOwner sits outside
            // the try, so its exceptions propagate rather than becoming 400s. Save's
            // ArgumentException maps to the invalid-path message, and IO or access errors map to
            // the unavailable-folder message.
            lock (sessionGate)
            {
                GetOwner(ctx);
                try { return Results.Ok(new { folder = essSettings.Save(input.Folder).Folder }); }
                catch (ArgumentException) { return Results.BadRequest(new { error = "Zadajte platnú absolútnu cestu k priečinku ESS." }); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    return Results.BadRequest(new { error = "Priečinok ESS alebo jeho nastavenie nie je dostupné. Skontrolujte cestu a oprávnenia." });
                }
            }
        });

        // Save validates the input: an ArgumentException becomes a 400 and an
        // InvalidOperationException a 409, both carrying the exception text. The status is then
        // read from the saved snapshot with the owner's default model.
        host.MapPut("/api/settings/ollama", async (HttpContext ctx, OllamaSettingsRequest input) =>
        {
            var owner = GetOwner(ctx);
            WindowsOllamaSettings.Snapshot settings;
            try { settings = ollama.Save(input); }
            catch (ArgumentException exception) { return Results.BadRequest(new { error = exception.Message }); }
            catch (InvalidOperationException exception) { return Results.Conflict(new { error = exception.Message }); }
            return Results.Ok(await OllamaStatus.ReadAsync(
                settings, trustedDataPath: true,
                identities.ReadDefaultModel(owner.Item2), cancellationToken: ctx.RequestAborted));
        });
        // The owner check runs before the action is validated. Any action other than install or
        // uninstall gets a bare 400.
        host.MapPost("/api/settings/ollama/{action}", async (
            HttpContext ctx, string action, OllamaSettingsRequest input) =>
        {
            var owner = GetOwner(ctx);
            if (action is not ("install" or "uninstall")) return Results.BadRequest();
            // The installation-change scope, keyed by the client's expected revision, stays open
            // for the whole ChangeAsync call and is disposed before the status is read. Only
            // ChangeAsync's InvalidOperationException is turned into a 409.
            using (ollama.BeginInstallationChange(input.ExpectedRevision))
            {
                try { await WindowsOllamaInstallation.ChangeAsync(action); }
                catch (InvalidOperationException exception)
                {
                    return Results.Conflict(new { error = exception.Message });
                }
            }
            return Results.Ok(await OllamaStatus.ReadAsync(
                ollama.Current, trustedDataPath: true,
                identities.ReadDefaultModel(owner.Item2), cancellationToken: ctx.RequestAborted));
        });
        // Any licensed session may read the status, but the loopback result decides the trusted
        // flag passed to ReadAsync.
        host.MapPost("/api/settings/ollama/status", async (HttpContext ctx, OllamaSettingsRequest input) =>
        {
            var session = OfflineSession(ctx);
            if (!offline.IsAllowed(session.Item2)) throw new UnauthorizedAccessException();
            var trusted = IsLoopbackRequest(ctx);
            var settings = ollama.Current;
            try
            {
                // A request with Mode previews unsaved settings and needs the owner. Without Mode,
                // a stale revision is rejected: an ExpectedRevision of 3 when the current one is 4
                // returns 409.
                if (input.Mode is not null)
                {
                    GetOwner(ctx);
                    settings = ollama.Preview(input);
                }
                else if (input.ExpectedRevision is { } expected && expected != settings.Revision)
                {
                    return Results.Conflict(new { error = "Nastavenie Ollamy sa medzitým zmenilo. Načítaj ho znova." });
                }
            }
            catch (ArgumentException exception) { return Results.BadRequest(new { error = exception.Message }); }
            catch (InvalidOperationException exception) { return Results.Conflict(new { error = exception.Message }); }
            // Model names longer than 256 characters, or not accepted by
            // IsSupportedLocalModelName, are refused before any lease is taken.
            if (input.Model is { } requestedModel
                && (requestedModel.Length > 256 || !OllamaClient.IsSupportedLocalModelName(requestedModel)))
            {
                return Results.BadRequest(new { error = "Neplatný názov lokálneho modelu." });
            }

            // The lease is taken only when a model is named and is held until the status has been
            // read; installation is applied only for previewed settings.
            using var lease = input.Model is null ? null : ollama.Use(
                settings, input.Model, applyInstallation: input.Mode is not null);
            return Results.Ok(await OllamaStatus.ReadAsync(
                settings, trusted,
                identities.ReadDefaultModel(session.Item2), input.Model, ctx.RequestAborted));
        });
        host.MapGet("/api/model", (HttpContext ctx) =>
        {
            var session = OfflineSession(ctx);
            if (!offline.IsAllowed(session.Item2)) throw new UnauthorizedAccessException();
            return Results.Ok(new { model = identities.ReadDefaultModel(session.Item2) });
        });
        // The revision check happens before anything is touched; a mismatch throws
        // OllamaProfileConflictException instead of returning a result.
        host.MapPut("/api/model", async (HttpContext ctx, DefaultModelRequest input) =>
        {
            var session = OfflineSession(ctx);
            if (!offline.IsAllowed(session.Item2)) throw new UnauthorizedAccessException();
            var settings = ollama.Current;
            if (input.ExpectedRevision is { } expected && settings.Revision != expected)
                throw new OllamaProfileConflictException("Pripojenie k Ollame sa zmenilo. Obnov zoznam predvolených modelov.");
            // A null model clears the default while holding a lease on the current settings with
            // no model.
            if (input.Model is null)
            {
                using var clear = ollama.Use(settings, null, applyInstallation: false);
                identities.ClearDefaultModel(session.Item2);
                return Results.Ok(new { model = (string?)null });
            }
            var model = input.Model;
            if (model.Length > 256 || !OllamaClient.IsSupportedLocalModelName(model))
                return Results.BadRequest(new { error = "Neplatný názov lokálneho modelu." });
            using var lease = ollama.Use(settings, model, applyInstallation: false);
            // The model list gets at most five seconds, linked to the request so a client
            // disconnect also cancels it.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
            deadline.CancelAfter(TimeSpan.FromSeconds(5));
            try
            {
                var installed = await OllamaClient.ListLocalModelsAsync(
                    settings.RequireConnection(), deadline.Token);
                // Installed names are compared ordinally, so "Llama3" does not match an installed
                // "llama3".
                if (!installed.Contains(model, StringComparer.Ordinal))
                    return Results.BadRequest(new { error = "Model nie je dostupný na zvolenom pripojení." });
                identities.SaveDefaultModel(session.Item2, model);
                return Results.Ok(new { model });
            }
            catch (Exception exception) when (exception is HttpRequestException
                or InvalidOperationException or JsonException
                || exception is OperationCanceledException && !ctx.RequestAborted.IsCancellationRequested)
            {
                // The catch filter treats a cancellation as 503 only when the five-second deadline
                // fired, not the client; a client abort propagates. HTTP, invalid-operation and
                // JSON failures also become 503.
                return Results.Json(new { error = "Dostupnosť modelu sa nepodarilo overiť. Obnov nastavenia Ollamy." }, statusCode: 503);
            }
        });
        // Disconnects the justice login and revokes only the local session under sessionGate; the
        // cloud connection and the saved cloud session are kept.
        host.MapPost("/api/logout", (HttpContext ctx) =>
        {
            lock (sessionGate)
            {
                var session = OfflineSession(ctx);
                justiceLogins.Disconnect(session.Item1);
                sessions.Revoke(session.Item1);
            }
            return Results.NoContent();
        });
        // Also drops the live cloud connection keyed by the session owner and its saved copy. The
        // finally block makes sure the justice login and the local session are ended even when
        // Delete throws.
        host.MapPost("/api/logout-profile", (HttpContext ctx) =>
        {
            lock (sessionGate)
            {
                var session = OfflineSession(ctx);
                cloudSessions.TryRemove(session.Item2, out _);
                try { savedCloudSessions.Delete(session.Item2); }
                finally { justiceLogins.Disconnect(session.Item1); sessions.Revoke(session.Item1); }
            }
            return Results.NoContent();
        });
        // Pairing attempts use the same endpoint, issuer, identity store and session service as
        // the rest of the host.
        var attempts = new WindowsWebPairings(
            YR6LocalCloudEndpoint.Uri, issuer, identities, windowsSessions);
        // Starts pairing for the caller's Windows identity and external subject; the returned
        // attempt is then polled by its Guid.
        host.MapPost("/api/connect-windows/start", async (HttpContext ctx) =>
            await attempts.StartAsync(GetIdentity(ctx), GetExternal(ctx).Subject, ctx.RequestAborted));
        host.MapPost("/api/connect-windows/{id:guid}", async (Guid id, HttpContext ctx) =>
            await attempts.PollAsync(
                id, GetIdentity(ctx), GetExternal(ctx).Subject, ctx.RequestAborted,
                ctx.Request.Headers["X-Torveto-Theme"].ToString()));
        host.MapPost("/api/microsoft/access/continue", (HttpContext ctx) =>
        {
            // Called only for its check; an allowed caller gets 204.
            OfflineAccessSession(ctx);
            return Results.NoContent();
        });
        // The ESS mode is captured when the login starts. The callback later checks three things:
        // the session still maps to the same owner, the Windows account is still paired with that
        // owner, and the mode has not changed.
        host.MapPost("/api/justice/login", (HttpContext ctx) =>
        {
            var session = OfflineSession(ctx);
            var external = GetExternal(ctx);
            var mode = offline.EssMode(session.Item2);
            return justiceLogins.Start(
                session.Item1, GetIdentity(ctx), mode,
                () => sessions.Resolve(session.Item1) == session.Item2
                    && identities.FindActiveUser(external.Issuer, external.Subject) == session.Item2
                    && offline.EssMode(session.Item2) == mode);
        });
        host.MapGet("/api/justice/login", (HttpContext ctx) =>
        {
            var session = OfflineSession(ctx);
            // Status is computed against the owner's current ESS mode, so a change of mode shows
            // up on the next poll.
            return Results.Ok(justiceLogins.Status(session.Item1, offline.EssMode(session.Item2)));
        });
        host.MapPost("/api/justice/logout", (HttpContext ctx) =>
        {
            var session = OfflineSession(ctx);
            justiceLogins.Disconnect(session.Item1);
            return Results.NoContent();
        });

        // caseId is optional and comes from the query string, so progress can be asked for a kind
        // as a whole or for one case.
        host.MapGet("/api/justice/{kind}/progress", (HttpContext ctx, string kind, long? caseId) =>
        {
            var session = JusticeSession(ctx);
            return Results.Ok(new { progress = justiceSessions.Progress(session.Item1, kind, caseId) });
        });
        host.MapPost("/api/ess/kauzy", async (HttpContext ctx) =>
        {
            var session = JusticeSession(ctx);
            var localEss = PilotAccess(ctx).Local;
            // The justice user is fixed before the await; the checks below compare against it so a
            // different account signing in mid-request is rejected.
            var user = justiceSessions.CurrentUser(session.Item1) ?? throw new UnauthorizedAccessException();
            var cases = await justiceSessions.CasesAsync(session.Item1, ctx.RequestAborted);
            // The session and user are re-checked after the network call and again after the cache
            // write, before anything is returned.
            JusticeSession(ctx);
            if (justiceSessions.CurrentUser(session.Item1)?.Id != user.Id)
                throw new UnauthorizedAccessException();
            localEss.SaveCases(session.Item2, user, cases.Items, cases.FirstPageCount);
            var saved = localEss.CaseList(session.Item2, user.Id, forceFirstPage: false);
            // Counts cached for earlier cases let a live item with no DocumentCount still show the
            // last known value.
            var cachedCounts = saved.Cases.ToDictionary(item => item.Id, item => item.DocumentCount);
            JusticeSession(ctx);
            if (justiceSessions.CurrentUser(session.Item1)?.Id != user.Id)
                throw new UnauthorizedAccessException();
            // Case ids are sent as invariant-culture strings, so 1234567 is always "1234567"
            // whatever the server culture.
            return Results.Ok(new
            {
                cases = cases.Items.Select(item => new
                {
                    id = item.Id.ToString(CultureInfo.InvariantCulture), item.Number,
                    item.Subject, court = item.CourtName ?? item.CourtCode,
                    item.Filed, documentCount = item.DocumentCount ?? cachedCounts.GetValueOrDefault(item.Id)
                }), saved.UpdatedUtc, cases.Total, cases.FirstPageOnly
            });
        });
        host.MapPost("/api/ess/kauzy/{caseId:long}/dokumenty", async (long caseId, HttpContext ctx) =>
        {
            var session = JusticeSession(ctx);
            var localEss = PilotAccess(ctx).Local;
            var user = justiceSessions.CurrentUser(session.Item1) ?? throw new UnauthorizedAccessException();
            // A case not cached for this owner and justice user is rejected as unauthorized before
            // the e-filing service is contacted.
            EnsureCachedCase(localEss, session.Item2, user.Id, caseId);
            var documents = await justiceSessions.DocumentsAsync(session.Item1, caseId, ctx.RequestAborted);
            JusticeSession(ctx);
            if (justiceSessions.CurrentUser(session.Item1)?.Id != user.Id)
                throw new UnauthorizedAccessException();
            // The list and total are stored first; after the re-check the response is read back
            // from the store, so it shows stored fields such as FileName rather than only what was
            // just fetched.
            var saved = localEss.SaveDocuments(session.Item2, user.Id, caseId, documents.Items, documents.FirstPageCount);
            localEss.SaveDocumentCount(session.Item2, user.Id, caseId, documents.Total);
            JusticeSession(ctx);
            if (justiceSessions.CurrentUser(session.Item1)?.Id != user.Id)
                throw new UnauthorizedAccessException();
            saved = localEss.Documents(session.Item2, user.Id, caseId, documents.FirstPageOnly);
            return Results.Ok(new
            {
                documents = saved.Documents.Select(item => new
                {
                    id = item.Downloadable ? item.Id : null, item.Name, item.Author,
                    item.Registered, item.Format, item.Type, item.Size,
                    item.FileName
                }), folder = saved.Folder, saved.UpdatedUtc,
                saved.HasDocumentList, documents.Total,
                documents.FirstPageOnly, project = FolderProject(ctx, session.Item2, user.Id, caseId, saved.Folder)
            });
        });
        host.MapPost("/api/ess/kauzy/{caseId:long}/dokumenty/{documentId}/stahnut", async (
            long caseId, string documentId, HttpContext ctx
        ) =>
        {
            var session = JusticeSession(ctx);
            var localEss = PilotAccess(ctx).Local;
            var user = justiceSessions.CurrentUser(session.Item1) ?? throw new UnauthorizedAccessException();
            // The download is refused unless the case and document are already in the local cache
            // for this owner and user.
            EnsureCachedDocument(localEss, session.Item2, user.Id, caseId, documentId);
            // The store receives the stream writer and a callback that re-checks the justice
            // session, so it can validate the caller around the write.
            var path = await localEss.SaveDocumentAsync(
                session.Item2, user.Id, caseId, documentId,
                async (stream, token) =>
                    await justiceSessions.DocumentAsync(session.Item1, caseId, documentId, stream, token),
                () => JusticeSession(ctx),
                ctx.RequestAborted);
            // archiveReady stays null for non-ASiC-E files. For a file such as podanie.ASICE
            // (matched ignoring case) it is true only when EssAction returns 200. The listed IO,
            // access, data or argument errors make it false instead of failing the download.
            bool? archiveReady = null;
            if (Path.GetExtension(path).Equals(".asice", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var resolved = EssAction(localEss, session.Item2, user.Id, caseId, documentId);
                    archiveReady = resolved is IStatusCodeHttpResult { StatusCode: 200 };
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
                {
                    archiveReady = false;
                }
            }
            return Results.Ok(new
            {
                fileName = Path.GetFileName(path), folder = Path.GetDirectoryName(path),
                archiveReady
            });
        });
        // Serves the cached file without contacting the service, yet still requires a live justice
        // session.
        host.MapGet("/api/ess/kauzy/{caseId:long}/dokumenty/{documentId}/stahnut", (
            long caseId, string documentId, HttpContext ctx
        ) =>
        {
            var session = JusticeSession(ctx);
            var localEss = PilotAccess(ctx).Local;
            var user = justiceSessions.CurrentUser(session.Item1) ?? throw new UnauthorizedAccessException();
            EnsureCachedDocument(localEss, session.Item2, user.Id, caseId, documentId);
            var document = localEss.OpenDocument(session.Item2, user.Id, caseId, documentId);
            // The content type is chosen from the extension of the stored path returned with the
            // stream.
            return Results.File(document.Item1, ContentType(document.Item2));
        });

        // Offline routes need only an offline-access session, not a justice login, and read solely
        // from the local cache.
        host.MapGet("/api/offline-ess/accounts", (HttpContext ctx) =>
        {
            var session = OfflineAccessSession(ctx);
            return Results.Ok(PilotAccess(ctx).Local.Accounts(session.Item2).Select(item => new
            {
                id = item.Id.ToString(CultureInfo.InvariantCulture), item.Name
            }));
        });
        host.MapGet("/api/offline-ess/accounts/{justiceId:long}/kauzy", (long justiceId, HttpContext ctx) =>
        {
            var session = OfflineAccessSession(ctx);
            // In Limited mode only the first page is shown; requiresFirstPageRefresh is true when
            // that first page was never cached.
            var forceFirstPage = offline.EssMode(session.Item2) is EssAccessMode.Limited;
            var cases = PilotAccess(ctx).Local.CaseList(session.Item2, justiceId, forceFirstPage);
            return Results.Ok(new
            {
                cases.UpdatedUtc, firstPageOnly = forceFirstPage,
                requiresFirstPageRefresh = forceFirstPage && !cases.FirstPageAvailable,
                cases = cases.Cases.Select(item => new
                {
                    id = item.Id.ToString(CultureInfo.InvariantCulture), item.Number, item.Subject,
                    court = item.CourtName ?? item.CourtCode, item.Filed, item.DocumentCount
                })
            });
        });
        host.MapGet("/api/offline-ess/accounts/{justiceId:long}/kauzy/{caseId:long}/dokumenty", (
            long justiceId, long caseId, HttpContext ctx
        ) =>
        {
            var session = OfflineAccessSession(ctx);
            var localEss = PilotAccess(ctx).Local;
            // The case must exist in the cache for this owner and justice account, otherwise the
            // request fails as unauthorized.
            EnsureCachedCase(localEss, session.Item2, justiceId, caseId);
            var forceFirstPage = offline.EssMode(session.Item2) is EssAccessMode.Limited;
            var documents = localEss.Documents(session.Item2, justiceId, caseId, forceFirstPage);
            return Results.Ok(new
            {
                documents.Folder, documents.UpdatedUtc,
                documents.HasDocumentList, firstPageOnly = forceFirstPage,
                requiresFirstPageRefresh = forceFirstPage && !documents.FirstPageAvailable,
                project = FolderProject(ctx, session.Item2, justiceId, caseId, documents.Folder),
                documents = documents.Documents.Select(item => new
                {
                    id = item.Downloadable ? item.Id : null, item.Name, item.Author,
                    item.Registered, item.Format, item.Type, item.Size,
                    item.FileName, downloaded = item.FileName is not null
                })
            });
        });
        host.MapGet("/api/offline-ess/accounts/{justiceId:long}/kauzy/{caseId:long}/dokumenty/{documentId}/stahnut", (
            long justiceId, long caseId, string documentId, HttpContext ctx
        ) =>
        {
            var session = OfflineAccessSession(ctx);
            var localEss = PilotAccess(ctx).Local;
            // Checked first, so a document that is not cached for this owner and account is
            // refused before a stream is opened for the response.
            EnsureCachedDocument(localEss, session.Item2, justiceId, caseId, documentId);
            var document = localEss.OpenDocument(session.Item2, justiceId, caseId, documentId);
            return Results.File(document.Item1, ContentType(document.Item2));
        });

        // Serves until cancellationToken is cancelled.
        await host.RunAsync(cancellationToken);
    }

    /// <summary>
    /// Anything other than a WindowsIdentity, including no identity at all, is treated as
    /// unauthorized.
    /// </summary>
    private static WindowsIdentity GetIdentity(HttpContext context) =>
        context.User.Identity as WindowsIdentity ??
        throw new UnauthorizedAccessException();

    /// <summary>
    /// Reads the session stored under the "torveto-session" item key; a missing or wrongly typed
    /// entry throws UnauthorizedAccessException.
    /// </summary>
    private static WindowsSession GetSession(HttpContext context) =>
        context.Items["torveto-session"] as WindowsSession ?? throw new UnauthorizedAccessException();

    /// <summary>
    /// Checks the case first, then opens the document and disposes the stream at once, only to
    /// prove it exists for this owner; any exception from OpenDocument propagates to the caller.
    /// </summary>
    private static void EnsureCachedDocument(
        EssLocalStore ess, Guid owner, long userId, long caseId, string documentId)
    {
        EnsureCachedCase(ess, owner, userId, caseId);
        ess.OpenDocument(owner, userId, caseId, documentId).Item1.Dispose();
    }

    /// <summary>
    /// An ArgumentException from DocumentFolder becomes an UnauthorizedAccessException with the
    /// same message, so an unknown or foreign case is reported as denied access.
    /// </summary>
    private static void EnsureCachedCase(EssLocalStore ess, Guid owner, long userId, long caseId)
    {
        try { ess.DocumentFolder(owner, userId, caseId, false); }
        catch (ArgumentException exception) { throw new UnauthorizedAccessException(exception.Message); }
    }

    /// <summary>
    /// Extensions are lower-cased first, so "Rozsudok.PDF" gives application/pdf. Files with no
    /// extension or an unknown one, and .osd, are sent as application/octet-stream.
    /// </summary>
    private static string ContentType(string path)
        => Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf",
            ".rtf" => "application/rtf",
            ".odt" => "application/vnd.oasis.opendocument.text",
            ".ods" => "application/vnd.oasis.opendocument.spreadsheet",
            ".osd" => "application/octet-stream",
            ".xml" => "application/xml",
            ".txt" => "text/plain; charset=utf-8",
            _ => "application/octet-stream"
        };
}
