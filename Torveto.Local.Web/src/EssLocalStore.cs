/*
 * Keeps each owner's Justice data under root/ESS/<owner GUID in N format>/justice-<id>/. Each
 * account directory holds account.json, cases.json, one subfolder per case with downloaded files,
 * and a documents-<caseId>.json beside each case folder. Every public method takes the gate lock
 * and resolves paths through OwnerDirectory, AccountDirectory, CaseDirectory and Child, which
 * validate each segment and reject reparse points. Metadata goes through Read and Write. Saves
 * merge incoming data with stored data so local folder and file names survive refreshes. Downloads
 * stream to a temp file outside the lock and are moved in only after authorization is checked
 * again under the lock.
 */
using Torveto.Local.Online;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Unicode;

/// <summary>Bezpečné lokálne úložisko ESS.</summary>
internal sealed class EssLocalStore(string root, object? storageGate = null)
{
    /// <summary>
    /// On-disk JSON shapes. The readers accept only Version 1 and require the id inside a file to
    /// match the folder or file name that holds it.
    /// </summary>
    private sealed record AccountFile(int Version, long Id, string Name);
    /// <summary>
    /// FirstPageIds holds, in the order the caller supplied, the cases of the first page from the
    /// last save. When it is null, readers fall back to the first 50 stored cases.
    /// </summary>
    private sealed record CaseFile(int Version, long JusticeId, EssLocalCase[] Cases, DateTimeOffset? UpdatedUtc = null, long[]? FirstPageIds = null);
    /// <summary>
    /// Document ids are strings because both server ids and local fallback ids are 64 lowercase hex
    /// characters.
    /// </summary>
    private sealed record DocumentFile(
        int Version,
        long CaseId,
        EssLocalDocument[] Documents,
        DateTimeOffset? UpdatedUtc = null,
        string[]? FirstPageIds = null);
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        // Lokálny JSON je čitateľným zoznamom, nie webovou odpoveďou: nesmie escapovať diakritiku.
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
    };
    /// <summary>
    /// The 128 MiB cap applies both when reading and when writing metadata.
    /// </summary>
    private const long MaxMetadataBytes = 128L * 1024 * 1024;
    /// <summary>
    /// Normalized once, so every later Path.Combine and Directory.GetParent starts from an absolute
    /// path.
    /// </summary>
    private readonly string root = Path.GetFullPath(root);
    private readonly object gate = storageGate ?? new object();

    /// <summary>
    /// Lists accounts from the justice-* directories, sorted by name ignoring case in the current
    /// culture. Returns an empty list when the owner has no directory yet.
    /// </summary>
    public IReadOnlyList<EssLocalAccount> Accounts(Guid owner)
    {
        lock (gate)
        {
            var directory = OwnerDirectory(owner, false);
            if (directory is null) return [];
            var result = new List<EssLocalAccount>();
            foreach (var item in directory.EnumerateDirectories("justice-*"))
            {
                RejectLink(item.FullName);
                // For example, "justice-42" gives 42, while "justice-0" or "justice-abc" is
                // silently skipped.
                if (!long.TryParse(item.Name.AsSpan("justice-".Length), out var id) || id <= 0) continue;
                var file = Read<AccountFile>(Path.Combine(item.FullName, "account.json"));
                // A matching directory with a missing or inconsistent account.json throws instead
                // of being skipped, so one broken account fails the whole list.
                if (file is null || file.Version != 1 || file.Id != id || string.IsNullOrWhiteSpace(file.Name))
                    throw new InvalidDataException("Neplatné lokálne údaje účtu Justice.");
                result.Add(new EssLocalAccount(id, file.Name));
            }
            return result.OrderBy(account => account.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }
    }

    public IReadOnlyList<EssLocalCase> Cases(Guid owner, long justiceId) => CaseList(owner, justiceId).Cases;

    /// <summary>
    /// Returns an empty list with a null timestamp when the account directory or cases.json is
    /// absent. The last flag tells whether a stored first page exists.
    /// </summary>
    public EssLocalCaseList CaseList(Guid owner, long justiceId, bool firstPageOnly = false)
    {
        lock (gate)
        {
            var account = AccountDirectory(owner, justiceId, false);
            if (account is null) return new([], null, false);
            var file = ReadCaseFile(account, justiceId);
            if (file is null) return new([], null, false);
            // With firstPageOnly and no stored first page, the first 50 cases in stored (number)
            // order stand in. Otherwise the stored ids are mapped back to full entries.
            var values = firstPageOnly
                ? file.FirstPageIds is null ? file.Cases.Take(50).ToArray() : SelectFirstCases(file)
                : file.Cases;
            return new(values, file.UpdatedUtc, file.FirstPageIds is not null);
        }
    }

    /// <summary>
    /// Merges the incoming cases into cases.json and records the first firstPageCount of them as
    /// the first page. All argument checks run before the lock, so invalid input writes nothing.
    /// </summary>
    public void SaveCases(Guid owner, JusticeUser user, IReadOnlyList<JusticeCase> cases, int? firstPageCount = null)
    {
        // A null firstPageCount means 50 later on. With 30 incoming cases, a firstPageCount of 40
        // throws here.
        if (firstPageCount is < 0 or > 50 || firstPageCount > cases.Count)
            throw new InvalidDataException("Neplatná veľkosť prvej strany spisov.");
        if (user.Id <= 0 || string.IsNullOrWhiteSpace(user.Name) || user.Name.Length > 500 || user.Name.Any(char.IsControl))
            throw new ArgumentException("Neplatný účet Justice.");
        if (cases.Select(item => item.Id).Distinct().Count() != cases.Count) throw new InvalidDataException("Duplicitný spis Justice.");
        lock (gate)
        {
            // Because create is true, Child either returns a directory or throws, so the result is
            // never null.
            var account = AccountDirectory(owner, user.Id, true)!;
            // Stored cases absent from the new list stay in the dictionary, so a save never
            // removes a case.
            var old = ReadCases(account, user.Id).ToDictionary(item => item.Id);
            foreach (var item in cases)
            {
                if (item.Id <= 0 || string.IsNullOrWhiteSpace(item.Number)) throw new InvalidDataException("Neplatný spis Justice.");
                // A known case keeps its stored folder even if its number changed, so downloaded
                // files stay in place. A new case gets a name ending in its id, so two cases with
                // the same court and number still differ.
                var folder = old.TryGetValue(item.Id, out var previous) ? previous.Folder : FolderName(item);
                // The folder is created before any metadata is written, so a failure here leaves
                // both JSON files untouched.
                Child(account, folder, true);
                // A null DocumentCount from the server keeps the count stored earlier.
                old[item.Id] = new(
                    item.Id,
                    item.Number,
                    item.Subject,
                    item.CourtCode,
                    item.CourtName,
                    item.Filed,
                    folder,
                    item.DocumentCount ?? previous?.DocumentCount);
            }
            // account.json is rewritten on every save, so a changed account name is kept.
            Write(Path.Combine(account.FullName, "account.json"), new AccountFile(1, user.Id, user.Name));
            // Cases are stored sorted by Number using the default string comparer. The first-page
            // ids follow the incoming order, not this sorted order.
            Write(
                Path.Combine(account.FullName, "cases.json"),
                new CaseFile(
                    1,
                    user.Id,
                    old.Values.OrderBy(item => item.Number).ToArray(),
                    DateTimeOffset.UtcNow,
                    cases.Take(firstPageCount ?? 50).Select(item => item.Id).ToArray()));
        }
    }

    /// <summary>
    /// A case listed in cases.json whose folder does not exist yet yields an empty path and no
    /// documents. A case missing from cases.json throws through CaseDirectory. The fourth flag says
    /// whether document metadata exists, and the fifth says whether a stored first page exists.
    /// </summary>
    public EssLocalDocumentList Documents(Guid owner, long justiceId, long caseId, bool firstPageOnly = false)
    {
        lock (gate)
        {
            var folder = CaseDirectory(owner, justiceId, caseId, false);
            if (folder is null) return new("", [], null, false, false);
            var state = ReadDocumentFile(folder, caseId);
            var hasFirstPage = state?.FirstPageIds is not null;
            var documents = state is null ? [] : firstPageOnly
                ? state.FirstPageIds is null ? state.Documents.Take(50).ToArray() : SelectFirstDocuments(state)
                : state.Documents;
            return new(folder.FullName, documents, state?.UpdatedUtc, state is not null, hasFirstPage);
        }
    }

    /// <summary>
    /// Updates one case's count but keeps UpdatedUtc and FirstPageIds, so the case list's refresh
    /// time and first page do not change.
    /// </summary>
    public void SaveDocumentCount(Guid owner, long justiceId, long caseId, long count)
    {
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
        lock (gate)
        {
            var account = AccountDirectory(owner, justiceId, false) ?? throw new KeyNotFoundException();
            var file = ReadCaseFile(account, justiceId) ?? throw new KeyNotFoundException();
            var items = file.Cases.ToArray();
            var index = Array.FindIndex(items, item => item.Id == caseId);
            if (index < 0) throw new KeyNotFoundException();
            items[index] = items[index] with { DocumentCount = count };
            Write(Path.Combine(account.FullName, "cases.json"), new CaseFile(1, justiceId, items, file.UpdatedUtc, file.FirstPageIds));
        }
    }

    /// <summary>
    /// Merges the incoming documents into the case's metadata by id and keeps any already
    /// downloaded FileName. Documents no longer reported stay in the list.
    /// </summary>
    public EssLocalDocumentList SaveDocuments(
        Guid owner,
        long justiceId,
        long caseId,
        IReadOnlyList<JusticeDocument> documents,
        int? firstPageCount = null)
    {
        if (firstPageCount is < 0 or > 50 || firstPageCount > documents.Count)
            throw new InvalidDataException("Neplatná veľkosť prvej strany dokumentov.");
        lock (gate)
        {
            // The case folder is created if needed, but the case itself must already be recorded
            // by SaveCases.
            var folder = CaseDirectory(owner, justiceId, caseId, true) ?? throw new KeyNotFoundException();
            var old = ReadDocuments(folder, caseId).ToDictionary(item => item.Id, StringComparer.Ordinal);
            var unavailableCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            var firstIds = new List<string>(50);
            foreach (var item in documents)
            {
                if (item.CaseId != caseId) throw new InvalidDataException("Dokument nepatrí k vybranému spisu.");
                // Only a server id of exactly 64 lowercase hex characters counts as available for
                // download.
                var available = IsDocumentId(item.DownloadId);
                string id;
                if (available)
                {
                    id = item.DownloadId!;
                }
                else
                {
                    // Pre nedostupnú inštanciu je len server oprávnený vystaviť nefalšovateľné ESS ID. Lokálny hash je čitateľné fallback meno.
                    var metadata = JsonSerializer.Serialize(
                        new { item.Name, item.Author, item.Registered, item.Format, item.Type, item.Kind, item.Size },
                        Json);
                    // The running count keeps documents with identical metadata apart. The first
                    // one hashes with 0 and the second with 1. Such ids therefore stay stable only
                    // while the server keeps those duplicates in the same order.
                    unavailableCounts.TryGetValue(metadata, out var count);
                    unavailableCounts[metadata] = count + 1;
                    var source = Encoding.UTF8.GetBytes("ess-unavailable-v1:" + count + ":" + metadata);
                    // The SHA-256 hex output has the same 64-lowercase-hex form as server ids,
                    // which ReadDocumentFile requires of every stored id.
                    id = Convert.ToHexString(SHA256.HashData(source)).ToLowerInvariant();
                }
                // The previous entry supplies FileName, so an already downloaded file stays linked
                // after a refresh.
                old.TryGetValue(id, out var previous);
                // The first firstPageCount ids, or the first 50 when null, are taken in incoming
                // order.
                if (firstIds.Count < (firstPageCount ?? 50) && !firstIds.Contains(id, StringComparer.Ordinal)) firstIds.Add(id);
                old[id] = new(
                    id,
                    string.IsNullOrWhiteSpace(item.Name) ? "Dokument" : item.Name,
                    item.Author,
                    item.Registered,
                    item.Format,
                    item.Type ?? item.Kind,
                    item.Size,
                    previous?.FileName,
                    available);
            }
            // No document entry is ever removed here, so downloaded files are never orphaned by a
            // shorter server list.
            var values = old.Values.ToArray();
            var updatedUtc = DateTimeOffset.UtcNow;
            Write(
                DocumentMetadataPath(folder, caseId),
                new DocumentFile(1, caseId, values, updatedUtc, firstIds.ToArray()));
            return new(folder.FullName, values, updatedUtc, true, true);
        }
    }

    /// <summary>
    /// Returns the path of the stored file. It returns at once if the document was already
    /// downloaded. Otherwise it downloads to a temp file without holding the lock, then under the
    /// lock re-checks authorization, the case folder and the metadata before moving the file in and
    /// recording its name.
    /// </summary>
    public async Task<string> SaveDocumentAsync(
        Guid owner,
        long justiceId,
        long caseId,
        string documentId,
        Func<Stream, CancellationToken, Task> download,
        Action authorize,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(download);
        ArgumentNullException.ThrowIfNull(authorize);
        DirectoryInfo folder;
        lock (gate)
        {
            folder = CaseDirectory(owner, justiceId, caseId, false) ?? throw new KeyNotFoundException();
            var existing = ReadDocuments(folder, caseId).SingleOrDefault(item => item.Id == documentId) ?? throw new KeyNotFoundException();
            // Fast path: a recorded name that still resolves to an existing regular file is reused
            // without downloading.
            if (existing.FileName is { } fileName && RegularFile(folder, fileName) is { } existingFile) return existingFile.FullName;
        }
        // The temp file sits in the account directory, next to the case folder, so the final
        // File.Move is a rename on the same volume.
        var directory = folder.Parent?.FullName ?? throw new InvalidDataException();
        var temp = Path.Combine(directory, ".ess-download-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // CreateNew fails if the random temp name already exists rather than overwriting it.
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
            {
                await download(output, cancellationToken);
                await output.FlushAsync(cancellationToken);
            }
            // Cancellation is checked before authorizing, so a cancelled download is never moved
            // into place.
            cancellationToken.ThrowIfCancellationRequested();
            // authorize is expected to throw to refuse. It runs once here and again under the
            // lock, because access may have changed during the long download.
            authorize();
            lock (gate)
            {
                cancellationToken.ThrowIfCancellationRequested();
                authorize();
                // The case folder is resolved again, because cases.json may have changed while the
                // download ran without the lock.
                var current = CaseDirectory(owner, justiceId, caseId, false) ?? throw new KeyNotFoundException();
                if (!string.Equals(folder.FullName, current.FullName, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException();
                // Metadata is re-read under the lock so that changes made by SaveDocuments during
                // the download are not overwritten.
                var state = ReadDocumentFile(folder, caseId) ?? throw new KeyNotFoundException();
                var values = state.Documents.ToArray();
                var index = Array.FindIndex(values, item => item.Id == documentId);
                if (index < 0) throw new KeyNotFoundException();
                // A concurrent call may have stored the file meanwhile. Its file wins, and the
                // finally block deletes this temp copy.
                if (values[index].FileName is { } fileName && RegularFile(folder, fileName) is { } file) return file.FullName;
                var targetName = DocumentFileName(values[index]);
                var target = Path.Combine(folder.FullName, targetName);
                RejectLink(target);
                if (File.Exists(target))
                {
                    // For example, if "Judgment-0123456789ab.pdf" exists, the new file becomes
                    // "Judgment-0123456789ab-" plus 8 hex characters plus ".pdf".
                    targetName = Path.GetFileNameWithoutExtension(targetName) + "-" + Guid.NewGuid().ToString("N")[..8]
                        + Path.GetExtension(targetName);
                    target = Path.Combine(folder.FullName, targetName);
                    RejectLink(target);
                }
                // Move without overwrite throws if the target appeared after the existence check.
                File.Move(temp, target);
                values[index] = values[index] with { FileName = targetName };
                // UpdatedUtc and FirstPageIds are kept, because a download does not refresh the
                // document list.
                Write(DocumentMetadataPath(folder, caseId), new DocumentFile(1, caseId, values, state.UpdatedUtc, state.FirstPageIds));
                return target;
            }
        }
        finally
        {
            // After a successful move the temp path no longer exists. On any exception or early
            // return, the partial temp file is removed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// The caller owns and must dispose the returned stream. It throws KeyNotFoundException when
    /// the document is unknown, not yet downloaded, or its file is gone.
    /// </summary>
    public (FileStream Stream, string FileName) OpenDocument(Guid owner, long justiceId, long caseId, string documentId)
    {
        lock (gate)
        {
            var folder = CaseDirectory(owner, justiceId, caseId, false) ?? throw new KeyNotFoundException();
            var item = ReadDocuments(folder, caseId).SingleOrDefault(value => value.Id == documentId) ?? throw new KeyNotFoundException();
            if (item.FileName is { } name && RegularFile(folder, name) is { } file)
            {
                // Files over 100 MiB are refused rather than streamed.
                if (file.Length > 100L * 1024 * 1024) throw new InvalidDataException("Dokument prekračuje povolenú veľkosť.");
                return (new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read), name);
            }
            throw new KeyNotFoundException();
        }
    }

    public string CaseFolder(Guid owner, long justiceId, long caseId)
    {
        // Creates the case folder if it does not exist, but only for a case already recorded in
        // cases.json.
        lock (gate) return (CaseDirectory(owner, justiceId, caseId, true) ?? throw new KeyNotFoundException()).FullName;
    }

    /// <summary>Na stránke Server len číta už uložené údaje. Pri chýbajúcom alebo príliš veľkom snímku vráti «—».</summary>
    public (int? Cases, int? Documents, int? Largest)? TryStatistics(Guid owner)
    {
        lock (gate)
        {
            // An owner with no directory yet counts as zero of everything. An account with no
            // cases.json makes both counts unavailable. Each case uses its stored DocumentCount
            // first and falls back to the length of its document metadata. Metadata that exists
            // but is invalid throws instead of giving null.
            var ownerDirectory = OwnerDirectory(owner, false);
            if (ownerDirectory is null) return (0, 0, 0);
            var accountDirectories = ownerDirectory.EnumerateDirectories("justice-*");
            // Totals above this limit are reported as unavailable instead of being cast to int.
            // For example, 12,000,000 documents gives null for Documents.
            const int limit = 10_000_000;
            long cases = 0, totalDocuments = 0, largestDocuments = 0;
            var casesUnavailable = false;
            var documentsUnavailable = false;
            foreach (var accountDirectory in accountDirectories)
            {
                RejectLink(accountDirectory.FullName);
                if (!long.TryParse(accountDirectory.Name.AsSpan("justice-".Length), out var id) || id <= 0) continue;
                // This pattern fails only when cases.json is absent. An invalid file has already
                // thrown inside ReadCaseFile.
                if (ReadCaseFile(accountDirectory, id) is not { Cases: { } list })
                {
                    casesUnavailable = true;
                    documentsUnavailable = true;
                    continue;
                }
                cases += list.Length;
                foreach (var item in list)
                {
                    var value = item.DocumentCount;
                    if (value is null)
                    {
                        // Child with create false returns null for a case folder that does not
                        // exist yet, and that makes the document count unavailable.
                        var caseDirectory = Child(accountDirectory, item.Folder, false);
                        value = caseDirectory is null ? null : ReadDocumentFile(caseDirectory, item.Id)?.Documents.Length;
                    }
                    if (value is not { } count || count < 0)
                    {
                        documentsUnavailable = true;
                        continue;
                    }
                    totalDocuments += count;
                    largestDocuments = Math.Max(largestDocuments, count);
                }
            }
            return (casesUnavailable || cases > limit ? null : (int?)cases,
                documentsUnavailable || totalDocuments > limit ? null : (int?)totalDocuments,
                documentsUnavailable || largestDocuments > limit ? null : (int?)largestDocuments);
        }
    }

    private DirectoryInfo? OwnerDirectory(Guid owner, bool create)
    {
        // The empty GUID is refused so that no data is ever stored under an all-zero owner folder.
        if (owner == Guid.Empty) throw new UnauthorizedAccessException();
        if (!Directory.Exists(root))
        {
            if (!create) return null;
            // Walks up to the nearest existing ancestor and passes it to TxtProject.ValidateRoot
            // before the root is created beneath it.
            var parent = Directory.GetParent(root);
            while (parent is { Exists: false }) parent = parent.Parent;
            if (parent is null) throw new DirectoryNotFoundException();
            TxtProject.ValidateRoot(parent.FullName);
            Directory.CreateDirectory(root);
        }
        var databaseRoot = TxtProject.ValidateRoot(root);
        var ess = Child(databaseRoot, "ESS", create);
        // The owner folder is the GUID in N format: 32 hex digits without dashes.
        return ess is null ? null : Child(ess, owner.ToString("N"), create);
    }
    private DirectoryInfo? AccountDirectory(Guid owner, long justiceId, bool create)
    {
        if (justiceId <= 0) throw new ArgumentOutOfRangeException(nameof(justiceId));
        var ownerDirectory = OwnerDirectory(owner, create);
        // The id is formatted with the invariant culture, so the name is always "justice-" plus
        // plain digits, matching what Accounts parses.
        return ownerDirectory is null ? null : Child(ownerDirectory, "justice-" + justiceId.ToString(System.Globalization.CultureInfo.InvariantCulture), create);
    }
    private DirectoryInfo? CaseDirectory(Guid owner, long justiceId, long caseId, bool create)
    {
        // The account directory is never created here. A case also has to be listed in cases.json,
        // or KeyNotFoundException is thrown. So case folders exist only for cases recorded by
        // SaveCases.
        var account = AccountDirectory(owner, justiceId, false);
        if (account is null) return null;
        var item = ReadCases(account, justiceId).SingleOrDefault(value => value.Id == caseId) ?? throw new KeyNotFoundException();
        if (!ValidSegment(item.Folder)) throw new InvalidDataException("Neplatný priečinok spisu.");
        return Child(account, item.Folder, create);
    }

    private static DirectoryInfo? Child(DirectoryInfo parent, string name, bool create)
    {
        // The name is validated before it is combined with the parent, so it cannot climb out of
        // the parent with ".." or a separator.
        if (!ValidSegment(name)) throw new InvalidDataException("Neplatná cesta k spisu.");
        var path = Path.Combine(parent.FullName, name);
        // The link check runs before and after creation, so a reparse point is rejected whether it
        // existed earlier or appeared in between.
        RejectLink(path);
        if (!Directory.Exists(path))
        {
            if (!create) return null;
            Directory.CreateDirectory(path);
        }
        RejectLink(path);
        return TxtProject.ValidateRoot(path);
    }
    private static EssLocalCase[] ReadCases(DirectoryInfo account, long justiceId)
        => ReadCaseFile(account, justiceId)?.Cases ?? [];

    private static EssLocalCase[] SelectFirstCases(CaseFile file)
    {
        // The indexer cannot miss, because ReadCaseFile already checked that every FirstPageIds
        // entry names a stored case.
        if (file.FirstPageIds is null) return [];
        var items = file.Cases.ToDictionary(item => item.Id);
        return file.FirstPageIds.Select(id => items[id]).ToArray();
    }

    private static EssLocalDocument[] SelectFirstDocuments(DocumentFile file)
    {
        // As with cases, ReadDocumentFile has already checked that every first-page id exists,
        // using the same ordinal comparison.
        if (file.FirstPageIds is null) return [];
        var items = file.Documents.ToDictionary(item => item.Id, StringComparer.Ordinal);
        return file.FirstPageIds.Select(id => items[id]).ToArray();
    }

    private static CaseFile? ReadCaseFile(DirectoryInfo account, long justiceId)
    {
        // Returns null only when cases.json is absent. Any inconsistency throws instead. Folder
        // names must be unique ignoring case, so two cases never share a folder on a
        // case-insensitive file system.
        var file = Read<CaseFile>(Path.Combine(account.FullName, "cases.json"));
        if (file is null) return null;
        if (file.Version == 1 && file.JusticeId == justiceId && file.Cases is not null
            && !file.Cases.Any(item => item is null || item.Id <= 0 || string.IsNullOrWhiteSpace(item.Number) || !ValidSegment(item.Folder))
            && file.Cases.Select(item => item.Id).Distinct().Count() == file.Cases.Length
            && file.Cases.Select(item => item.Folder).Distinct(StringComparer.OrdinalIgnoreCase).Count() == file.Cases.Length
            && (file.FirstPageIds is null || (file.FirstPageIds.Length <= 50
                && file.FirstPageIds.Distinct().Count() == file.FirstPageIds.Length
                && !file.FirstPageIds.Except(file.Cases.Select(item => item.Id)).Any())))
            return file;
        throw new InvalidDataException("Neplatný lokálny zoznam spisov.");
    }

    private static EssLocalDocument[] ReadDocuments(DirectoryInfo folder, long caseId)
        => ReadDocumentFile(folder, caseId)?.Documents ?? [];

    private static DocumentFile? ReadDocumentFile(DirectoryInfo folder, long caseId)
    {
        var file = Read<DocumentFile>(DocumentMetadataPath(folder, caseId));
        if (file is null) return null;
        // Every id must pass IsDocumentId, and a recorded FileName must be a valid single segment,
        // so it can never point outside the case folder.
        if (file.Version == 1 && file.CaseId == caseId && file.Documents is not null
            && !file.Documents.Any(item => item is null || !IsDocumentId(item.Id) || item.FileName is not null && !ValidSegment(item.FileName))
            && file.Documents.Select(item => item.Id).Distinct(StringComparer.Ordinal).Count() == file.Documents.Length
            && (file.FirstPageIds is null || (file.FirstPageIds.Length <= 50
                && file.FirstPageIds.Distinct(StringComparer.Ordinal).Count() == file.FirstPageIds.Length
                && !file.FirstPageIds.Except(file.Documents.Select(item => item.Id), StringComparer.Ordinal).Any())))
            return file with
            {
                Documents = file.Documents.Select(item => string.IsNullOrWhiteSpace(item.Name)
                    ? item with { Name = "Dokument" } : item).ToArray()
            };
        throw new InvalidDataException("Neplatný lokálny zoznam dokumentov.");
    }

    /// <summary>
    /// Metadata lives in the account directory beside the case folder, for example
    /// justice-42/documents-7.json, so the case folder holds only downloaded files.
    /// </summary>
    private static string DocumentMetadataPath(DirectoryInfo folder, long caseId)
        => Path.Combine(folder.Parent?.FullName ?? throw new InvalidDataException(), "documents-" + caseId + ".json");

    private static T? Read<T>(string path) where T : class
    {
        RejectLink(path);
        if (!File.Exists(path)) return null;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaxMetadataBytes) throw new InvalidDataException("Lokálne údaje ESS prekračujú povolenú veľkosť 128 MB.");
        if (stream.Length <= 0) throw new InvalidDataException("Neplatné lokálne údaje ESS.");
        try { return JsonSerializer.Deserialize<T>(stream, Json) ?? throw new InvalidDataException("Neplatné lokálne údaje ESS."); }
        catch (JsonException exception) { throw new InvalidDataException("Neplatné lokálne údaje ESS.", exception); }
    }
    private static void Write<T>(string path, T value)
    {
        RejectLink(path);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, value, Json);
                // Size is checked after serializing and before the move, so an oversized result
                // never replaces the stored file.
                if (stream.Length > MaxMetadataBytes) throw new InvalidDataException("Lokálne údaje ESS prekračujú povolenú veľkosť 128 MB.");
                stream.Flush(flushToDisk: true);
            }
            RejectLink(path);
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    private static FileInfo? RegularFile(DirectoryInfo folder, string name)
    {
        // An invalid name or a missing file gives null. FileInfo.Exists is false for a directory,
        // so a directory with that name also gives null. An existing reparse point throws instead.
        if (!ValidSegment(name)) return null;
        var value = new FileInfo(Path.Combine(folder.FullName, name));
        if (!value.Exists) return null;
        RejectLink(value.FullName);
        return value;
    }
    private static void RejectLink(string path)
    {
        // A missing path passes, which lets callers run the check before creating a file or
        // directory.
        try { if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Presmerovanie v úložisku ESS nie je povolené."); }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }
    /// <summary>
    /// Requires exactly 64 characters of lowercase hex. Uppercase hex is rejected.
    /// </summary>
    private static bool IsDocumentId(string? value) => value?.Length == 64 && value.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
    private static bool ValidSegment(string value)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= 180 && value != "." && value != ".." &&
           value == value.TrimEnd(' ', '.') && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
           value.IndexOfAny(['/', '\\']) < 0 && !value.Any(char.IsControl);
    /// <summary>
    /// For example, CourtCode null, Number "5C/12" and Id 77 give "Sud-5C_12-77", with the slash
    /// replaced by Clean.
    /// </summary>
    private static string FolderName(JusticeCase item) => Clean((item.CourtCode ?? "Sud") + "-" + item.Number, 100) + "-" + item.Id;
    private static string DocumentFileName(EssLocalDocument item)
    {
        // The extension comes from the mapped Format if supported, then from the name's own
        // extension, otherwise "bin". For example, Name "Judgment.PDF" with no Format gives "pdf".
        // The duplicated ".PDF" is stripped and the result is "Judgment-" plus the first 12 id
        // characters plus ".pdf". The id prefix keeps same-named documents apart.
        static bool Supported(string value) => value is "pdf" or "txt" or "xml" or "htm" or "zip"
            or "csv" or "log" or "rtf" or "html" or "docx" or "json" or "asice" or "asics";
        var format = (item.Format ?? "").Trim().TrimStart('.').ToLowerInvariant();
        format = format switch
        {
            "text/html" => "html",
            "application/xhtml+xml" => "html",
            "application/pdf" => "pdf",
            "application/xml" or "text/xml" => "xml",
            "text/plain" => "txt",
            "application/json" => "json",
            _ => format
        };
        var nameExtension = Path.GetExtension(item.Name).TrimStart('.').ToLowerInvariant();
        var extension = Supported(format) ? format : Supported(nameExtension) ? nameExtension : "bin";
        var safeName = Clean(item.Name, 100);
        if (safeName.EndsWith("." + extension, StringComparison.OrdinalIgnoreCase))
            safeName = safeName[..^(extension.Length + 1)];
        return safeName + "-" + item.Id[..12] + "." + extension;
    }
    /// <summary>
    /// Replaces every character other than a letter, digit, space, hyphen, dot or underscore with
    /// '_'. It truncates to max, then trims spaces and dots at both ends. A result that ends up
    /// empty becomes "Dokument".
    /// </summary>
    private static string Clean(string value, int max) => new string([.. value.Select(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_' ? c : '_').Take(max)]).Trim([' ', '.']) is { Length: > 0 } clean ? clean : "Dokument";
}
