/*
 * Provides the request guards and data-gathering steps behind the local host's endpoints.
 * RequireSession ties the local session token to the caller's external identity, and the ESS,
 * cloud and support helpers all build on it. Archive helpers open a case document to check its
 * extension, then work in a per-case preview folder; `essArchiveGate` keeps project initialization
 * to one caller at a time. Per-user cloud connections live in `cloudSessions` under `sessionGate`.
 * Cloud work revalidates the local session and the registered connection around remote calls, so
 * results from a replaced or expired session are turned into retry or status responses.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Torveto.Local.Identity;
using Torveto.Local.Identity.Sqlite;
using Torveto.Local.Identity.Windows;
using Torveto.Local.Licensing;
using Torveto.Local.Online;
using Torveto.Local.Pilot;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32.SafeHandles;
using static System.Text.Json.JsonSerializer;

internal static partial class WindowsWebHost
{
    private sealed partial class HostScope
    {
        /// <summary>
        /// Returns 400 for a non-archive document, 422 when initialization did not produce a
        /// successful entry for this document's name, and otherwise 200 with the failures of the
        /// case's other archives. In Trial mode the document must be on the first page, as for
        /// its sibling archive routes (RequireEssDocument).
        /// </summary>
        internal IResult OpenEssArchive(EssLocalStore localEss, Guid owner, long justiceId, long caseId, string documentId)
        {
            RequireEssDocument(localEss, owner, justiceId, caseId, documentId);
            var (stream, name) = localEss.OpenDocument(owner, justiceId, caseId, documentId);
            // Only the document name is needed here, so the stream is disposed at once; the
            // extension test is case-insensitive, so "Spis.ZIP" gives ".zip" and passes.
            using (stream)
            {
                var extension = Path.GetExtension(name).ToLowerInvariant();
                if (extension is not (".asice" or ".asics" or ".zip"))
                    return Results.BadRequest(new { error = "Dokument nie je podporovaný archív." });
            }
            var paths = EssProjectPaths(localEss, owner, justiceId, caseId);
            lock (essArchiveGate)
            {
                // Initialization runs inside the lock, so two requests for the same case never
                // initialize the shared preview folders at the same time.
                var result = ProjectInitializer.Initialize(paths);
                var current = ProjectInitializer.CurrentArchives(paths).Any(item => item.RelativePath == name && item.Success);
                return current ? Results.Ok(new { ready = true, otherFailedArchives = result.FailedArchives }) : Results.Json(new { error = "Archív sa nepodarilo bezpečne spracovať." }, statusCode: StatusCodes.Status422UnprocessableEntity);
            }
        }
        /// <summary>
        /// Does not initialize anything: a non-archive document, or an archive that has no
        /// successful entry in the current snapshot, ends in KeyNotFoundException, as does more
        /// than one matching entry through SingleOrDefault.
        /// </summary>
        internal (ProjectPaths Paths, ArchiveSnapshot Archive) FindEssArchive(EssLocalStore localEss, Guid owner, long justiceId, long caseId, string documentId)
        {
            var (stream, name) = localEss.OpenDocument(owner, justiceId, caseId, documentId);
            using (stream)
            {
                var extension = Path.GetExtension(name).ToLowerInvariant();
                if (extension is not (".asice" or ".asics" or ".zip"))
                    throw new KeyNotFoundException();
            }
            var paths = EssProjectPaths(localEss, owner, justiceId, caseId);
            return (paths, ProjectInitializer.CurrentArchives(paths).SingleOrDefault(item => item.RelativePath == name && item.Success) ?? throw new KeyNotFoundException());
        }
        internal ProjectPaths EssProjectPaths(EssLocalStore localEss, Guid owner, long justiceId, long caseId)
        {
            var folder = localEss.CaseFolder(owner, justiceId, caseId);
            // Previews go under directory/ess-previews/<owner as 32 hex
            // digits>/<justiceId>/<caseId>/.torveto; the invariant culture keeps the numbers free
            // of locale-specific formatting.
            return new ProjectPaths(folder, Path.Combine(directory, "ess-previews", owner.ToString("N"), justiceId.ToString(System.Globalization.CultureInfo.InvariantCulture), caseId.ToString(System.Globalization.CultureInfo.InvariantCulture), ".torveto"), null);
        }
        /// <summary>
        /// Adds a check on top of RequireSession: the justice session for the same token must
        /// revalidate under the user's current ESS mode, or the call throws
        /// UnauthorizedAccessException.
        /// </summary>
        internal (string Token, Guid UserId) RequireJusticeSession(HttpContext ctx)
        {
            var session = RequireSession(ctx);
            if (!justiceSessions.Revalidate(session.Token, offline.EssMode(session.UserId))) throw new UnauthorizedAccessException();
            return session;
        }

        /// <summary>
        /// Throws UnauthorizedAccessException when ESS is disabled for the user or no account is
        /// linked; otherwise returns the session user together with the linked account.
        /// </summary>
        internal (Guid LocalUserId, Guid CloudUserId) RequireEssAccount(HttpContext ctx)
        {
            var session = RequireSession(ctx);
            if (offline.EssMode(session.UserId) == Torveto.Local.Access.EssAccessMode.None)
                throw new UnauthorizedAccessException();
            if (offline.EssAccount(session.UserId) is not { } linkedAccount)
                throw new UnauthorizedAccessException();
            return (session.UserId, linkedAccount);
        }
        internal (EssProjectLink Link, Guid CloudUserId, Guid LocalUserId) RequireEssProjectLink(HttpContext ctx, Guid projectId)
        {
            var (localUserId, cloudUserId) = RequireEssAccount(ctx);
            // A project that is not among the links listed for these two ids gives
            // KeyNotFoundException.
            var link = identities.ListEssProjectLinksAs(localUserId, cloudUserId).SingleOrDefault(item => item.ProjectId == projectId) ?? throw new KeyNotFoundException();
            return (link, cloudUserId, localUserId);
        }
        /// <summary>
        /// With no `revoke` value this lists the account's devices, and with one it revokes that
        /// device. Expected cloud failures become status or retry results rather than exceptions,
        /// while UnauthorizedAccessException from the session checks still propagates.
        /// </summary>
        internal async Task<IResult> CloudDevicesAsync(HttpContext ctx, Guid? revoke)
        {
            var user = RequireSession(ctx);
            var cloud = CloudConnection(user.UserId);
            if (cloud is null) return CloudStatusResult(CloudConnectionStatus.NotConnected);
            var session = await EnsureCloudSessionAsync(user.UserId, cloud, ctx.RequestAborted);
            if (session is null) return CloudStatusResult(cloud.Status);
            try
            {
                // Checked before any remote call, so a request never uses a session another
                // request has already replaced.
                ValidateCloudSession(ctx, user, cloud, session);
                if (revoke is { } device)
                {
                    await cloudHistory.RevokeDeviceAsync(session, device, ctx.RequestAborted);
                    // Revoking the current device also rejects the session locally. The saved copy
                    // is deleted only if, under the lock, this connection is still the registered
                    // one and its session has been cleared.
                    if (device == session.DeviceId && await cloud.TryRejectSessionAsync(session, ctx.RequestAborted))
                        lock (sessionGate)
                            if (cloudSessions.TryGetValue(user.UserId, out var active) && ReferenceEquals(active, cloud) && active.Session is null)
                                savedCloudSessions.Delete(user.UserId);
                    return Results.Ok(new { revoked = true, currentDevice = device == session.DeviceId });
                }
                var result = await cloudHistory.ListDevicesAsync(session, ctx.RequestAborted);
                // Checked again after the await, so a listing fetched with a session that was
                // replaced in the meantime is never returned.
                ValidateCloudSession(ctx, user, cloud, session);
                return Results.Ok(result);
            }
            catch (Exception error) when (error is CloudSessionSupersededException or CloudSessionExpiredException
                or CloudPermissionException or CloudAccessException or HttpRequestException or InvalidDataException)
            {
                return await CloudFailureAsync(error, user.UserId, cloud, session, ctx.RequestAborted);
            }
        }
        /// <summary>
        /// The answer to an expected cloud failure: a retry for a superseded session, one renewal
        /// attempt for an expired one, and a connection status for the rest.
        /// </summary>
        private async Task<IResult> CloudFailureAsync(Exception error, Guid userId, CloudAccountConnection cloud,
            LocalCloudSession session, CancellationToken ct)
        {
            switch (error)
            {
                case CloudSessionSupersededException: return CloudRetryResult();
                case CloudSessionExpiredException:
                    // An expired session gets one renewal attempt: if none is obtained the connection
                    // status is reported, otherwise the client is told to retry.
                    return await EnsureCloudSessionAsync(userId, cloud, ct) is null ? CloudStatusResult(cloud.Status) : CloudRetryResult();
                case CloudPermissionException: return CloudStatusResult(CloudConnectionStatus.AccessDenied);
                case CloudAccessException:
                    // While a refresh token is still valid, the failing session is passed for refresh;
                    // otherwise the session is rejected and `Rejected` is reported.
                    if (session.RefreshToken is not null && session.RefreshExpiresAtUtc > DateTimeOffset.UtcNow)
                        return await EnsureCloudSessionAsync(userId, cloud, ct, false, session) is null ? CloudStatusResult(cloud.Status) : CloudRetryResult();
                    if (await cloud.TryRejectSessionAsync(session, ct))
                        lock (sessionGate)
                            if (cloudSessions.TryGetValue(userId, out var active) && ReferenceEquals(active, cloud) && active.Session is null)
                                savedCloudSessions.Delete(userId);
                    return CloudStatusResult(CloudConnectionStatus.Rejected);
                case HttpRequestException: return CloudStatusResult(CloudConnectionStatus.Unavailable);
                default: return CloudStatusResult(CloudConnectionStatus.InvalidResponse);
            }
        }
        /// <summary>
        /// Checks run in this order: the same local token and user, then the same registered
        /// connection object holding the same session object, then the expiry. A connection swapped
        /// by ConnectCloudAsync fails the reference test and raises
        /// CloudSessionSupersededException.
        /// </summary>
        internal void ValidateCloudSession(HttpContext ctx, (string Token, Guid UserId) user, CloudAccountConnection cloud, Torveto.Local.Online.LocalCloudSession session)
        {
            var current = RequireSession(ctx);
            if (current.Token != user.Token || current.UserId != user.UserId) throw new UnauthorizedAccessException();
            if (!cloudSessions.TryGetValue(user.UserId, out var active) || !ReferenceEquals(active, cloud) || !ReferenceEquals(active.Session, session))
                throw new CloudSessionSupersededException();
            if (session.ExpiresAtUtc <= DateTimeOffset.UtcNow) throw new CloudSessionExpiredException();
        }
        /// <summary>
        /// The replacement is registered under the lock, but session setup is awaited after it,
        /// since no await may run inside a lock.
        /// </summary>
        internal async Task ConnectCloudAsync(Guid localUser, Guid cloudUser, string proof, DateTimeOffset proofExpires, System.Threading.CancellationToken ct)
        {
            CloudAccountConnection replacement;
            lock (sessionGate)
            {
                // Keeps the prior session only when the cloud user is unchanged; switching to
                // another cloud account starts from no session.
                var priorSession = cloudSessions.TryGetValue(localUser, out var prior) && prior.OwnerId == cloudUser ? prior.Session : null;
                replacement = new CloudAccountConnection(cloudUser, priorSession, proof, proofExpires);
                cloudSessions[localUser] = replacement;
            }
            await EnsureCloudSessionAsync(localUser, replacement, ct, true);
        }
        internal Task<IResult> WithCloudProjectAsync<T>(string id, HttpContext ctx, Func<Torveto.Local.Online.LocalCloudSession, Guid, Action, System.Threading.CancellationToken, Task<T>> read, bool capability = false, bool historyOnly = false)
        {
            // Forwards to WithCloudOwnerAsync with binding required, and replaces the second callback
            // argument with the history project id of the local project `id`.
            return WithCloudOwnerAsync(id, ctx, (session, _, validate, token) => read(session, localProjects.Get(id).HistoryProjectId, validate, token), requireBinding: true, capability: capability, historyOnly: historyOnly);
        }
        /// <summary>
        /// Returns null when the user has no unique active subject for `issuer` that parses as a
        /// Guid. Otherwise it reuses a connection with the same owner, or registers a new one and
        /// replaces any connection for a different owner.
        /// </summary>
        internal CloudAccountConnection? CloudConnection(Guid user)
        {
            lock (sessionGate)
            {
                if (!Guid.TryParse(identities.FindUniqueActiveSubject(user, issuer), out var cloudUser)) return null;
                if (cloudSessions.TryGetValue(user, out var existing) && existing.OwnerId == cloudUser) return existing;
                Torveto.Local.Online.LocalCloudSession? saved = null;
                // A saved session that cannot be read because of I/O, access or cryptographic
                // errors is ignored, and the connection starts without one.
                try { saved = savedCloudSessions.Read(user, cloudUser, DateTimeOffset.MinValue); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { }
                cloudSessions[user] = new CloudAccountConnection(cloudUser, saved, null, null);
                return cloudSessions[user];
            }
        }
        /// <summary>
        /// The header token must resolve to a user, and that user must equal the active user found
        /// for the external issuer and subject; any mismatch or unresolved token throws
        /// UnauthorizedAccessException.
        /// </summary>
        internal (string Token, Guid UserId) RequireSession(HttpContext ctx) => ResolveSession(sessions, identities, ctx);
        internal async Task<SupportFeedbackEndpoints.SupportContext> SupportContextAsync(HttpContext ctx, System.Threading.CancellationToken ct, int? receiverVersion = null)
        {
            var external = GetExternal(ctx);
            var user = CurrentUser(ctx, external);
            SupportFeedbackEndpoints.Account? account = null;
            string? proof = null;
            // A proof is looked for only when `receiverVersion` is given and the connection's
            // owner equals the bound account's user. All proof work is capped at 15 seconds
            // through the linked token.
            if (user is not null)
            {
                account = SupportFeedbackEndpoints.ReadBoundAccount(identities, user.Value, issuer);
                var connection = receiverVersion is null ? null : CloudConnection(user.Value);
                if (connection?.OwnerId == account.UserId)
                    using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        attempt.CancelAfter(TimeSpan.FromSeconds(15));
                        var current = connection.CurrentPairingProof;
                        if (current is not null)
                        {
                            // Version 2 or higher receives the stored pairing proof unchecked;
                            // lower versions receive it only after the online service resolves it
                            // to a valid identity whose subject is the bound account.
                            if (receiverVersion >= 2)
                                proof = current;
                            else
                            {
                                var identity = await online.ResolveIdentityAsync(current, issuer, attempt.Token);
                                if (identity.Status == TorvetoIdentityStatus.Resolved && Guid.TryParse(identity.Subject, out var subject) && subject == account.UserId)
                                    proof = current;
                            }
                        }
                        else
                        {
                            // Only version 1 forces a refresh, and only while the prior session's
                            // refresh token is unexpired; the fresh access token is then sent
                            // without a device check.
                            var forceRefresh = receiverVersion == 1 && connection.Session is { RefreshToken: not null } priorSession && priorSession.RefreshExpiresAtUtc > DateTimeOffset.UtcNow;
                            var session = await EnsureCloudSessionAsync(user.Value, connection, attempt.Token, forceRefresh);
                            if (session is { ExpiresAtUtc: var sessionExpiry } && sessionExpiry > DateTimeOffset.UtcNow)
                            {
                                // Otherwise the token is sent only when the session has no device
                                // id or the cloud reports that device as current; a
                                // CloudAccessException simply leaves the proof empty.
                                if (receiverVersion >= 2 || forceRefresh) proof = session.AccessToken;
                                else
                                    try { var devices = await cloudHistory.ListDevicesAsync(session, attempt.Token); if (session.DeviceId is null || devices.CurrentDeviceId == session.DeviceId) proof = session.AccessToken; }
                                    catch (CloudAccessException) { }
                            }
                        }
                    }
            }
            // Any theme header other than "light" or "dark" is passed on as null.
            var theme = ctx.Request.Headers["X-Torveto-Theme"].ToString();
            var usage = await CollectUsageStatisticsAsync(user, theme is "light" or "dark" ? theme : null, ct, false);
            var pc = await usagePc.WaitAsync(ct);
            var userName = GetIdentity(ctx).Name;
            // A user name is reported only when it has between 1 and 128 characters.
            pc = pc with { Username = userName is { Length: > 0 and <= 128 } ? userName : null };
            var runtime = ollama.Current;
            var app = online.UsageApp(appVersion, null);
            var diagnostics = new SupportFeedbackEndpoints.Diagnostics(
                app,
                pc,
                usage,
                new SupportFeedbackEndpoints.DiagnosticSettings(user is null ? null : identities.ReadDefaultModel(user.Value), runtime.Connection?.Mode, runtime.Managed, runtime.Revision, runtime.Connection is null ? null : runtime.Connection.Mode != "disabled", Directory.Exists(essSettings.Current.Folder), pairingMode));
            // Rechecked after all the awaits, so the context is not returned if the signed-in
            // user, or that user's bound cloud subject, changed while diagnostics were gathered.
            if (CurrentUser(ctx, external) != user) throw new UnauthorizedAccessException();
            if (user is not null && (!Guid.TryParse(identities.FindUniqueActiveSubject(user.Value, issuer), out var boundUser) || boundUser != account?.UserId))
                throw new UnauthorizedAccessException();
            return new(installation, proof, diagnostics, account);
        }
    }
}
