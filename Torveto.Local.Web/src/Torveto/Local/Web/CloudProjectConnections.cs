/*
 * Links a local project to a project in the online account in two steps. PrepareAsync claims or
 * fetches the online project, checks its identity, and stores a fingerprint of the local documents
 * under a random preview id that lives five minutes. ConfirmAsync uses that id once, rechecks the
 * fingerprint, refuses targets that would hide existing online chats, and stores the binding.
 * validateAccess runs before and after remote calls, so lost access stops the work between steps.
 * The previews dictionary is the only shared state and is touched only under gate.
 */
using System.Net;
using Torveto.Local.Online;

namespace Torveto.Local.Web;

internal sealed class CloudProjectConnections
{
    private readonly LocalStore store;
    private readonly JobQueue jobs;
    private readonly LocalCloudProjectClient remoteProjects;
    private readonly LocalCloudHistoryClient remoteHistory;
    private readonly Uri origin;
    private readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// Guards previews and is held only for dictionary work, never across an await.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Pending previews are keyed by preview id with exact ordinal matching. An entry leaves on an
    /// expiry sweep, when a newer preview is made for the same local project, or when it is
    /// consumed.
    /// </summary>
    private readonly Dictionary<string, Pending> previews = new(StringComparer.Ordinal);
    public CloudProjectConnections(LocalStore projects, JobQueue jobs, LocalCloudProjectClient cloud, LocalCloudHistoryClient history, Uri origin, Func<DateTimeOffset>? now = null)
    {
        store = projects;
        this.jobs = jobs;
        remoteProjects = cloud;
        remoteHistory = history;
        this.origin = origin;
        // All expiry checks and binding timestamps read this clock, which is UTC now unless a
        // clock is passed in.
        clock = now ?? (() => DateTimeOffset.UtcNow);
    }
    /// <summary>
    /// Returns an already bound project unchanged; otherwise binds it to its own history project
    /// id.
    /// </summary>
    internal Task<WebProject> ResolveAsync(string id, Guid owner, Action validateAccess, CancellationToken ct)
    {
        var project = store.Get(id);
        CheckAccount(project, owner); validateAccess(); ct.ThrowIfCancellationRequested();
        if (project.CloudBinding is not null) return Task.FromResult(project);
        // Keeps the first 120 characters, turns control characters into spaces and trims; a name
        // of only tabs becomes empty and falls back to "Projekt".
        var title = new string(project.Name.Take(120).Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        return Task.FromResult(jobs.BindCloudHistory(project, new ProjectCloudBinding(project.HistoryProjectId, owner, origin.AbsoluteUri, title.Length == 0 ? "Projekt" : title, clock())));
    }

    /// <summary>
    /// A 404 on the job list means no jobs only when the project lookup also answers 404.
    /// </summary>
    internal async Task<LocalCloudProjectJob[]> JobsAsync(LocalCloudSession session, Guid owner, Guid project, Action validateAccess, CancellationToken ct)
    {
        try { return await remoteHistory.ProjectJobsAsync(session, project, ct); }
        catch (HttpRequestException error) when (error.StatusCode == HttpStatusCode.NotFound)
        {
            validateAccess();
            try { _ = await remoteProjects.GetAsync(session, owner, project, ct); }
            catch (HttpRequestException project404) when (project404.StatusCode == HttpStatusCode.NotFound) { validateAccess(); return []; }
            // Reached when the project lookup succeeded, so the first 404 is rethrown unchanged;
            // other lookup errors propagate from the inner call.
            throw;
        }
    }
    /// <summary>
    /// Inside a cloud job for the local project, lists one page of online projects starting after
    /// the given cursor.
    /// </summary>
    internal Task<LocalCloudProjectPage> ListAsync(string id, LocalCloudSession session, Guid owner, Action validateAccess, string? after, CancellationToken ct)
        => jobs.RunCloudAsync(id, async (project, token) => { CheckAccount(project, owner); validateAccess(); var result = await remoteProjects.ListAsync(session, owner, after, token); validateAccess(); return result; }, ct);
    internal Task<CloudProjectConnectionPreview> PrepareAsync(string id, Guid? selectedProjectId, LocalCloudSession session, Guid owner, Action validateAccess, CancellationToken ct)
        => jobs.RunCloudAsync(id, async (project, token) =>
        {
            CheckAccount(project, owner); validateAccess();
            // Sweeps expired previews and any earlier preview for this local project, so a new
            // preview replaces the old one.
            lock (gate) foreach (var old in previews.Where(p => p.Value.ExpiresAtUtc <= clock() || p.Value.Local.Id == id).Select(p => p.Key).ToArray()) previews.Remove(old);
            // With no selected project, a fresh identity is created and claimed; otherwise the
            // chosen project is fetched.
            bool register = selectedProjectId is null;
            var identifier = selectedProjectId ?? ProjectCloudIdentity.Create();
            var remote = register ? await remoteProjects.RegisterAsync(session, owner, identifier, project.Name, token) : await remoteProjects.GetAsync(session, owner, identifier, token);
            validateAccess();
            // The answer must belong to the caller, use the expected mode, and carry a name of 1
            // to 256 characters with no control characters.
            if (remote.OwnerId != owner || remote.Mode != ProjectCloudIdentity.Mode || remote.Name.Length == 0 || remote.Name.Length > 256 || remote.Name.Any(char.IsControl)) throw new InvalidOperationException("Server vrátil nekompatibilnú identitu projektu.");
            // Kind is compared only for an existing project, because a claimed one was sent the
            // local kind.
            if (!register && remote.Mode != project.Mode) throw new InvalidOperationException("Vybraný cloudový projekt má iný typ.");
            var fingerprint = Snapshot(project);
            // Two 32-byte random blocks give a 128-character hex id.
            var previewId = Convert.ToHexString(SecureRandom.Bytes(32)) + Convert.ToHexString(SecureRandom.Bytes(32));
            var expires = clock().AddMinutes(5);
            // The cap of 32 counts every stored preview left after the sweep.
            lock (gate) { if (previews.Count >= 32) throw new InvalidOperationException("Pre projekt je prístupnych prilis vela nedokoncenych nahladov."); previews[previewId] = new Pending(project, remote, fingerprint, project.Mode.ToString(), register, expires); }
            return new CloudProjectConnectionPreview(previewId, project.Id, project.Name, project.Folder, remote, project.Mode.ToString(), expires);
        }, ct);
    internal Task<WebProject> ConfirmAsync(string id, string previewId, LocalCloudSession session, Guid owner, Action validateAccess, CancellationToken ct)
        => jobs.RunCloudAsync(id, async (project, token) =>
        {
            CheckAccount(project, owner); validateAccess();
            Pending pending;
            lock (gate)
            {
                if (string.IsNullOrEmpty(previewId) || !previews.TryGetValue(previewId, out pending!) || pending.Local.Id != id || pending.Remote.OwnerId != owner || pending.ExpiresAtUtc <= clock())
                    throw new InvalidOperationException("Náhľad pripojenia nie je platný. Zopakuj overenie.");
                // Removed before the slower checks, so a preview works at most once and any later
                // failure needs a new PrepareAsync.
                previews.Remove(previewId);
            }
            // Fails if the project object differs from the one stored at preview time or if the
            // document fingerprint has changed.
            if (pending.Local != project || Snapshot(project) != pending.Fingerprint)
                throw new InvalidOperationException("Projekt alebo dokumenty sa od náhľadu zmenili. Zopakuj overenie.");
            await CheckNoAbandonedHistory(project, pending.Remote.ProjectId, session, validateAccess, token);
            validateAccess();
            // New identities are registered now; existing ones are fetched again so they can be
            // compared with the preview.
            var confirmed = pending.Register ? await remoteProjects.RegisterAsync(session, owner, pending.Remote.ProjectId, pending.Remote.Name, token) : await remoteProjects.GetAsync(session, owner, pending.Remote.ProjectId, token);
            validateAccess();
            // CreatedAtUtc is compared only for existing projects.
            if (confirmed.OwnerId != pending.Remote.OwnerId || confirmed.ProjectId != pending.Remote.ProjectId || confirmed.Name != pending.Remote.Name || confirmed.Mode != pending.Remote.Mode || (!pending.Register && confirmed.CreatedAtUtc != pending.Remote.CreatedAtUtc))
                throw new InvalidOperationException("Cloudová identita sa od náhľadu zmenila. Zopakuj overenie.");
            // Checked again after the remote awaits, which can outlast the five-minute window or
            // overlap with document changes.
            if (clock() >= pending.ExpiresAtUtc || Snapshot(project) != pending.Fingerprint) throw new InvalidOperationException("Náhľad už nie je aktuálny. Zopakuj overenie pripojenia.");
            token.ThrowIfCancellationRequested();
            validateAccess();
            return store.BindVerifiedCloudProject(project, new ProjectCloudBinding(confirmed.ProjectId, owner, origin.AbsoluteUri, confirmed.Name, clock()));
        }, ct);
    /// <summary>
    /// A target equal to the local history project skips the check; for any other target, threads
    /// on the history project's first page block the link.
    /// </summary>
    private async Task CheckNoAbandonedHistory(WebProject project, Guid target, LocalCloudSession session, Action validateAccess, CancellationToken ct)
    {
        if (target == project.HistoryProjectId) return;
        validateAccess();
        LocalCloudHistoryPage page = await remoteHistory.ListAsync(session, project.HistoryProjectId, null, ct);
        validateAccess();
        if (page.Threads.Length != 0) throw new InvalidOperationException("Tento projekt už má vlastné cloudové chaty. Pripojenie k inému projektu by ich skrylo. Použi novú lokálnu registráciu.");
    }
    /// <summary>
    /// Requires cloud history and a non-empty owner; an existing binding must also match this owner
    /// and origin.
    /// </summary>
    private void CheckAccount(WebProject project, Guid owner) { LocalStore.RequireCloudHistory(project); if (owner == Guid.Empty) throw new UnauthorizedAccessException(); if (project.CloudBinding is not null) LocalStore.RequireCloudBinding(project, owner, origin); }
    /// <summary>
    /// Any issue while comparing the source folder aborts, so a fingerprint exists only for a fully
    /// read folder.
    /// </summary>
    private string Snapshot(WebProject project) { var paths = store.PathsFor(project); var source = ProjectMemory.CompareSource(new(paths.SourceRoot, paths.StateDirectory, project.CoreProjectId)); if (source.Issues.Length != 0) throw new InvalidOperationException("Priečinok sa nepodarilo úplne overiť. Skontroluj dostupnosť dokumentov a zopakuj pripojenie."); return source.Fingerprint; }
    private sealed record Pending(WebProject Local, LocalCloudProject Remote, string Fingerprint, string Kind, bool Register, DateTimeOffset ExpiresAtUtc);
}
internal sealed record CloudAskRequest(Guid ChatId, Guid TurnId, string? PreviousResponseId, string Question, SelectedDocument[] Documents);
/// <summary>
/// JsonRequired makes deserialization fail when Documents is missing from the JSON.
/// </summary>
internal sealed record CloudChatDocuments([property: System.Text.Json.Serialization.JsonRequired] SelectedDocument[] Documents);
internal sealed record CloudProjectChatDetail(string ThreadId, LocalCloudHistoryMessage[] Messages, bool Archived, SelectedDocument[] Documents);
