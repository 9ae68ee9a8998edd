/*
 * Keeps one e-filing session per verified local session, keyed by a hash of that session string,
 * and remembers which case IDs and document download IDs the last listings returned. ConnectAsync
 * must run first: it replaces any older entry, creates a client in trial mode for first-page
 * accounts, and publishes the user only after the identity is confirmed. CasesAsync then fills the
 * allowed case set, DocumentsAsync maps per-case document tokens to remote IDs, and DownloadAsync
 * accepts only a case and a token from those lists. All shared state sits behind one lock; network
 * calls run outside it and recheck afterwards that their entry is still current.
 */
using System.Security.Cryptography;
using System.Text;
using Torveto.Local.Online;

namespace Torveto.Local.Access;

// Sequential Justice sessions and browse inventories, no disk leases.
public sealed class JusticeSessions : IDisposable
{
    /// <summary>
    /// Per-session state. Its cancellation source is linked into every request, so retiring the
    /// entry aborts work still in flight.
    /// </summary>
    private sealed class Entry
    {
        public Entry(EssAccessMode mode)
        {
            Mode = mode;
            Cancellation = new CancellationTokenSource();
            Cases = new HashSet<long>();
            Documents = new Dictionary<long, Dictionary<string, string>>();
            Progress = new Dictionary<string, (Guid Id, JusticeProgress Progress)>();
        }

        /// <summary>
        /// Client and User stay null until ConnectAsync publishes them, and RequireActive treats
        /// that as not connected.
        /// </summary>
        public IJusticeClient? Client;
        public JusticeUser? User;
        public EssAccessMode Mode { get; }
        public CancellationTokenSource Cancellation { get; }
        public HashSet<long> Cases { get; }
        /// <summary>
        /// For each case, maps the hashed token handed to callers to the remote download ID it
        /// stands for.
        /// </summary>
        public Dictionary<long, Dictionary<string, string>> Documents { get; }
        public Dictionary<string, (Guid Id, JusticeProgress Progress)> Progress { get; }
        /// <summary>
        /// Raised on each case refresh, so document listings started against an older case set are
        /// rejected.
        /// </summary>
        public long CasesVersion;
    }

    private readonly Func<JusticeCredentials, bool, IJusticeClient> factory;
    private readonly object gate = new();
    private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
    private bool disposed;

    public JusticeSessions()
    {
        factory = (credentials, trial) => new JusticeClient(credentials, trial);
    }

    /// <summary>
    /// Adapts a factory that takes only the access token string.
    /// </summary>
    internal JusticeSessions(Func<string, bool, IJusticeClient> factory)
    {
        this.factory = (credentials, trial) => factory(credentials.AccessToken, trial);
    }

    public async Task<JusticeUser> ConnectAsync(string verifiedSession, string justiceToken, EssAccessMode mode, CancellationToken cancellationToken = default) =>
        await ConnectAsync(verifiedSession, new JusticeCredentials(justiceToken), mode, cancellationToken);

    public async Task<JusticeUser> ConnectAsync(string verifiedSession, JusticeCredentials justiceToken, EssAccessMode mode, CancellationToken cancellationToken = default)
    {
        var key = SessionKey(verifiedSession);
        if (mode is not EssAccessMode.FirstPage and not EssAccessMode.Full)
        {
            // ID 1.2.4: fail closed if a caller bypasses the signed account decision.
            throw new UnauthorizedAccessException();
        }
        // The new entry is stored before the remote call, so a concurrent connect or disconnect
        // for the same key can displace it; EnsureCurrent then rejects the publication.
        var current = new Entry(mode);
        Entry? old;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            entries.Remove(key, out old);
            entries.Add(key, current);
        }
        // Retire any older HTTP bearer immediately.
        Retire(old);
        IJusticeClient? client = null;
        var published = false;
        try
        {
            // The trial flag passed to the factory is true only for FirstPage mode.
            client = factory(justiceToken, mode == EssAccessMode.FirstPage);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, current.Cancellation.Token);
            var user = await client.GetUserAsync(linked.Token);
            // Checked again because the await may complete after the entry was retired.
            linked.Token.ThrowIfCancellationRequested();
            if (user.Id <= 0 || string.IsNullOrWhiteSpace(user.Name))
            {
                throw new InvalidDataException("Neplatná identita Justice.");
            }
            lock (gate)
            {
                EnsureCurrent(key, current);
                current.Client = client;
                current.User = user;
                published = true;
            }
            return user;
        }
        finally
        {
            if (!published)
            {
                lock (gate)
                {
                    // Removes the entry only if it is still this attempt's, so a newer connection
                    // that replaced it stays in place.
                    if (entries.TryGetValue(key, out var candidate) && candidate == current)
                    {
                        entries.Remove(key);
                    }
                }
                Retire(current);
                client?.Dispose();
            }
        }
    }

    public JusticeUser? CurrentUser(string verifiedSession)
    {
        var key = SessionKey(verifiedSession);
        lock (gate)
        {
            // Returns null both when no entry exists and while a connection is still being
            // confirmed.
            return entries.TryGetValue(key, out var entry) ? entry.User : null;
        }
    }

    public async Task<JusticeList<JusticeCase>> CasesAsync(string verifiedSession, CancellationToken cancellationToken = default)
    {
        var key = SessionKey(verifiedSession);
        var entry = RequireActive(key);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, entry.Cancellation.Token);
        // Progress is recorded under the fixed name cases; a second concurrent listing takes over
        // that slot with a new ID.
        var progressId = StartProgress(entry, "cases");
        JusticeList<JusticeCase> result;
        try
        {
            result = await entry.Client!.GetCasesAsync(progress => SetProgress(entry, "cases", progressId, progress), linked.Token);
        }
        catch (UnauthorizedAccessException)
        {
            // A rejected token ends this session entry, but only if no newer connection has
            // replaced it.
            InvalidateCurrent(key, entry);
            throw;
        }
        finally
        {
            FinishProgress(entry, "cases", progressId);
        }
        linked.Token.ThrowIfCancellationRequested();
        var ids = result.Items.Select(c => c.Id).ToHashSet();
        // Duplicate or non-positive case IDs reject the whole list. For a FirstPage account the
        // list must also be flagged first-page and hold at most 50 items, so a list of 51 items or
        // an unflagged list fails even when its IDs are valid.
        if (ids.Count != result.Items.Count || ids.Any(id => id <= 0)
            || (entry.Mode == EssAccessMode.FirstPage && (!result.FirstPageOnly || result.Items.Count > 50)))
        {
            throw new InvalidDataException("Neplatný zoznam spisov Justice.");
        }
        lock (gate)
        {
            EnsureCurrent(key, entry);
            // Replacing the case set clears all document maps, because their tokens were issued
            // under the previous set.
            entry.Cases.Clear();
            entry.Cases.UnionWith(ids);
            entry.Documents.Clear();
            entry.CasesVersion++;
        }
        return result;
    }

    public async Task<JusticeList<JusticeDocument>> DocumentsAsync(string verifiedSession, long caseId, CancellationToken cancellationToken = default)
    {
        var key = SessionKey(verifiedSession);
        var entry = RequireActive(key);
        long casesVersion;
        lock (gate)
        {
            EnsureCurrent(key, entry);
            if (!entry.Cases.Contains(caseId))
            {
                throw new UnauthorizedAccessException();
            }
            // Captured before the remote call and compared afterwards to detect a case refresh in
            // between.
            casesVersion = entry.CasesVersion;
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, entry.Cancellation.Token);
        var progressKey = "documents:" + caseId.ToString();
        var progressId = StartProgress(entry, progressKey);
        JusticeList<JusticeDocument> result;
        try
        {
            result = await entry.Client!.GetDocumentsAsync(caseId, progress => SetProgress(entry, progressKey, progressId, progress), linked.Token);
        }
        catch (UnauthorizedAccessException)
        {
            InvalidateCurrent(key, entry);
            throw;
        }
        finally
        {
            FinishProgress(entry, progressKey, progressId);
        }
        linked.Token.ThrowIfCancellationRequested();
        if (result.Items.Any(document => document.CaseId != caseId)
            || (entry.Mode == EssAccessMode.FirstPage && (!result.FirstPageOnly || result.Items.Count > 50)))
        {
            throw new InvalidDataException("Neplatný zoznam dokumentov Justice.");
        }
        var ids = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each download ID is replaced by its lowercase hex SHA-256, and the map keeps the way
        // back. Documents without a download ID pass through unchanged and get no map entry, so
        // DownloadAsync cannot resolve them. Two documents with the same download ID produce the
        // same token and fail the listing.
        var published = result.Items.Select(document =>
        {
            if (string.IsNullOrWhiteSpace(document.DownloadId))
            {
                return document;
            }
            var token = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(document.DownloadId))).ToLowerInvariant();
            if (!ids.TryAdd(token, document.DownloadId))
            {
                throw new InvalidDataException("Duplicitný dokument Justice.");
            }
            return document with { DownloadId = token };
        }).ToArray();
        lock (gate)
        {
            EnsureCurrent(key, entry);
            // A version mismatch means CasesAsync ran in the meantime; the case may also have
            // dropped out of the new set.
            if (entry.CasesVersion != casesVersion || !entry.Cases.Contains(caseId))
            {
                throw new UnauthorizedAccessException();
            }
            entry.Documents[caseId] = ids;
        }
        // Total and the first-page fields come straight from the remote result; only the items
        // carry replaced IDs.
        return new JusticeList<JusticeDocument>(published, result.Total, result.FirstPageOnly, result.FirstPageCount);
    }

    public async Task DownloadAsync(string verifiedSession, long caseId, string documentId, Stream destination, CancellationToken cancellationToken = default)
    {
        var key = SessionKey(verifiedSession);
        var entry = RequireActive(key);
        bool missing;
        lock (gate)
        {
            EnsureCurrent(key, entry);
            if (!entry.Cases.Contains(caseId))
            {
                throw new UnauthorizedAccessException();
            }
            missing = !entry.Documents.ContainsKey(caseId);
        }
        // A case that is listed but not yet browsed has its documents fetched first, which also
        // builds the token map.
        if (missing)
        {
            await DocumentsAsync(verifiedSession, caseId, cancellationToken);
        }
        string remoteId;
        lock (gate)
        {
            EnsureCurrent(key, entry);
            if (!entry.Cases.Contains(caseId))
            {
                throw new UnauthorizedAccessException();
            }
            // documentId must be a token from the latest listing of this case; a raw remote ID is
            // not accepted.
            if (!entry.Documents.TryGetValue(caseId, out var ids) || !ids.TryGetValue(documentId, out remoteId!))
            {
                throw new KeyNotFoundException("Dokument nie je v aktuálne dostupnom zozname Justice.");
            }
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, entry.Cancellation.Token);
        try
        {
            await entry.Client!.DownloadAsync(caseId, remoteId, destination, linked.Token);
        }
        catch (UnauthorizedAccessException)
        {
            InvalidateCurrent(key, entry);
            throw;
        }
        linked.Token.ThrowIfCancellationRequested();
        // After the transfer, the entry, the case and the token mapping must still match;
        // otherwise this throws even though the bytes have already gone to destination.
        lock (gate)
        {
            EnsureCurrent(key, entry);
            if (!entry.Cases.Contains(caseId) || !entry.Documents.TryGetValue(caseId, out var ids)
                || !ids.TryGetValue(documentId, out var current) || current != remoteId)
            {
                throw new UnauthorizedAccessException();
            }
        }
    }

    public void Disconnect(string verifiedSession)
    {
        var key = SessionKey(verifiedSession);
        Entry? entry;
        lock (gate)
        {
            entries.Remove(key, out entry);
        }
        // Retired outside the lock; an unknown key is a no-op because Retire ignores null.
        Retire(entry);
    }

    // ID 1.2.4: exact ESS mode must still be current in a second signed entitlement envelope.
    public bool Revalidate(string verifiedSession, EssAccessMode signedMode)
    {
        var key = SessionKey(verifiedSession);
        Entry? retired = null;
        lock (gate)
        {
            if (!entries.TryGetValue(key, out var entry))
            {
                return false;
            }
            // Passes only with a confirmed user, a client that reports an unexpired session, and a
            // mode identical to the signed one; a null client or a connection still in progress
            // fails. Any failure removes and retires the entry.
            if (entry.User is not null && entry.Client?.SessionExpired == false
                && entry.Mode == signedMode && signedMode is EssAccessMode.FirstPage or EssAccessMode.Full)
            {
                return true;
            }
            entries.Remove(key, out retired);
        }
        Retire(retired);
        return false;
    }

    public JusticeProgress? Progress(string verifiedSession, string kind, long? caseId = null)
    {
        var key = SessionKey(verifiedSession);
        // Only cases, or documents with a positive case ID, are accepted; a null caseId fails the
        // comparison and throws.
        var progressKey = kind == "cases" ? "cases" : kind == "documents" && caseId > 0 ? "documents:" + caseId : throw new ArgumentException("Neplatný druh priebehu.");
        lock (gate)
        {
            return entries.TryGetValue(key, out var entry) && entry.Progress.TryGetValue(progressKey, out var state)
                ? state.Progress
                : null;
        }
    }

    private Guid StartProgress(Entry entry, string name)
    {
        // Each run gets its own ID, so a superseded run cannot update or remove the newer run's
        // progress.
        var id = Guid.NewGuid();
        lock (gate)
        {
            entry.Progress[name] = (id, new JusticeProgress(1, null, 0));
        }
        return id;
    }

    private void SetProgress(Entry entry, string name, Guid id, JusticeProgress progress)
    {
        lock (gate)
        {
            if (entry.Progress.TryGetValue(name, out var state) && state.Id == id)
            {
                entry.Progress[name] = (id, progress);
            }
        }
    }

    private void FinishProgress(Entry entry, string name, Guid id)
    {
        lock (gate)
        {
            if (entry.Progress.TryGetValue(name, out var state) && state.Id == id)
            {
                entry.Progress.Remove(name);
            }
        }
    }

    public void Dispose()
    {
        Entry[] retired;
        lock (gate)
        {
            // Repeated calls return here, so each entry is retired only once.
            if (disposed)
            {
                return;
            }
            disposed = true;
            retired = entries.Values.ToArray();
            entries.Clear();
        }
        foreach (var entry in retired)
        {
            Retire(entry);
        }
    }

    private Entry RequireActive(string key)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!entries.TryGetValue(key, out var entry) || entry.User is null || entry.Client is null)
            {
                throw new UnauthorizedAccessException();
            }
            return entry;
        }
    }

    /// <summary>
    /// Must be called while holding gate, because it reads the dictionary without locking.
    /// </summary>
    private void EnsureCurrent(string key, Entry expected)
    {
        if (disposed || !entries.TryGetValue(key, out var current) || !ReferenceEquals(expected, current) || expected.Cancellation.IsCancellationRequested)
        {
            throw new UnauthorizedAccessException();
        }
    }

    private void InvalidateCurrent(string key, Entry expected)
    {
        Entry? retired = null;
        lock (gate)
        {
            if (entries.TryGetValue(key, out var current) && ReferenceEquals(current, expected))
            {
                entries.Remove(key, out retired);
            }
        }
        Retire(retired);
    }

    private static string SessionKey(string key)
    {
        // Blank keys and keys over 512 characters are rejected as unauthorized before hashing.
        if (string.IsNullOrWhiteSpace(key) || key.Length > 512)
        {
            throw new UnauthorizedAccessException();
        }
        // Entries are keyed by the uppercase hex SHA-256 of the session string rather than by the
        // string itself.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
    }

    private static void Retire(Entry? entry)
    {
        if (entry is null)
        {
            return;
        }
        // Cancelling first aborts any request linked to this entry before its client is disposed.
        entry.Cancellation.Cancel();
        entry.Client?.Dispose();
    }
}
