/*
 * Opens a case folder: OpenCore lists the files (the whole tree, or an ESS case's named
 * originals), gives each a stable path-based id and a status, and turns every readable document
 * into text. Plain text is decoded strictly; other formats come from the extraction cache, or,
 * when extraction is allowed, from DocumentExtractor, whose cacheable results are stored back.
 * Entries of zip and asice archives come from ProjectInitializer's stored blobs and stand as
 * documents under their archive. In confirmed court-portal (ESS) folders, TXT transcripts supply
 * the text of their originals, and the folder's document list supplies metadata and filing dates.
 */
using System.Text;

internal sealed partial class TxtProject
{
    /// <summary>
    /// Column names read from each ESS list's "dokumenty" sheet; "filename" is also passed as the
    /// key column, and its value is matched against file paths in ReadEssMetadata.
    /// </summary>
    private static readonly string[] EssFields = ["filename", "nazov", "nazovAutor", "datumZaevidovane", "datumVytvorene", "typFormat", "typDokumentu", "druhDokumentu"];

    /// <summary>
    /// extract=false reads other formats only from the cache (a miss stays PendingExtraction);
    /// explicitPreparation reports progress per file. The state folder is never scanned.
    /// </summary>
    private static TxtProject OpenCore(
        ProjectPaths paths,
        bool extract,
        EssCaseSource? onlyFiles,
        CancellationToken cancellationToken = default,
        bool buildSearchIndex = true,
        bool explicitPreparation = false,
        Action<DocumentPreparationProgress>? progress = null,
        bool preparedOnly = false)
    {
        var root = ValidateRoot(paths.SourceRoot);
        var issues = new List<ProjectScanIssue>();
        HashSet<string> essFolders;
        List<FileInfo> found;
        if (onlyFiles is null)
        {
            // Scans the whole tree, and the out set names the ESS folders that decide which files
            // count as transcripts and which get filing dates.
            found = CollectFiles(root, issues, out essFolders, cancellationToken);
        }
        else
        {
            // With an ESS case source only its named originals are collected, and the root itself
            // is the one ESS folder, so its TXT transcripts are joined to those originals.
            found = CollectEssOriginals(root, onlyFiles.Originals);
            essFolders = [root.FullName];
        }
        // ESS transcripts (TXT/<original>.txt) are kept apart and joined to their originals.
        var transcripts = found.Where(file => IsEssTextFile(file, essFolders))
            .ToDictionary(file => RelativePath(root, file), StringComparer.Ordinal);
        // Ordinal ordering by relative path keeps the order of files, documents and progress
        // numbers the same on every open of an unchanged folder.
        var sources = found.Where(file => !IsEssTextFile(file, essFolders))
            .OrderBy(file => RelativePath(root, file), StringComparer.Ordinal).ToArray();
        // Stored archive snapshots are keyed by relative path, so an archive file finds its
        // snapshot in AddFile by the same path it has here.
        var archives = ProjectInitializer.CurrentArchives(paths, cancellationToken)
            .ToDictionary(archive => archive.RelativePath, StringComparer.Ordinal);
        var state = new OpenState(paths, extract, cancellationToken);
        int processed = 0;
        foreach (var file in sources)
        {
            // Checked once per file, so a cancel takes effect before the next file is read, not in
            // the middle of one.
            cancellationToken.ThrowIfCancellationRequested();
            var relative = RelativePath(root, file);
            var transcript = TranscriptFor(relative);
            // Removing the claimed transcript leaves only unclaimed ones for the loop after this
            // one, so no transcript is read both as a text source and as a document.
            transcripts.Remove(transcript ?? "");
            state.AddFile(file, relative, transcript is null ? null : (transcript, transcripts.GetValueOrDefault(transcript) ?? new FileInfo(Path.Combine(root.FullName, transcript))), archives);
            // Numbers run from 1 to sources.Length, e.g. 1/3, 2/3, 3/3 for three sources;
            // unclaimed transcripts added afterwards are not counted.
            if (explicitPreparation) progress?.Invoke(new DocumentPreparationProgress(relative, ++processed, sources.Length));
        }
        // A transcript whose original is not in the folder is read as a document of its own.
        foreach (var (relative, file) in transcripts.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            state.AddFile(file, relative, null, archives);
        // Runs after every file is added, because list rows are matched against state.Files, and
        // FilingDates below needs this result.
        var metadata = ReadEssMetadata(root, onlyFiles, essFolders, state, issues);
        // The project is marked PreparedOnly whenever the caller asks for it or no search index is
        // built.
        return new TxtProject(state.Documents, state.Passages, state.Files, issues, state.Texts, paths, state.ArchiveEntries, metadata, buildSearchIndex)
        {
            PreparationIssues = state.PreparationIssues,
            EssFilingDates = FilingDates(root, essFolders, state, metadata, paths.EssRegistrations),
            PreparedOnly = preparedOnly || !buildSearchIndex
        };

        // "a/TXT/x.pdf.txt" belongs to "a/x.pdf" when a belongs to a confirmed ESS folder.
        string? TranscriptFor(string relative)
        {
            // Only PDF, DOCX and DOC originals can have a transcript; the extension test ignores
            // case.
            var extension = Path.GetExtension(relative).ToLowerInvariant();
            if (extension is not (".pdf" or ".docx" or ".doc")) return null;
            // Directory separators become '/' so the candidate has the same form as the transcript
            // keys.
            var folder = Path.GetDirectoryName(relative)?.Replace('\\', '/') ?? "";
            // For "a/x.PDF" the candidate is "a/TXT/x.PDF.txt"; for a file at the root the folder
            // is empty and it is "TXT/x.PDF.txt".
            var candidate = (folder.Length == 0 ? "" : folder + "/") + "TXT/" + Path.GetFileName(relative) + ".txt";
            // Matched ignoring case, so "a/txt/x.pdf.txt" also belongs to "a/x.PDF"; the first
            // matching key is taken.
            return transcripts.Keys.FirstOrDefault(key => key.Equals(candidate, StringComparison.OrdinalIgnoreCase));
        }
    }

    private static EssMetadataResult ReadEssMetadata(DirectoryInfo root, EssCaseSource? onlyFiles, HashSet<string> essFolders, OpenState state, List<ProjectScanIssue> issues)
    {
        var documents = new Dictionary<string, EssDocumentMetadata>(StringComparer.Ordinal);
        var problems = new List<EssMetadataIssue>();
        // Without a case source, each ESS folder's document list is looked up and folders without
        // one are dropped by OfType; with a source, only its named workbook under the root is
        // read.
        var lists = onlyFiles is null
            ? essFolders.Select(folder => EssFolderClassifier.Inspect(new DirectoryInfo(folder)).DocumentList).OfType<FileInfo>()
            : [new FileInfo(Path.Combine(root.FullName, onlyFiles.Workbook))];
        // Lists that are not .xlsx files are passed over without an issue.
        foreach (var list in lists.Where(list => list.Extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase)))
        {
            var listPath = RelativePath(root, list);
            // The case folder holds the originals beside zoznam/.
            var caseFolder = Path.GetRelativePath(root.FullName, list.Directory!.Parent!.FullName).Replace(Path.DirectorySeparatorChar, '/');
            try
            {
                // The list's hash goes into every row's provenance, together with the sheet name
                // and row number.
                var sha = Hash(ReadBounded(list.FullName));
                int missing = 0;
                foreach (var row in EssMetadata.ReadSheet(list.FullName, "dokumenty", EssFields, "filename"))
                {
                    var relative = row.Filename is null ? null : caseFolder == "." ? row.Filename : caseFolder + "/" + row.Filename;
                    // Only top-level files are matched, not archive entries, and the path must be
                    // equal exactly, ignoring no case.
                    var file = state.Files.FirstOrDefault(item => item.ParentId is null && item.RelativePath == relative);
                    // Rows without a filename and rows naming no loaded file are only counted,
                    // e.g. two such rows give one "missing_file" issue with count 2.
                    if (file is null) { missing++; continue; }
                    // A later row for the same file replaces an earlier one; raw date strings are
                    // kept next to their parsed dates.
                    documents[file.Id] = new EssDocumentMetadata(file.Id, row.Value("nazov"), row.Value("nazovAutor"),
                        row.Value("datumZaevidovane"), EssMetadata.ParseRegistryDate(row.Value("datumZaevidovane")),
                        row.Value("datumVytvorene"), EssMetadata.ParseRegistryDate(row.Value("datumVytvorene")),
                        row.Value("typFormat"), row.Value("typDokumentu"), row.Value("druhDokumentu"),
                        new EssMetadataProvenance(listPath, sha, "dokumenty", row.Row));
                }
                if (missing > 0) problems.Add(new EssMetadataIssue(listPath, "missing_file", missing));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or System.Xml.XmlException)
            {
                // Rows already stored before the failure stay in the result; the list is reported
                // once as unreadable and also as a scan issue.
                problems.Add(new EssMetadataIssue(listPath, "unreadable", 1));
                issues.Add(new ProjectScanIssue(listPath, "Metadáta ESS: zoznam listín sa nedá načítať."));
            }
        }
        return new EssMetadataResult(documents, problems);
    }

    /// <summary>
    /// Filing dates for files in ESS folders or named in the portal's registrations: the register
    /// date when known, else the yyyyMMdd date at the start of the file name.
    /// </summary>
    private static IReadOnlyDictionary<string, EssFilingDate> FilingDates(DirectoryInfo root, HashSet<string> essFolders, OpenState state, EssMetadataResult metadata, IReadOnlyDictionary<string, DateOnly?>? registrations)
    {
        var dates = new Dictionary<string, EssFilingDate>(StringComparer.Ordinal);
        // Archive entries get no filing date; only files with no parent are considered.
        foreach (var file in state.Files.Where(file => file.ParentId is null))
        {
            var name = Path.GetFileName(file.RelativePath);
            // The file's full directory path is compared, so only files directly in an ESS folder
            // count, not files in its subfolders.
            var inEss = essFolders.Contains(Path.GetDirectoryName(Path.Combine(root.FullName, file.RelativePath))!);
            DateOnly? registered = metadata.Documents.GetValueOrDefault(file.Id)?.RegisteredDate;
            // Portal registrations are keyed by bare file name; a match makes the file count as
            // ESS and supplies its date when the list gave none.
            if (registrations is not null && registrations.TryGetValue(name, out var fromPortal)) { inEss = true; registered ??= fromPortal; }
            if (!inEss) continue;
            DateOnly? fromName = FilingTimeline.TryGetDate(file.RelativePath, out var parsed) ? parsed : null;
            // A register date wins and is flagged true, with the name date kept beside it;
            // otherwise a name date is used and flagged false; with neither, the file gets no
            // entry.
            if (registered is { } date) dates[file.Id] = new EssFilingDate(date, true, fromName);
            else if (fromName is { } named) dates[file.Id] = new EssFilingDate(named, false, null);
        }
        return dates;
    }

    /// <summary>
    /// Collects what one open produces, file by file.
    /// </summary>
    private sealed class OpenState(ProjectPaths paths, bool extract, CancellationToken cancellationToken)
    {
        /// <summary>
        /// Files gets an entry for every file and archive entry, while Documents, Passages and
        /// Texts grow only for those that end Ready.
        /// </summary>
        internal readonly List<ProjectDocument> Documents = [];
        internal readonly List<SourcePassage> Passages = [];
        internal readonly List<ProjectFile> Files = [];
        internal readonly List<ProjectScanIssue> PreparationIssues = [];
        /// <summary>
        /// Texts and ArchiveEntries are keyed by document id, not by path.
        /// </summary>
        internal readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal);
        internal readonly Dictionary<string, ArchiveStoredEntry> ArchiveEntries = new(StringComparer.Ordinal);

        internal void AddFile(FileInfo file, string relative, (string Path, FileInfo File)? transcript, IReadOnlyDictionary<string, ArchiveSnapshot> archives)
        {
            var id = IdFor(relative);
            var extension = file.Extension.ToLowerInvariant();
            // Refresh makes Exists, Length and the write time current rather than the values
            // cached when the file was listed.
            file.Refresh();
            DateTime? written = file.Exists ? file.LastWriteTimeUtc : null;
            // Every status entry for this file shares the same id, path, size, write time and
            // transcript path; only hash, status and reasons differ.
            ProjectFile Entry(string? sha, ProjectFileStatus status, string reason, string? textStatus = null) =>
                new(id, relative, extension, file.Exists ? file.Length : null, written, sha, status, reason, transcript?.Path, textStatus);
            // Links are recorded and skipped before any read, so their target is never opened.
            if (IsReparsePoint(file)) { Files.Add(Entry(null, ProjectFileStatus.SkippedLink, "Odkaz na iné umiestnenie sa nenačítava.")); return; }
            if (file.Length > MaxDocumentBytes) { Files.Add(Entry(null, ProjectFileStatus.Oversized, "Súbor prekračuje limit 50 MB.")); return; }
            byte[] bytes;
            try { bytes = ReadBounded(file.FullName, cancellationToken); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                Files.Add(Entry(null, ProjectFileStatus.Unreadable, "Súbor sa nedá načítať."));
                return;
            }
            var sha = Hash(bytes);
            // An archive's entries are used only when a snapshot exists for this path with the
            // same hash; otherwise the snapshot belongs to other bytes and the archive waits.
            if (extension is ".zip" or ".asice")
            {
                // The archive itself waits as a container; its stored entries become documents.
                if (!archives.TryGetValue(relative, out var archive) || archive.Sha256 != sha)
                {
                    Files.Add(Entry(sha, ProjectFileStatus.PendingExtraction, "Archív ešte nebol rozbalený.", "ArchivePending"));
                    return;
                }
                // The archive itself stays PendingExtraction even when ready; its text status
                // tells ArchiveReady from ArchiveFailed, and entries of a failed snapshot are
                // still read.
                Files.Add(archive.Success
                    ? Entry(sha, ProjectFileStatus.PendingExtraction, "Obsah archívu je spracovaný ako samostatné dokumenty.", "ArchiveReady")
                    : Entry(sha, ProjectFileStatus.PendingExtraction, archive.Error ?? "Spracovanie archívu zlyhalo.", "ArchiveFailed"));
                foreach (var entry in archive.Entries.OrderBy(entry => entry.Name, StringComparer.Ordinal))
                {
                    // "a/b.zip/c.pdf" gets its id from this path, so it never collides with a
                    // loose file's id.
                    var entryPath = relative + "/" + entry.Name;
                    var entryId = IdFor(entryPath);
                    var entryExtension = Path.GetExtension(entry.Name).ToLowerInvariant();
                    ProjectFile EntryFile(string? entrySha, ProjectFileStatus status, string reason, string? textStatus = null) =>
                        new(entryId, entryPath, entryExtension, entry.Size, written, entrySha, status, reason, null, textStatus, null, id, entry.Name, true);
                    try
                    {
                        var content = ProjectInitializer.ReadBlob(paths, entry, cancellationToken);
                        // Recorded before AddContent, so an entry that reads but yields no
                        // document still keeps its stored entry.
                        ArchiveEntries[entryId] = entry;
                        AddContent(entryId, entryPath, entryExtension, content, Hash(content), null, EntryFile);
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
                    {
                        // One unreadable entry is recorded and the loop goes on with the rest.
                        Files.Add(EntryFile(null, ProjectFileStatus.Unreadable, "Položku archívu sa nepodarilo načítať."));
                    }
                }
                return;
            }
            string? transcriptText = null;
            if (transcript is { } pair)
            {
                // If the transcript can't be read or decoded, it stays null and the original's own
                // content is used instead.
                try { transcriptText = Decode(ReadBounded(pair.File.FullName, cancellationToken)); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or DecoderFallbackException) { }
            }
            AddContent(id, relative, extension, bytes, sha, transcriptText, Entry);
        }

        /// <summary>
        /// The text source is chosen in order: transcript, plain text, supported extraction; any
        /// other format is NotSupported.
        /// </summary>
        private void AddContent(string id, string relative, string extension, byte[] bytes, string sha, string? transcriptText,
            Func<string?, ProjectFileStatus, string, string?, ProjectFile> entry)
        {
            string text;
            string reason = "";
            string? textStatus = null;
            if (transcriptText is not null)
            {
                // A transcript replaces the original's text whatever its format, and it is never
                // extracted or cached.
                text = transcriptText;
                textStatus = "Transcript";
                reason = "Text pochádza z prepisu ESS.";
            }
            else if (DocumentExtractor.IsPlainText(extension))
            {
                try { text = Decode(bytes); }
                catch (DecoderFallbackException)
                {
                    // Decode failed, so the bytes are not valid text in the accepted encodings and
                    // the file is kept as InvalidText without a document.
                    Files.Add(entry(sha, ProjectFileStatus.InvalidText, "Text nie je v kódovaní UTF-8 ani v Unicode s označením BOM.", null));
                    return;
                }
            }
            else if (DocumentExtractor.Supports(extension))
            {
                // The cache is looked up by the file's bytes and extension, so identical content
                // hits the same entry wherever it lies.
                if (!ExtractionCache.TryRead(paths, bytes, extension, out var result, cancellationToken))
                {
                    if (!extract)
                    {
                        Files.Add(entry(sha, ProjectFileStatus.PendingExtraction, "Dokument čaká na prípravu textu.", null));
                        return;
                    }
                    result = DocumentExtractor.Extract(bytes, extension);
                    // Failed results are not cached, so they are extracted again on a later open;
                    // every other status is written.
                    if (result.Status is not DocumentExtractionStatus.Failed) ExtractionCache.Write(paths, bytes, extension, result);
                }
                textStatus = result!.Status.ToString();
                reason = string.Join(" ", result.Warnings);
                // Any non-Success status adds a preparation issue, with a fallback message when
                // there are no warnings.
                if (result.Status is not DocumentExtractionStatus.Success)
                    PreparationIssues.Add(new ProjectScanIssue(relative, reason.Length > 0 ? reason : "Text dokumentu je neúplný."));
                // Other non-Success statuses keep their text and go on to splitting; text that
                // yields no passages ends as EmptyText.
                if (result.Status is DocumentExtractionStatus.Failed or DocumentExtractionStatus.Unsupported)
                {
                    Files.Add(entry(sha, result.Status == DocumentExtractionStatus.Failed ? ProjectFileStatus.Failed : ProjectFileStatus.NotSupported, reason, textStatus));
                    return;
                }
                text = result.Text;
            }
            else
            {
                Files.Add(entry(sha, ProjectFileStatus.NotSupported, "Tento formát sa automaticky nespracúva.", null));
                return;
            }
            // The line count comes back through the out parameter and is stored with the document.
            var passages = Split(id, relative, sha, text, out int lineCount, null, cancellationToken);
            if (passages.Count == 0)
            {
                Files.Add(entry(sha, ProjectFileStatus.EmptyText, "Dokument neobsahuje čitateľný text.", textStatus));
                return;
            }
            // Only this path adds a document, its passages and its text; every earlier return
            // records a file entry alone.
            Files.Add(entry(sha, ProjectFileStatus.Ready, reason, textStatus));
            Documents.Add(new ProjectDocument(id, relative, sha, lineCount));
            Passages.AddRange(passages);
            Texts[id] = text;
        }

        /// <summary>"d-" and the SHA-256 of the relative path: stable while the file keeps its place.</summary>
        private static string IdFor(string relative) => "d-" + Hash(Encoding.UTF8.GetBytes(relative));
    }
}
