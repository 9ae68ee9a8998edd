/*
 * Every public entry point first takes the exclusive memory.lock stream and only then reads or
 * writes memory.json, so other processes see one consistent state. The OpenCore variants open the
 * project, validate the stored state against the expected project identity and compare its file
 * list with the current scan. They rewrite the state only when something differs. GetFindings and
 * SaveFindings reopen and re-read the state on each call rather than caching it, so they pick up
 * writes made elsewhere. A finding counts only while every quoted source still matches both the
 * stored snapshot hash and the currently open document. CompareSource makes the same comparison
 * read-only and returns sorted path lists plus a fingerprint of the inputs.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace Torveto.Local.Pilot;

internal sealed class ProjectMemory
{
    /// <summary>
    /// The current state format. ReadState also accepts version 1 files, which lack ProjectId,
    /// Files and ScanIssues; OpenCore migrates them by writing a version 2 file with a new project
    /// ID.
    /// </summary>
    private const int Version = 2;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Encoding all Unicode ranges
    /// keeps non-ASCII text unescaped in the file. The three Respect/Disallow settings make
    /// deserialization reject missing required values, nulls in non-nullable members and unknown
    /// properties. ReadState turns those rejections, which surface as JsonException, into an
    /// IOException.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    private readonly TxtProject project;
    /// <summary>
    /// Built from the documents of the project opened with this instance, not from the stored file,
    /// so it reflects what is on disk now.
    /// </summary>
    private readonly IReadOnlyDictionary<string, MemoryDocument> documentsById;
    private readonly string statePath;

    /// <summary>
    /// Stays empty until OpenCore assigns either the stored ID or a new 32-character GUID.
    /// </summary>
    public string ProjectId { get; private set; } = "";
    /// <summary>
    /// Holds empty lists until OpenCore computes the difference between the stored and the current
    /// file lists.
    /// </summary>
    public ProjectChanges Changes { get; private set; } = new([], [], []);

    private ProjectMemory(string directory, TxtProject project)
    {
        DirectoryPath = directory;
        this.project = project;
        statePath = Path.Combine(directory, "memory.json");
        // Converts each scanned document into the form that is stored. The filing date is filled
        // only when FilingTimeline can derive one from the relative path; otherwise it is null.
        Documents = Array.AsReadOnly(project.Documents.Select(document =>
        {
            DateOnly filedAt;
            DateOnly? filingDate;
            if (FilingTimeline.TryGetDate(document.RelativePath, out filedAt))
            {
                filingDate = filedAt;
            }
            else
            {
                filingDate = null;
            }
            return new MemoryDocument(document.Id, document.RelativePath, document.Sha256, document.LineCount, filingDate);
        }).ToArray());
        // Uses ordinal keys, so IDs differing only in case are separate entries. A duplicate ID
        // makes ToDictionary throw.
        documentsById = Documents.ToDictionary(static document => document.Id, StringComparer.Ordinal);
    }

    public string DirectoryPath { get; }

    public IReadOnlyList<MemoryDocument> Documents { get; }

    /// <summary>
    /// True when a complete version 2 snapshot existed but the current scan was incomplete. In that
    /// case the old state is kept on disk, and removals are not reported.
    /// </summary>
    public bool PreviousSnapshotPreserved { get; private set; }

    /// <summary>
    /// Read-only variant of the open path. It requires an existing current-version state whose ID
    /// matches the registered project, and it never writes.
    /// </summary>
    internal static SourceComparison CompareSource(ProjectPaths paths)
    {
        string directory = paths.StateDirectory;
        if (!File.Exists(Path.Combine(directory, "memory.json")))
        {
            throw new IOException("Pamäť projektu nie je dostupná.");
        }

        using FileStream memoryLock = Lock(directory);
        TxtProject project = TxtProject.OpenForValidation(paths);
        ProjectMemory memory = new(directory, project);
        MemoryFile state = memory.ReadRequiredState();
        // The project ID must match exactly apart from letter case. A missing expected ID, or a
        // version 1 file, is rejected here rather than migrated.
        if (state.Version != Version || paths.ExpectedProjectId == null
                                     || !string.Equals(state.ProjectId, paths.ExpectedProjectId,
                                         StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Identita pamäte sa nezhoduje s registrovaným projektom.");
        }

        // Only top-level files, those with a null ParentId, take part in the comparison. Both
        // sides are keyed by relative path with ordinal comparison.
        Dictionary<string, ProjectFile> snapshotFiles =
            state.Files.Where(static file => file.ParentId == null)
                 .ToDictionary(static file => file.RelativePath, StringComparer.Ordinal);
        Dictionary<string, ProjectFile> currentFiles =
            project.Files.Where(static file => file.ParentId == null)
                   .ToDictionary(static file => file.RelativePath, StringComparer.Ordinal);
        List<string> unchanged = [];
        List<string> changed = [];
        List<string> added = [];
        List<string> removed = [];
        List<string> hashUnavailable = [];
        foreach (KeyValuePair<string, ProjectFile> current in currentFiles)
        {
            string path = current.Key;
            ProjectFile currentFile = current.Value;
            ProjectFile? snapshotFile;
            if (!snapshotFiles.TryGetValue(path, out snapshotFile))
            {
                added.Add(path);
            }
            else if (snapshotFile.Sha256 == null || currentFile.Sha256 == null)
            {
                hashUnavailable.Add(path);
            }
            else if (snapshotFile.Sha256 == currentFile.Sha256)
            {
                unchanged.Add(path);
            }
            else
            {
                changed.Add(path);
            }
        }

        // Paths present in the snapshot but absent from the current scan are removals.
        // Current-only paths were already recorded as added in the loop above.
        foreach (string path in snapshotFiles.Keys.Where(path => !currentFiles.ContainsKey(path)))
        {
            removed.Add(path);
        }

        // Merges three sources of problems: issues left over from the stored scan, with a prefix
        // marking them as from the earlier run; issues from the current scan; and current files
        // that could not be read, given a default reason when they have none.
        ProjectScanIssue[] issues = state.ScanIssues
                                         .Select(static issue => new ProjectScanIssue(issue.RelativePath,
                                             "Predchádzajúca kontrola bola neúplná: " + issue.Reason))
                                         .Concat(project.ScanIssues)
                                         .Concat(currentFiles.Values.Where(static file =>
                                                                               file.Status == ProjectFileStatus.Unreadable)
                                                             .Select(static file => new ProjectScanIssue(file.RelativePath,
                                                                 file.Reason ?? "Súbor sa nedá načítať.")))
                                         .ToArray();
        // Fingerprints the source root, the whole stored state, the current file list and the
        // current scan issues. A change to any of them, including stored findings, gives a
        // different lowercase hex hash.
        string fingerprint = Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
                new
                {
                    paths.SourceRoot,
                    stored = state, project.Files,
                    project.ScanIssues
                },
                Json)));
        // Each list is sorted ordinally, so the same inputs always produce the same result
        // regardless of dictionary order.
        return new SourceComparison(fingerprint, unchanged.Order(StringComparer.Ordinal).ToArray(),
            changed.Order(StringComparer.Ordinal).ToArray(), added.Order(StringComparer.Ordinal).ToArray(),
            removed.Order(StringComparer.Ordinal).ToArray(), hashUnavailable.Order(StringComparer.Ordinal).ToArray(),
            issues);
    }

    public static ProjectMemory Open(string root, out TxtProject project) =>
        Open(ProjectPaths.InSource(root), out project);

    public static ProjectMemory Open(ProjectPaths paths, out TxtProject project) =>
        OpenCore(paths, out project, false);

    internal static ProjectMemory OpenPrepared(string root, out TxtProject project) =>
        OpenPrepared(ProjectPaths.InSource(root), out project);

    internal static ProjectMemory OpenPrepared(ProjectPaths paths, out TxtProject project,
        CancellationToken cancellationToken = default) => OpenCore(paths, out project, false, true, cancellationToken);

    internal static ProjectMemory OpenPreparedForValidation(ProjectPaths paths, out TxtProject project,
        CancellationToken cancellationToken = default) =>
        OpenCore(paths, out project, true, true,
            cancellationToken);

    internal static ProjectMemory OpenForValidation(string root, out TxtProject project) =>
        OpenForValidation(ProjectPaths.InSource(root), out project);

    internal static ProjectMemory OpenForValidation(ProjectPaths paths, out TxtProject project) =>
        OpenCore(paths, out project, true);

    /// <summary>
    /// validationOnly forbids both creating and writing state. preparedOnly selects the TxtProject
    /// open methods that take a cancellation token. The lock is held from before the project scan
    /// until the method returns, so the scan and any state write happen together.
    /// </summary>
    private static ProjectMemory OpenCore(ProjectPaths paths, out TxtProject project, bool validationOnly,
        bool preparedOnly = false, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        TxtProject.ValidateRoot(paths.SourceRoot);
        string directory = paths.StateDirectory;
        // A registered project, one with an expected ID, must already have state. Only an
        // unregistered one may have its state directory created below.
        if (paths.ExpectedProjectId != null && !File.Exists(Path.Combine(directory, "memory.json")))
        {
            throw new IOException("Pamäť registrovaného projektu nie je dostupná.");
        }

        if (paths.ExpectedProjectId == null)
        {
            Directory.CreateDirectory(directory);
        }

        using FileStream memoryLock = Lock(directory, cancellationToken);
        project = preparedOnly
            ? validationOnly
                ? TxtProject.OpenPreparedForValidation(paths, cancellationToken)
                : TxtProject.OpenPrepared(paths, cancellationToken)
            : validationOnly
                ? TxtProject.OpenForValidation(paths)
                : TxtProject.Open(paths);
        cancellationToken.ThrowIfCancellationRequested();
        ProjectMemory memory = new(directory, project);
        MemoryFile? existing = memory.ReadState();
        string? expectedProjectId = paths.ExpectedProjectId;
        // For a registered project, a missing file, an old version or a different ID all fail the
        // open the same way, before anything is written.
        if (expectedProjectId != null && (existing == null || existing.Version != Version
                                                           || !string.Equals(existing.ProjectId, expectedProjectId,
                                                               StringComparison.OrdinalIgnoreCase)))
        {
            throw new IOException("Identita pamäte sa nezhoduje s registrovaným projektom.");
        }

        if (validationOnly && (existing == null || existing.Version != Version))
        {
            throw new IOException("Projektová pamäť sa počas kontroly zmenila alebo nie je dostupná.");
        }

        // Reuses the stored ID only for a current-version file. A version 1 file or a first run
        // gets a fresh ID, which the write below persists.
        memory.ProjectId = existing?.Version == Version ? existing.ProjectId : Guid.NewGuid().ToString("N");
        // A version 1 file has no Files array. Its documents are turned into top-level ready .txt
        // entries with their hashes, so that ProjectChanges.Compare still sees them as the
        // previous list.
        ProjectFile[]? previousFiles = existing?.Files
                                       ?? existing?.Documents.Select(static document => new ProjectFile(document.Id,
                                           document.RelativePath, ".txt", null, null, document.Sha256,
                                           ProjectFileStatus.Ready, null, null, null, null, null, null, false))
                                           .ToArray() ?? [];
        memory.Changes = ProjectChanges.Compare(previousFiles, project.Files);
        // The current scan counts as incomplete if it reported any issue or found any unreadable
        // file.
        bool incompleteScan = project.ScanIssues.Count != 0 ||
                              project.Files.Any(static file => file.Status == ProjectFileStatus.Unreadable);
        memory.PreviousSnapshotPreserved = !validationOnly && existing?.Version == Version && incompleteScan;
        if (memory.PreviousSnapshotPreserved)
        {
            // With an incomplete scan, a file missing from the scan may simply not have been read.
            // Removals are therefore suppressed rather than reported.
            memory.Changes = memory.Changes with { Removed = [] };
        }

        // Rewrites the state when there is no usable current-version file or any stored part
        // differs from the scan. The last test also rewrites a file whose text differs from the
        // canonical serialization of what was read, such as one with hand-changed whitespace.
        if (!validationOnly && !memory.PreviousSnapshotPreserved &&
            (existing == null || existing.Version != Version ||
             !memory.Documents.SequenceEqual(existing.Documents) ||
             !project.Files.SequenceEqual(existing.Files ?? []) ||
             !project.ScanIssues.SequenceEqual(existing.ScanIssues ?? []) ||
             File.ReadAllText(memory.statePath) !=
             JsonSerializer.Serialize(existing, Json)))
        {
            // Findings are carried over unchanged. Ones whose sources went stale are filtered out
            // later by IsCurrent rather than deleted here.
            memory.WriteState(new MemoryFile(Version, memory.Documents.ToArray(), existing?.Findings ?? [],
                memory.ProjectId, project.Files.ToArray(), project.ScanIssues.ToArray()));
        }

        return memory;
    }

    /// <summary>
    /// With a null set every current finding is returned. With a set, a finding is returned only if
    /// all of its sources fall in documents from that set.
    /// </summary>
    public IReadOnlyList<MemoryFinding> GetFindings(IReadOnlySet<string>? allowedDocumentIds = null)
    {
        using FileStream memoryLock = Lock(DirectoryPath);
        MemoryFile state = ReadRequiredState();
        Dictionary<string, MemoryDocument> registered = state.Documents.ToDictionary(static document => document.Id,
            StringComparer.Ordinal);
        return state.Findings.Where(finding => IsCurrent(finding, registered, allowedDocumentIds)).ToArray();
    }

    /// <summary>
    /// Builds a source reference for a passage of the open project and checks it only against the
    /// in-memory documents, without reading the stored state. Passing neither startIndex nor length
    /// references the whole passage.
    /// </summary>
    public MemorySource SourceFor(SourcePassage passage, int? startIndex = null, int? length = null)
    {
        if (!documentsById.TryGetValue(passage.DocumentId, out MemoryDocument? document))
        {
            throw new ArgumentException("Zdroj zistenia nepatrí do otvoreného projektu.");
        }

        MemorySource source = new(document.Id, document.Sha256, passage.Id, startIndex, length);
        if (!IsCurrentSource(source, documentsById, null))
        {
            throw new ArgumentException("Zdroj zistenia nemá platnú pasáž alebo rozsah.");
        }

        return source;
    }

    /// <summary>
    /// Returns how many findings were actually added. An empty input returns 0 without taking the
    /// lock. One malformed finding rejects the whole batch, while well-formed findings with stale
    /// sources are silently skipped.
    /// </summary>
    public int SaveFindings(IEnumerable<MemoryFinding> findings)
    {
        MemoryFinding[] submitted = findings.ToArray();
        if (submitted.Length == 0)
        {
            return 0;
        }

        if (submitted.Any(static finding => !IsValidFinding(finding)))
        {
            throw new ArgumentException("Zistenie musí mať typ, text a platné odkazy na zdroje.");
        }

        using FileStream memoryLock = Lock(DirectoryPath);
        MemoryFile state = ReadRequiredState();
        Dictionary<string, MemoryDocument> registered = state.Documents.ToDictionary(static document => document.Id,
            StringComparer.Ordinal);
        // Uses each finding's full serialized JSON as its identity key. Only a finding identical
        // in every field, and in field order, counts as a duplicate.
        HashSet<string> keys = state.Findings
                                    .Select(static finding => JsonSerializer.Serialize(finding, Json))
                                    .ToHashSet(StringComparer.Ordinal);
        MemoryFinding[] accepted = submitted.Where(finding =>
                                                   {
                                                       if (!IsCurrent(finding, registered, null))
                                                       {
                                                           return false;
                                                       }

                                                       string key = JsonSerializer.Serialize(finding, Json);
                                                       // HashSet.Add returns false for a key already
                                                       // present. This drops duplicates of stored findings
                                                       // and repeats within the same batch alike.
                                                       return keys.Add(key);
                                                   })
                                            .ToArray();
        if (accepted.Length > 0)
        {
            state = state with
            {
                Findings = [..state.Findings, ..accepted]
            };
            // The write happens only when something was accepted, so a batch made entirely of
            // duplicates or stale findings leaves the file untouched.
            WriteState(state);
        }

        return accepted.Length;
    }

    private bool IsCurrent(MemoryFinding finding, IReadOnlyDictionary<string, MemoryDocument> registered,
        IReadOnlySet<string>? allowedDocumentIds) =>
        finding.Sources.All(source => IsCurrentSource(source, registered, allowedDocumentIds));

    private bool IsCurrentSource(MemorySource source, IReadOnlyDictionary<string, MemoryDocument> registered,
        IReadOnlySet<string>? allowedDocumentIds)
    {
        // Because && binds tighter than ||, the allowed-set test applies only when a set is given.
        // The source hash must then match both the registered document and the currently open one.
        if (allowedDocumentIds != null && !allowedDocumentIds.Contains(source.DocumentId) ||
            !registered.TryGetValue(source.DocumentId,
                out MemoryDocument? snapshot) ||
            snapshot.Sha256 != source.Sha256 ||
            !documentsById.TryGetValue(source.DocumentId,
                out MemoryDocument? current) ||
            current.Sha256 != source.Sha256)
        {
            return false;
        }

        try
        {
            SourcePassage passage = project.GetPassage(source.PassageId);
            // The `is var` patterns always succeed and only capture the nullable values. The range
            // must lie inside the passage text. For example, with text length 10, start 7 and
            // length 3 give 7 <= 7 and pass, while start 8 and length 3 give 8 <= 7 and fail.
            return passage.DocumentId == source.DocumentId && source.StartIndex is var startIndex &&
                   source.Length is var length && (!startIndex.HasValue && !length.HasValue ||
                   startIndex is >= 0 && length is > 0 &&
                   startIndex.Value <= passage.Text.Length - length.Value);
        }
        catch (KeyNotFoundException)
        {
            return false;
        }
    }

    private MemoryFile ReadRequiredState() =>
        ReadState() ?? throw new IOException("Pamäť projektu počas práce zmizla. Otvor projekt znovu.");

    /// <summary>
    /// Returns null only when the state file does not exist. A structurally invalid file, or JSON
    /// rejected by the strict options, becomes an IOException.
    /// </summary>
    private MemoryFile? ReadState()
    {
        RejectReparsePoint(statePath);
        try
        {
            using FileStream state = File.OpenRead(statePath);
            MemoryFile? existing = JsonSerializer.Deserialize<MemoryFile>(state, Json);
            // Beyond JSON shape, this requires a known version, valid and unique documents, and
            // valid findings. For version 2 it also requires a 32-hex-digit project ID, scan
            // issues with a path and a reason, and files with "d-" hash IDs, relative paths and
            // defined statuses, each file ID unique.
            if (existing == null || existing.Version is not (1 or Version) || existing.Documents == null ||
                existing.Findings == null ||
                existing.Documents.Any(document => !IsValidDocument(document)) ||
                existing.Documents.Select(static document => document.Id).Distinct(StringComparer.Ordinal)
                    .Count() !=
                existing.Documents.Length ||
                existing.Findings.Any(finding => !IsValidFinding(finding)) ||
                existing.Version == Version && (!Guid.TryParseExact(existing.ProjectId, "N", out _) ||
                                                existing.Files == null || existing.ScanIssues == null ||
                                                existing.ScanIssues.Any(static issue =>
                                                    issue == null ||
                                                    string.IsNullOrWhiteSpace(issue.RelativePath) ||
                                                    string.IsNullOrWhiteSpace(issue.Reason)) ||
                                                existing.Files.Any(static file =>
                                                    file == null ||
                                                    !HasHashId(file.Id, "d-") ||
                                                    string.IsNullOrWhiteSpace(file.RelativePath) ||
                                                    Path.IsPathRooted(file.RelativePath) ||
                                                    !Enum.IsDefined(file.Status)) ||
                                                existing.Files.Select(static file => file.Id)
                                                        .Distinct(StringComparer.Ordinal)
                                                        .Count() !=
                                                existing.Files.Length))
            {
                throw new IOException("Pamäť projektu má neplatný alebo nepodporovaný formát.");
            }

            return existing;
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (JsonException exception)
        {
            throw new IOException("Pamäť projektu sa nedá načítať ako platný JSON.", exception);
        }
    }

    private void WriteState(MemoryFile state)
    {
        RejectReparsePoint(DirectoryPath);
        RejectReparsePoint(statePath);
        // The temporary file sits in the same directory, and its GUID name plus CreateNew keep it
        // from colliding with another file.
        string temporary = Path.Combine(DirectoryPath, $"memory-{Guid.NewGuid():N}.tmp");
        bool deleteTemporary = false;
        try
        {
            using (FileStream output =
                   new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Set only once the temporary file exists and cleared only after the move
                // succeeds. The finally block therefore deletes a leftover temporary file only
                // when something failed in between.
                deleteTemporary = true;
                JsonSerializer.Serialize(output, state, Json);
                // Flushes to disk before the move, so the replaced memory.json never refers to
                // unwritten data.
                output.Flush(true);
            }

            // Overwrites memory.json in one move, so readers see either the old state or the
            // complete new one.
            File.Move(temporary, statePath, true);
            deleteTemporary = false;
        }
        finally
        {
            if (deleteTemporary)
            {
                try
                {
                    File.Delete(temporary);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }

    /// <summary>
    /// The returned stream is the lock. It stays held until the caller disposes it, which every
    /// caller does through a using declaration.
    /// </summary>
    private static FileStream Lock(string directory, CancellationToken cancellationToken = default)
    {
        // The state directory's parent must pass the same root validation as a source root.
        TxtProject.ValidateRoot(Path.GetDirectoryName(directory));
        RejectReparsePoint(directory);
        string lockPath = Path.Combine(directory, "memory.lock");
        RejectReparsePoint(lockPath);
        var timeout = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // FileShare.None means a second opener fails while the stream is open, which turns
                // the file into a cross-process mutex.
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException exception) when ((exception.HResult & 0xffff) is 11 or 32 or 33 &&
                                                 timeout.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(40);
            }
        }
    }

    /// <summary>
    /// A missing file or directory passes, so the check can run before the path is created. Only an
    /// existing reparse point is rejected.
    /// </summary>
    private static void RejectReparsePoint(string path)
    {
        try
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Pamäť projektu obsahuje odkaz na iné umiestnenie.");
            }
        }
        catch (FileNotFoundException)
        {
        }
        catch (DirectoryNotFoundException)
        {
        }
    }

    /// <summary>
    /// A document needs a positive line count, an ID of "d-" followed by 64 lowercase hex digits, a
    /// bare 64-digit hash and a non-rooted relative path.
    /// </summary>
    private static bool IsValidDocument(MemoryDocument document) =>
        document is { LineCount: > 0 } && HasHashId(document.Id, "d-") && HasHashId(document.Sha256, "") &&
        !string.IsNullOrWhiteSpace(document.RelativePath) && !Path.IsPathRooted(document.RelativePath);

    /// <summary>
    /// A range must be either wholly absent or have a start of at least 0 and a length of at least
    /// 1. Its upper bound is checked only against the passage text in IsCurrentSource.
    /// </summary>
    private static bool IsValidFinding(MemoryFinding finding) =>
        finding is
        {
            Sources.Count: > 0
        } && !string.IsNullOrWhiteSpace(finding.Kind) && !string.IsNullOrWhiteSpace(finding.Text) &&
        finding.Sources.All(static source => source != null && HasHashId(source.DocumentId, "d-") &&
                                             HasHashId(source.Sha256, "") &&
                                             HasHashId(source.PassageId, "p-") &&
                                             (source.StartIndex is null && source.Length is null ||
                                              source.StartIndex is >= 0 && source.Length is > 0));

    /// <summary>
    /// Accepts only lowercase hex. With the "d-" prefix the value must be exactly 66 characters;
    /// with the empty prefix, exactly 64.
    /// </summary>
    private static bool HasHashId(string? value, string prefix) =>
        value != null && value.StartsWith(prefix, StringComparison.Ordinal) &&
        value.Length == prefix.Length + 64 &&
        value.Skip(prefix.Length).All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// The optional members default to null, which is how version 1 files without them deserialize.
    /// </summary>
    private sealed record MemoryFile(int Version, MemoryDocument[] Documents, MemoryFinding[] Findings,
        string? ProjectId = null, ProjectFile[]? Files = null, ProjectScanIssue[]? ScanIssues = null);
}
