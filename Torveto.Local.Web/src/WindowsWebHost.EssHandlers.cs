/*
 * Serves court filing (ESS) case data over HTTP: documents and archive entries imported into the
 * local store, cases and originals from the export folder, workspace project links, entitlement
 * status, a folder picker, and private project chats run against a local Ollama model. Each
 * handler first resolves the caller through a guard such as RequireOfflineSession,
 * RequireEssSession, RequireClient, RequireEssProject or RequireEssAccountInfo. The guards reject
 * by throwing UnauthorizedAccessException or KeyNotFoundException rather than by returning an
 * error result. Storage comes from EssStorage, which pins one settings snapshot per request in
 * HttpContext.Items so every later call in that request sees the same local store and export root.
 * In Trial mode, RequireProject and RequireEssDocument further limit access to cases and documents
 * in the local lists fetched with their flag set to true.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.IO.Compression;
using Torveto.Local.Access;
using Torveto.Local.Identity.Sqlite;
using Torveto.Local.Licensing;
using Torveto.Local.Pilot;

internal static partial class WindowsWebHost
{
    private static IResult ServeEssDocument(long justiceId, long caseId, string documentId, HttpContext ctx)
    {
        // The session guard runs before any storage is resolved, so an owner whose ESS mode is
        // None is rejected before any path is built.
        var info = RequireEssSession(ctx);
        var localEss = EssStorage(ctx).Local;
        // In Trial mode this rejects a case or document missing from the local lists; in other
        // modes it returns without checks and the ids go straight to ImportedArchive.
        RequireEssDocument(localEss, info.Owner, justiceId, caseId, documentId);
        return ServeImportedArchive(localEss, info.Owner, justiceId, caseId, documentId);
    }

    private static IResult ListEssDocumentEntries(long justiceId, long caseId, string documentId, HttpContext ctx)
    {
        var info = RequireEssSession(ctx);
        var localEss = EssStorage(ctx).Local;
        RequireEssDocument(localEss, info.Owner, justiceId, caseId, documentId);
        // Only the snapshot's entry list is used. ReadEssDocumentEntry matches entries by the same
        // ArchiveEntryId over the entry name, so both handlers must derive ids the same way.
        var (_, snapshot) = ImportedArchive(localEss, info.Owner, justiceId, caseId, documentId);
        return Results.Ok(new
        {
            entries = snapshot.Entries.Select(item => new { id = ArchiveEntryId(item.Name), item.Name, item.Size }),
            warning = "Elektronický podpis kontajnera sa neoveroval."
        });
    }

    private static IResult ReadEssDocumentEntry(long justiceId, long caseId, string documentId, string entryId, HttpContext ctx)
    {
        var info = RequireEssSession(ctx);
        var localEss = EssStorage(ctx).Local;
        RequireEssDocument(localEss, info.Owner, justiceId, caseId, documentId);
        var (paths, snapshot) = ImportedArchive(localEss, info.Owner, justiceId, caseId, documentId);
        // No match becomes KeyNotFoundException, and SingleOrDefault throws
        // InvalidOperationException if two entry names yield the same id.
        var entry = snapshot.Entries.SingleOrDefault(item => ArchiveEntryId(item.Name) == entryId) ?? throw new KeyNotFoundException();
        // Range processing is disabled, so a client always receives the whole entry blob.
        return Results.File(
            ProjectInitializer.ReadBlob(paths, entry),
            ContentType(entry.Name),
            enableRangeProcessing: false);
    }

    private static IResult CreateCurrentUserProject(long caseId, HttpContext ctx)
    {
        (string Token, Guid Owner) info = RequireJusticeSession(ctx);
        // A pairing with no current justice user is treated as unauthorized; the user's Id then
        // fills the justiceId position for the Trial check and for project creation.
        var user = justiceSessions!.CurrentUser(info.Token) ?? throw new UnauthorizedAccessException();
        RequireProject(EssStorage(ctx).Local, info.Owner, user.Id, caseId);
        return CreateEssProject(ctx, info.Owner, user.Id, caseId);
    }

    private static IResult CreateJusticeProject(long justiceId, long caseId, HttpContext ctx)
    {
        var info = RequireEssSession(ctx);
        // Unlike CreateCurrentUserProject, the justiceId comes from the route instead of the
        // signed-in justice user.
        RequireProject(EssStorage(ctx).Local, info.Owner, justiceId, caseId);
        return CreateEssProject(ctx, info.Owner, justiceId, caseId);
    }

    private static Task<IResult> OpenEssCaseFolder(long justiceId, long caseId, HttpContext ctx)
    {
        var info = RequireEssSession(ctx);
        var localEss = EssStorage(ctx).Local;
        // The Trial membership check runs before the case folder path is built and opened.
        RequireProject(localEss, info.Owner, justiceId, caseId);
        return OpenFolderInExplorer(ctx, localEss.CaseFolder(info.Owner, justiceId, caseId));
    }

    private static IResult ListWorkspaceProjects(HttpContext ctx)
    {
        (string Token, Guid Owner) info = RequireOfflineSession(ctx);
        // Every listed project appears in the result; the links only add a label.
        var active = projects!.ListProjects(info.Token, false);
        // Without an ESS account the dictionary stays empty, so every essLabel is null;
        // ToDictionary throws if two links share a ProjectId.
        var links = offline!.EssAccount(info.Owner) is { } accountId
            ? identities!.ListEssProjectLinksAs(info.Owner, accountId).ToDictionary(link => link.ProjectId)
            : new Dictionary<Guid, EssProjectLink>();
        return Results.Ok(active.Select(project => new { project.Id, project.Archived, essLabel = links.GetValueOrDefault(project.Id)?.Label }));
    }

    private static IResult ReadEssProject(Guid projectId, HttpContext ctx)
    {
        // RequireEssProject yields the link, the owner and the ESS account; the export is opened
        // by owner and the link's CaseId.
        var (link, owner, _) = RequireEssProject(ctx, projectId);
        var source = EssStorage(ctx).Export.OpenProject(owner, link.CaseId, ctx.RequestAborted);
        var inventory = EssProjectInventory.Read(source, cancellationToken: ctx.RequestAborted);
        return Results.Ok(new { link, inventory });
    }

    private static IResult FilterEssProjectDocuments(Guid projectId, DocumentFilter filter, HttpContext ctx)
    {
        var (link, owner, _) = RequireEssProject(ctx, projectId);
        // Length caps are checked before the export is opened; a null Text or Path passes, because
        // a null length compared with a limit is false.
        if (filter.Text?.Length > 2_000 || filter.Path?.Length > 500) return Results.BadRequest(new { error = "Filter je príliš dlhý." });
        var source = EssStorage(ctx).Export.OpenProject(owner, link.CaseId, ctx.RequestAborted);
        try
        {
            // An ArgumentException from reading with this filter becomes 400 with its message;
            // other failures propagate.
            return Results.Ok(EssProjectInventory.Read(source, filter, ctx.RequestAborted));
        }
        catch (ArgumentException exception)
        {
            return Results.BadRequest(new { error = exception.Message });
        }
    }

    private static IResult OpenEssProjectOriginal(Guid projectId, string documentId, HttpContext ctx)
    {
        var (link, owner, _) = RequireEssProject(ctx, projectId);
        var original = EssStorage(ctx).Export.OpenOriginal(owner, link.CaseId, documentId);
        return Results.File(original.Stream, original.ContentType, original.FileName);
    }

    /// <summary>
    /// Returns 204 only when the project guard passes, so a client can probe access without loading
    /// the inventory.
    /// </summary>
    private static IResult CheckEssProject(Guid projectId, HttpContext ctx) { RequireEssProject(ctx, projectId); return Results.NoContent(); }

    private static IResult ListEssProjectChats(Guid projectId, HttpContext ctx)
    {
        var (_, _, account) = RequireEssProject(ctx, projectId);
        // Chats are listed by ESS account and project, not by owner.
        return Results.Ok(identities!.ListPrivateChatEntriesAs(account, projectId));
    }

    private static IResult CreateEssProjectChat(Guid projectId, HttpContext ctx)
    {
        // A project chat is a workspace conversation, not gazdský export data. Keep identity authorization and
        // provenance fail-closed, but do not require the original justice export folder for every new chat.
        lock (sessionGate)
        {
            // The guard runs inside the lock, so the authorization check and the metadata creation
            // happen together under sessionGate.
            var (_, _, account) = RequireEssProject(ctx, projectId);
            var chat = identities!.CreatePrivateChatMetadataAs(account, projectId);
            return Results.Ok(new { id = chat.Id });
        }
    }

    private static async Task<IResult> ListEssProjectModels(Guid projectId, HttpContext ctx)
    {
        RequireEssProject(ctx, projectId);
        // A cancellation caused by the client aborting still propagates; any other cancellation,
        // HTTP, invalid-operation or JSON failure becomes 503.
        try { return Results.Ok(await OllamaClient.ListLocalModelsAsync(ollama!.Current.RequireConnection(), ctx.RequestAborted)); }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or JsonException
            || exception is OperationCanceledException && !ctx.RequestAborted.IsCancellationRequested)
        {
            return Results.Json(new { error = "Lokálna Ollama je nedostupná." }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }

    private static IResult ReadEssChatHistory(Guid projectId, Guid chatId, long? before, HttpContext ctx)
    {
        var (_, _, account) = RequireEssProject(ctx, projectId);
        // A before value must be positive when given, and an empty chat id is rejected; both
        // checks follow the project guard.
        if (before is <= 0 || chatId == Guid.Empty) return Results.BadRequest();
        return Results.Ok(chats!.History(account, projectId, chatId, before));
    }

    private static async Task<IResult> AskEssChat(Guid projectId, Guid chatId, EssChatRequest request, HttpContext ctx)
    {
        var access = RequireEssProject(ctx, projectId);
        // The chat rechecks the project guard before each step and before its final write.
        void NoteChatActivity() => RequireEssProject(ctx, projectId);
        // A model name over 180 characters is rejected along with empty ids or a blank model.
        if (chatId == Guid.Empty || request.TurnId == Guid.Empty || string.IsNullOrWhiteSpace(request.Model) || request.Model.Length > 180)
            return Results.BadRequest(new { error = "Vyberte chat a lokálny model." });
        try
        {
            // One Ollama snapshot at the revision requested by the client feeds both the model
            // reservation and the client connection, so they cannot diverge.
            var snapshot = ollama!.CaptureForInference(OllamaStatus.RequestedRevision(ctx));
            using var selected = ollama.Use(snapshot, request.Model, preview: false);
            using var model = new OllamaClient(snapshot.RequireConnection(), request.Model);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
            // The 15-minute limit is linked to the request abort token; the resulting cancellation
            // is not caught here and propagates.
            timeout.CancelAfter(TimeSpan.FromMinutes(15));
            // Item3 is the ESS account, Item2 the owner and Item1 the link, whose CaseId locates
            // the export; NoteChatActivity is handed in as the activity callback.
            var turn = await chats!.AskAsync(
                EssStorage(ctx).Export,
                access.Item3,
                access.Item2,
                projectId,
                access.Item1.CaseId,
                chatId,
                request.TurnId,
                request.Question,
                model,
                NoteChatActivity,
                timeout.Token);
            // PrivateChatChangedException maps to 409, ArgumentException to 400,
            // ModelOutputException to 502 and HttpRequestException to 503.
            return Results.Ok(turn);
        }
        catch (PrivateChatChangedException exception) { return Results.Conflict(new { error = exception.Message }); }
        catch (ArgumentException exception) { return Results.BadRequest(new { error = exception.Message }); }
        catch (ModelOutputException) { return Results.Json(new { error = "Lokálny model nevrátil odpoveď v očakávanom formáte." }, statusCode: StatusCodes.Status502BadGateway); }
        catch (HttpRequestException) { return Results.Json(new { error = "Lokálna Ollama alebo vybraný model je nedostupný." }, statusCode: StatusCodes.Status503ServiceUnavailable); }
    }

    private static IResult ReadEssStatus(HttpContext ctx)
    {
        (string Token, Guid Owner) info = RequireOfflineSession(ctx);
        // Every outcome returns 200 with a state field, so clients branch on state; checks run in
        // the order licence, ESS account, Trial mode, then export listing.
        if (!offline!.IsAllowed(info.Owner))
            return Results.Ok(new { state = "license", message = "Platnú licenciu Local sa nepodarilo overiť. Prihláste sa znovu alebo obnovte párovanie." });
        if (offline.EssAccount(info.Owner) is not { } account)
            return Results.Ok(new { state = "entitlement", message = pairingMode == "legacy-test"
                ? "Prihlásenie je platné, ale licencia neobsahuje ESS. Testovací BE musí podporovať ESS aj pre Desktop párovanie a mať tento plán v EssPlanCodes; potom obnovte licenciu spárovaním."
                : "Prihlásenie je platné, ale licencia neobsahuje ESS. Skontrolujte EssPlanCodes a po zmene konfigurácie obnovte licenciu spárovaním." });
        // Trial mode reports the export state without touching the export folder.
        if (offline.EssMode(info.Owner) == EssAccessMode.FirstPage)
            return Results.Ok(new { state = "export", message = "Skúšobný režim používa prvú stranu načítanú z Justice." });
        try
        {
            // Listing errors of the types in the catch filter become the export_error state; other
            // exceptions propagate.
            var list = EssStorage(ctx).Export.List(account);
            return Results.Ok(list.HasExport
                ? new { state = "ready", message = "Nárok ESS a lokálny export sú dostupné." }
                : new { state = "export", message = "V nastavenom priečinku sa nenašli predtým uložené spisy. Spisy môžete načítať po prihlásení do Justice." });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or System.Xml.XmlException or ArgumentException or FormatException or OverflowException)
        {
            return Results.Ok(new { state = "export_error", message = "Nárok ESS je platný, ale lokálny export sa nedá načítať. Skontrolujte cestu, prístup k priečinku a súbor spisy-*.xlsx." });
        }
    }

    private static IResult CheckEssAccount(HttpContext ctx) { RequireEssAccount(ctx); return Results.NoContent(); }

    /// <summary>
    /// An account failure from the guard propagates before the export is listed.
    /// </summary>
    private static IResult ListEssCases(HttpContext ctx) => Results.Ok(EssStorage(ctx).Export.List(RequireEssAccount(ctx)));

    private static IResult ReadEssCaseDocuments(string caseId, HttpContext ctx)
    {
        var (owner, account) = RequireEssAccountInfo(ctx);
        var catalog = EssStorage(ctx).Export.Documents(account, caseId);
        // SingleOrDefault throws if two links point at the same case.
        var link = identities!.ListEssProjectLinksAs(owner, account).SingleOrDefault(item => item.CaseId == caseId);
        // Link targets are loaded only when the case is unlinked; otherwise an empty list is sent.
        return Results.Ok(new
        {
            catalog.HasDocumentList,
            catalog.Documents,
            link,
            targets = link is null ? identities.ListEssLinkTargetsAs(owner) : []
        });
    }

    private static IResult LinkEssCaseProject(string caseId, EssProjectRequest request, HttpContext ctx)
    {
        var (owner, account) = RequireEssAccountInfo(ctx);
        if (request.ProjectId == Guid.Empty) return Results.BadRequest();
        var export = EssStorage(ctx).Export;
        var source = export.Case(account, caseId);
        // For example, Number "7C" with Subject "Rent" gives "7C · Rent", and a blank subject
        // gives just "7C".
        var desired = string.IsNullOrWhiteSpace(source.Subject) ? source.Number : source.Number + " · " + source.Subject;
        // Control characters are removed, the text is cut to 200 characters, then trimmed, so the
        // label can end up shorter than 200.
        desired = new string(desired.Where(c => !char.IsControl(c)).Take(200).ToArray()).Trim();
        try
        {
            // An InvalidOperationException from linking means the case or project is already
            // linked elsewhere, reported as 409.
            var link = identities!.LinkEssProjectAs(owner, account, caseId, desired, request.ProjectId);
            if (pilotOwnership!.IsOwnerOrClaim(owner))
            {
                // Backfill failures of the listed kinds are ignored; the link is already stored
                // and is still returned.
                try { ProjectEssProvenance.BackfillExport(localProjects!, export, account, [link]); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or KeyNotFoundException) { }
            }
            return Results.Ok(link);
        }
        catch (InvalidOperationException) { return Results.Conflict(new { error = "Spis alebo projekt už má iné prepojenie. Obnovte zobrazenie." }); }
    }

    private static IResult OpenEssCaseOriginal(string caseId, string documentId, HttpContext ctx)
    {
        var file = EssStorage(ctx).Export.OpenOriginal(RequireEssAccount(ctx), caseId, documentId);
        return Results.File(file.Stream, file.ContentType, file.FileName);
    }

    private static async Task<IResult> ReadOllamaStatus(HttpContext ctx)
    {
        // Only the licence is required here; Authorized(ctx) is passed on so the status can differ
        // for unauthorized clients.
        var info = RequireClient(ctx);
        return Results.Ok(await OllamaStatus.ReadAsync(
            ollama!.Current,
            IsCurrentUser(ctx),
            identities!.ReadDefaultModel(info.Owner),
            null, ctx.RequestAborted));
    }

    private static (string Token, Guid Owner) RequireAuthorizedClient(HttpContext ctx)
    {
        // Adds the Authorized check on top of RequireClient's licence check.
        var info = RequireClient(ctx);
        if (!IsCurrentUser(ctx)) throw new UnauthorizedAccessException();
        return info;
    }

    private static (string Token, Guid Owner) RequireClient(HttpContext ctx)
    {
        (string Token, Guid Owner) info = RequireOfflineSession(ctx);
        if (!offline!.IsAllowed(info.Owner)) throw new UnauthorizedAccessException();
        return info;
    }

    private static async Task<IResult> ChooseFolder(HttpContext ctx)
    {
        var session = RequireAuthorizedClient(ctx);
        string? selected;
        // A null selection, meaning nothing was chosen, leads to 204.
        try { selected = await WindowsFolderPicker.ChooseAsync(ctx.RequestAborted); }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            return Results.Json(new { error = "Nepodarilo sa otvoriť výber priečinka vo Windows." }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        // The session is checked again after the modal wait, so a selected path cannot cross to another account.
        var current = RequireAuthorizedClient(ctx);
        // Tuple equality compares both Token and Owner, so a session that changed during the
        // dialog is rejected.
        if (current != session) throw new UnauthorizedAccessException();
        return selected is null ? Results.NoContent() : Results.Ok(new { folder = selected });
    }

    private static WindowsEssRootSettings.Storage EssStorage(HttpContext ctx)
    {
        // The cache key is the settings type itself; a stored value of another type is ignored and
        // replaced.
        if (ctx.Items.TryGetValue(typeof(WindowsEssRootSettings), out var cached)
            && cached is WindowsEssRootSettings.Storage request)
        {
            return request;
        }
        var storage = essSettings!.Current;
        // One HTTP request has one ESS root/export. Background settings rotation cannot split its state.
        ctx.Items[typeof(WindowsEssRootSettings)] = storage;
        return storage;
    }

    private static Guid RequireEssAccount(HttpContext ctx) => RequireEssAccountInfo(ctx).Item2;

    private static (string Token, Guid Owner) RequireEssSession(HttpContext ctx)
    {
        (string Token, Guid Owner) info = RequireOfflineSession(ctx);
        // Only mode None is rejected here; Trial gets its narrower checks in RequireProject and
        // RequireEssDocument.
        if (offline!.EssMode(info.Owner) == EssAccessMode.None) throw new UnauthorizedAccessException();
        return info;
    }

    private static void RequireProject(EssLocalStore localEss, Guid owner, long justiceId, long caseId)
    {
        // Outside Trial mode no membership check is made.
        if (offline!.EssMode(owner) == EssAccessMode.FirstPage
            && !localEss.CaseList(owner, justiceId, true).Cases.Any(item => item.Id == caseId))
            throw new KeyNotFoundException();
    }

    private static void RequireEssDocument(EssLocalStore localEss, Guid owner, long justiceId, long caseId, string documentId)
    {
        RequireProject(localEss, owner, justiceId, caseId);
        // The document check repeats the Trial test after RequireProject so a document id is
        // matched only within an allowed case.
        if (offline!.EssMode(owner) == EssAccessMode.FirstPage
            && !localEss.Documents(owner, justiceId, caseId, true).Documents.Any(item => item.Id == documentId))
            throw new KeyNotFoundException();
    }

    private static void ProvisionEssAccount(HttpContext ctx, Guid owner)
    {
        // A testing license may not provide ESS, and export may be missing. Normal session bootstrap still succeeds:
        // without those entitlements/files this owner simply has no gazda projects to discover yet.
        if (offline!.EssAccount(owner) is not { } account || offline.EssMode(owner) == EssAccessMode.None) return;
        var storage = EssStorage(ctx);
        try
        {
            // The Trial flag is passed through, and Justice backfill runs before export backfill.
            ProjectEssProvenance.BackfillJustice(localProjects!, storage, owner, account, offline.EssMode(owner) == EssAccessMode.FirstPage);
            ProjectEssProvenance.BackfillExport(localProjects!, storage.Export, account, identities!.ListEssProjectLinksAs(owner, account));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or KeyNotFoundException) { }
    }

    private static object EssFolderProjectState(HttpContext ctx, Guid owner, long justiceId, long caseId, string? folder)
    {
        // A blank folder reports "none" before any ownership or account check runs.
        if (string.IsNullOrWhiteSpace(folder)) return new { state = "none", id = (string?)null };
        if (!pilotOwnership!.IsOwnerOrClaim(owner)) return new { state = "unavailable", id = (string?)null };
        var stores = ctx.RequestServices.GetRequiredService<LocalStore>();
        var account = offline!.EssAccount(owner) ?? throw new UnauthorizedAccessException();
        var project = stores.FindEssProject(ProjectEssOrigin.Justice(account, justiceId, caseId), folder);
        // Flags are checked in order deleting, detached, archived, so a project that is both
        // archived and detached reports "detached".
        return new { state = project is null ? "none" : project.Deleting ? "deleting" : project.Detached ? "detached" : project.Archived ? "archived" : "active", id = project?.Id };
    }

    private static IResult CreateEssProject(HttpContext ctx, Guid owner, long justiceId, long caseId)
    {
        if (!pilotOwnership!.IsOwnerOrClaim(owner)) throw new UnauthorizedAccessException();
        var localEss = EssStorage(ctx).Local;
        // A missing case becomes KeyNotFoundException; duplicate case ids make SingleOrDefault
        // throw InvalidOperationException.
        var localCase = localEss.Cases(owner, justiceId).SingleOrDefault(item => item.Id == caseId) ?? throw new KeyNotFoundException();
        var folder = localEss.CaseFolder(owner, justiceId, caseId);
        var service = ctx.RequestServices.GetRequiredService<LocalStore>();
        // Same cleanup as link labels: control characters removed, cut to 200, trimmed; an empty
        // result falls back to "Spis".
        var cleanName = new string(localCase.Number.Where(c => !char.IsControl(c)).Take(200).ToArray()).Trim();

        var account = offline!.EssAccount(owner) ?? throw new UnauthorizedAccessException();
        // The Justice origin, built from the account, justiceId and caseId, ties the new project
        // to this case folder.
        var project = service.AddEssProject(folder, string.IsNullOrEmpty(cleanName) ? "Spis" : cleanName, ProjectEssOrigin.Justice(account, justiceId, caseId));
        return Results.Ok(new { project.Id, project.Name, project.Folder, project.EssOrigin });
    }
}
