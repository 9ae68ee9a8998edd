/*
 * Turns a case folder into searchable text passages and serves lookups and ranked search over
 * them. Folder scanning collects candidate files, treating confirmed electronic-filing folders
 * specially and recording unreadable or redirected folders as scan issues. Each prepared
 * document's text is split into passages of consecutive lines, each with an identifier derived
 * from the document, its hash and the line span. The constructor builds lookup tables and, when
 * requested, a term index. Search ranks passages against that index with BM25. The open overloads
 * differ only in the extraction and indexing flags they pass to OpenCore; an instance opened
 * without the index rejects Search and Metadata.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

internal sealed partial class TxtProject
{
    /// <summary>
    /// Reserved folder name: ValidateRoot rejects any project path that has a folder with this name
    /// on it, and CollectFiles never descends into a child with this name; both comparisons ignore
    /// case.
    /// </summary>
    internal const string StateDirectoryName = ".torveto";
    private readonly IReadOnlyDictionary<string, string> _texts;
    private readonly IReadOnlyDictionary<string, ArchiveStoredEntry> _archiveEntries;
    private readonly EssMetadataResult _metadata;
    /// <summary>
    /// Split caps a multi-line passage at this many characters, counting the '\n' joins; a single
    /// longer line is cut into chunks of this size.
    /// </summary>
    private const int MaxPassageCharacters = 1600;
    private const int MaxPassageLines = 24;
    /// <summary>
    /// Read limit of 50 MiB, enforced by ReadBounded both before and during the read.
    /// </summary>
    private const int MaxDocumentBytes = 50 * 1024 * 1024;
    /// <summary>
    /// Throws on invalid bytes instead of substituting. Because it emits an identifier, its
    /// Preamble is the UTF-8 byte order mark, which is how Decode detects it in BomEncodings.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: true, throwOnInvalidBytes: true);
    /// <summary>
    /// Order matters: the UTF-32 little-endian preamble begins with the UTF-16 little-endian
    /// preamble, so the UTF-32 entries must be tried first or such files would be decoded as
    /// UTF-16.
    /// </summary>
    private static readonly System.Text.Encoding[] BomEncodings =
    [
        new System.Text.UTF32Encoding(bigEndian: false, byteOrderMark: true, throwOnInvalidCharacters: true),
        new System.Text.UTF32Encoding(bigEndian: true, byteOrderMark: true, throwOnInvalidCharacters: true),
        new System.Text.UnicodeEncoding(bigEndian: false, byteOrderMark: true, throwOnInvalidBytes: true),
        new System.Text.UnicodeEncoding(bigEndian: true, byteOrderMark: true, throwOnInvalidBytes: true),
        StrictUtf8
    ];
    /// <summary>
    /// A token is a run of Unicode letters or decimal digits; everything else separates tokens.
    /// </summary>
    private static readonly Regex WordPattern = new("[\\p{L}\\p{Nd}]+", RegexOptions.CultureInvariant);
    private readonly Dictionary<string, IReadOnlyList<SourcePassage>> _byDocument = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SourcePassage> _byPassage = new(StringComparer.Ordinal);
    /// <summary>
    /// Counts how many indexed passages contain each term at least once, not how many times the
    /// term occurs in total.
    /// </summary>
    private readonly Dictionary<string, int> _documentFrequency = new(StringComparer.Ordinal);
    private readonly List<IndexedPassage> _indexed = [];
    /// <summary>
    /// Average passage length in tokens, used by Search when it scores the whole unfiltered corpus.
    /// </summary>
    private readonly double _averageLength;
    private readonly bool _hasSearchIndex;
    internal IReadOnlyList<ProjectScanIssue> PreparationIssues { get; private init; } = [];
    internal IReadOnlyDictionary<string, EssFilingDate> EssFilingDates { get; private init; } = new Dictionary<string, EssFilingDate>();

    /// <summary>
    /// Builds the lookup tables. When buildSearchIndex is false, it still fills the per-document
    /// and per-passage maps, so reads work but the term index stays empty.
    /// </summary>
    private TxtProject(
        List<ProjectDocument> documents,
        List<SourcePassage> passages,
        List<ProjectFile> files,
        List<ProjectScanIssue> scanIssues,
        IReadOnlyDictionary<string, string> texts,
        ProjectPaths paths,
        IReadOnlyDictionary<string, ArchiveStoredEntry> archiveEntries,
        EssMetadataResult metadata,
        bool buildSearchIndex)
    {
        Documents = documents.AsReadOnly();
        _texts = texts;
        Paths = paths;
        _archiveEntries = archiveEntries;
        _metadata = metadata;
        _hasSearchIndex = buildSearchIndex;
        Files = files.AsReadOnly();
        ScanIssues = scanIssues.AsReadOnly();
        // Merges files that were not accepted as documents with folder-level scan issues into one
        // ordinally sorted list of "path — reason" lines.
        SkippedFiles = files
            .Where(file => file.Status is not (ProjectFileStatus.RecognizedDocument or ProjectFileStatus.UnchangedDocument))
            .Select(file => file.RelativePath + " — " + file.Reason)
            .Concat(scanIssues.Select(issue => issue.RelativePath + " — " + issue.Reason))
            .Order(StringComparer.Ordinal)
            .ToArray();
        foreach (var group in passages.GroupBy(passage => passage.DocumentId))
        {
            // Grouping keeps the order of the input list, so a document's passages stay in the
            // order Split produced them.
            _byDocument.Add(group.Key, Array.AsReadOnly(group.ToArray()));
        }
        foreach (var passage in passages)
        {
            // Dictionary.Add throws on a repeated passage identifier, so a collision fails the
            // whole open rather than hiding a passage.
            _byPassage.Add(passage.Id, passage);
            if (!buildSearchIndex)
            {
                continue;
            }
            // Term counts per passage. Each distinct term raises the document frequency by one,
            // whatever its count in the passage.
            var terms = Tokenize(passage.Text).CountBy(term => term).ToDictionary(StringComparer.Ordinal);
            foreach (var term in terms.Keys)
            {
                _documentFrequency[term] = _documentFrequency.GetValueOrDefault(term) + 1;
            }
            _indexed.Add(new IndexedPassage(passage, terms, terms.Values.Sum()));
        }
        // Falls back to 1 for an empty index and never goes below 1, so Score's division by the
        // average length cannot divide by zero.
        _averageLength = _indexed.Count == 0 ? 1 : Math.Max(1, _indexed.Average(item => item.Length));
    }

    public IReadOnlyList<ProjectDocument> Documents { get; }
    internal ProjectPaths Paths { get; }
    public IReadOnlyList<string> SkippedFiles { get; }
    public IReadOnlyList<ProjectFile> Files { get; }
    public IReadOnlyList<ProjectScanIssue> ScanIssues { get; }
    internal bool PreparedOnly { get; private init; }
    internal EssMetadataResult Metadata
    {
        // Guarded by the search-index flag, so instances opened only for checking sources cannot
        // reach metadata.
        get => _hasSearchIndex
            ? _metadata
            : throw new InvalidOperationException("Projekt bol načítaný iba na kontrolu zdrojov, nie na prácu s metadátami.");
    }
    public int PassageCount => _byPassage.Count;

    /// <summary>
    /// Resolves the folder to a full path and walks from it up to the filesystem root. It throws if
    /// the folder is missing, if any folder on that chain has the reserved state name, or if any of
    /// them is a reparse point.
    /// </summary>
    public static DirectoryInfo ValidateRoot(string folder)
    {
        var root = new DirectoryInfo(Path.GetFullPath(folder));
        if (!root.Exists)
        {
            throw new DirectoryNotFoundException("Priečinok neexistuje: " + root.FullName);
        }
        for (DirectoryInfo? current = root; current != null; current = current.Parent)
        {
            if (current.Name.Equals(StateDirectoryName, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Systémový priečinok .torveto je vyhradený pre pamäť projektu.");
            }
            if (IsReparsePoint(current))
            {
                throw new IOException("Cesta k projektu obsahuje presmerovanie: " + current.FullName);
            }
        }
        return root;
    }

    public static TxtProject Open(string folder)
    {
        return Open(ProjectPaths.InSource(folder));
    }
    public static TxtProject Open(ProjectPaths paths)
    {
        return OpenCore(paths, extract: true, onlyFiles: null, buildSearchIndex: true);
    }
    internal static TxtProject OpenPrepared(ProjectPaths paths, CancellationToken cancellationToken = default)
    {
        // The prepared project is worked on (search, metadata), so it gets the search index.
        return OpenCore(paths, extract: true, onlyFiles: null, cancellationToken, buildSearchIndex: true, preparedOnly: true);
    }
    internal static TxtProject OpenPreparedForValidation(ProjectPaths paths, CancellationToken cancellationToken = default)
    {
        return OpenCore(paths, extract: false, onlyFiles: null, cancellationToken, buildSearchIndex: false);
    }
    internal static TxtProject Prepare(
        ProjectPaths paths,
        CancellationToken cancellationToken = default,
        Action<DocumentPreparationProgress>? progress = null) =>
        OpenCore(paths, extract: true, onlyFiles: null, cancellationToken, buildSearchIndex: true, explicitPreparation: true, progress);
    internal static TxtProject OpenEssCase(
        string folder,
        string workbookRelativePath,
        IReadOnlyList<string> originals,
        CancellationToken cancellationToken = default)
    {
        return OpenCore(ProjectPaths.InSource(folder), extract: true, new EssCaseSource(workbookRelativePath, originals), cancellationToken, buildSearchIndex: true);
    }
    internal static TxtProject OpenForValidation(ProjectPaths paths)
    {
        return OpenCore(paths, extract: false, onlyFiles: null, buildSearchIndex: true);
    }
    private sealed record EssCaseSource(string Workbook, IReadOnlyList<string> Originals);
    /// <summary>
    /// Builds the file list for an ESS case from explicit names rather than a folder walk. Any
    /// unusable entry in the list rejects the whole list, while entries whose file is missing or is
    /// a reparse point are skipped silently.
    /// </summary>
    private static List<FileInfo> CollectEssOriginals(DirectoryInfo root, IReadOnlyList<string> originals)
    {
        var result = new List<FileInfo>();
        var transcriptDirectory = new DirectoryInfo(Path.Combine(root.FullName, "TXT"));
        bool hasTranscriptDirectory = transcriptDirectory.Exists && !IsReparsePoint(transcriptDirectory);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string relative in originals)
        {
            // Each entry must be a single plain name in the root: no separators, colon or NUL, not
            // "." or "..", no trailing dot or space. Duplicates are detected ignoring case.
            if (string.IsNullOrEmpty(relative)
                || relative is "." or ".."
                || relative.IndexOfAny(['/', '\\', ':', '\0']) >= 0
                || relative.EndsWith('.')
                || relative.EndsWith(' ')
                || !seen.Add(relative))
            {
                throw new InvalidDataException("Zoznam listín ESS obsahuje nejednoznačnú cestu.");
            }
            var source = new FileInfo(Path.Combine(root.FullName, relative));
            if (!source.Exists || IsReparsePoint(source))
            {
                continue;
            }
            result.Add(source);
            // Only PDF and Word originals get a transcript lookup, and only when a TXT folder
            // exists that is not a reparse point; the extension check ignores case.
            if (!hasTranscriptDirectory || source.Extension.ToLowerInvariant() is not (".pdf" or ".docx" or ".doc"))
            {
                continue;
            }
            // The transcript name is the full original name plus ".txt", so "navrh.pdf" pairs with
            // "TXT/navrh.pdf.txt".
            var transcript = new FileInfo(Path.Combine(transcriptDirectory.FullName, relative + ".txt"));
            if (transcript.Exists && !IsReparsePoint(transcript))
            {
                result.Add(transcript);
            }
        }
        return result;
    }

    /// <summary>
    /// Looks up the stored archive entry for a document and returns its bytes through
    /// ProjectInitializer.ReadBlob; an unknown identifier throws.
    /// </summary>
    internal byte[] ReadOriginal(string documentId)
    {
        if (!_archiveEntries.TryGetValue(documentId, out var entry))
        {
            throw new KeyNotFoundException("Neznáma položka archívu.");
        }
        return ProjectInitializer.ReadBlob(Paths, entry);
    }

    public IReadOnlyList<SourcePassage> ReadDocument(string documentId)
    {
        if (!_byDocument.TryGetValue(documentId, out var passages))
        {
            throw new KeyNotFoundException("Neznámy dokument: " + documentId);
        }
        return passages;
    }

    internal string ReadFullText(string documentId)
    {
        if (!_texts.TryGetValue(documentId, out var text))
        {
            throw new KeyNotFoundException("Neznámy dokument: " + documentId);
        }
        return text;
    }

    /// <summary>
    /// Recomputes the passages from the stored full text, this time recording each passage's raw
    /// character range in that text. It throws if the recomputed passages differ from the loaded
    /// ones, so the returned ranges always describe the passages the caller sees.
    /// </summary>
    internal IReadOnlyDictionary<string, (int Start, int Length)> ReadRawPassageRanges(
        string documentId,
        CancellationToken cancellationToken)
    {
        // SingleOrDefault also throws if two documents share the identifier.
        var document = Documents.SingleOrDefault(value => value.Id == documentId)
            ?? throw new KeyNotFoundException("Neznámy dokument: " + documentId);
        var ranges = new Dictionary<string, (int Start, int Length)>(StringComparer.Ordinal);
        var derived = Split(
            documentId,
            document.RelativePath,
            document.Sha256,
            ReadFullText(documentId),
            out _,
            ranges,
            cancellationToken);
        var expected = ReadDocument(documentId);
        // Compared element by element using SourcePassage's own equality.
        if (!derived.SequenceEqual(expected))
        {
            throw new IOException("Pasáže nezodpovedajú pripravenému textu.");
        }
        return ranges;
    }

    public SourcePassage GetPassage(string passageId)
    {
        if (!_byPassage.TryGetValue(passageId, out var passage))
        {
            throw new KeyNotFoundException("Neznáma pasáž: " + passageId);
        }
        return passage;
    }

    /// <summary>
    /// BM25 ranking over the indexed passages. It returns at most top passages with a positive
    /// score, best first. Without includedDocumentIds it uses the statistics cached at
    /// construction; a filter or file-name matching makes it recompute them over the reduced or
    /// retokenized corpus. linkedDocuments keeps one passage per document; linkedDocumentsRequired
    /// also matches the query against each document's file name.
    /// </summary>
    public IReadOnlyList<SourcePassage> Search(
        string query,
        int top,
        string? excludeDocumentId = null,
        IReadOnlySet<string>? includedDocumentIds = null,
        bool linkedDocuments = false,
        bool linkedDocumentsRequired = false)
    {
        if (!_hasSearchIndex)
        {
            throw new InvalidOperationException(
                "Projekt bol načítaný iba na kontrolu zdrojov, nie na vyhľadávanie.");
        }
        if (top <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(top));
        }
        // The excluded document is removed here only when a filter is given. Otherwise it is
        // dropped later at ranking, so its passages still count toward the cached frequencies and
        // average length.
        IReadOnlyList<IndexedPassage> corpus = includedDocumentIds is null
            ? _indexed
            : _indexed.Where(item =>
                item.Passage.DocumentId != excludeDocumentId
                && includedDocumentIds.Contains(item.Passage.DocumentId)).ToArray();
        if (corpus.Count == 0)
        {
            return [];
        }
        if (linkedDocumentsRequired)
        {
            corpus = corpus
                .Select(item =>
                {
                    // Appends the file name without its extension to the passage text, so a query
                    // can match a passage through its document's name. The file-name tokens also
                    // count toward the passage length.
                    var fileTerms = Tokenize(item.Passage.Text + " "
                            + Path.GetFileNameWithoutExtension(item.Passage.RelativePath))
                        .CountBy(term => term)
                        .ToDictionary(StringComparer.Ordinal);
                    return item with { Terms = fileTerms, Length = fileTerms.Values.Sum() };
                })
                .ToArray();
        }
        bool useCachedStats = includedDocumentIds is null && !linkedDocumentsRequired;
        var averageLength = useCachedStats
            ? _averageLength
            : Math.Max(1, corpus.Average(item => item.Length));
        var terms = Tokenize(query).Distinct(StringComparer.Ordinal)
            .Select(term => (Term: term, Count: useCachedStats
                ? _documentFrequency.GetValueOrDefault(term)
                : corpus.Count(item => item.Terms.ContainsKey(term))))
            .Where(term => term.Count > 0)
            .Select(term => (term.Term, Weight: Math.Log(1 + (corpus.Count - term.Count + 0.5) / (term.Count + 0.5))))
            .ToArray();
        // A query with no known terms returns nothing rather than an arbitrary ordering.
        if (terms.Length == 0)
        {
            return [];
        }
        const double k1 = 1.2;
        const double b = 0.75;
        IEnumerable<SourcePassage> ranked = corpus.Where(item => item.Passage.DocumentId != excludeDocumentId)
            .Select(item => (item.Passage, Score: Score(item)))
            .Where(item => item.Score > 0)
            .OrderByDescending(item => item.Score)
            .Select(item => item.Passage);
        if (linkedDocuments)
        {
            // DistinctBy keeps the first passage seen per document, which after sorting is that
            // document's best-scoring one.
            ranked = ranked.DistinctBy(passage => passage.DocumentId, StringComparer.Ordinal);
        }
        return ranked.Take(top).ToArray();

        double Score(IndexedPassage item)
        {
            // Length normalisation: a passage of exactly average length gives 1.2 × (1 − 0.75 +
            // 0.75) = 1.2. Longer passages get a larger value and so a smaller score.
            double length = k1 * (1 - b + b * item.Length / averageLength);
            double total = 0;
            foreach (var (term, weight) in terms)
            {
                if (item.Terms.TryGetValue(term, out int occurrences))
                {
                    // Saturating term frequency. With 3 occurrences at average length the term
                    // adds weight × 3 × 2.2 / 4.2 ≈ 1.57 × weight, so repeats add less and less.
                    total += weight * occurrences * (k1 + 1) / (occurrences + length);
                }
            }
            return total;
        }
    }

    private sealed record IndexedPassage(SourcePassage Passage, Dictionary<string, int> Terms, int Length);

    /// <summary>
    /// Walks the tree depth-first with an explicit stack, so deep trees cannot overflow the call
    /// stack. It returns every file found and reports skipped or unreadable folders through issues.
    /// An error affects only the folder where it occurs, and files already listed from that folder
    /// stay in the result.
    /// </summary>
    private static List<FileInfo> CollectFiles(
        DirectoryInfo root,
        List<ProjectScanIssue> issues,
        out HashSet<string> essFolders,
        CancellationToken cancellationToken = default)
    {
        // Matches folder paths ignoring case on Windows and exactly elsewhere.
        essFolders = new(System.OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal);
        var files = new List<FileInfo>();
        var stack = new Stack<DirectoryInfo>();
        stack.Push(root);
        while (stack.TryPop(out var directory))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Refresh reloads the attributes before the reparse check, so the check does not
                // rely on state cached when the entry was enumerated.
                directory.Refresh();
                if (IsReparsePoint(directory))
                {
                    // The root itself passes through this check too, so a redirected root yields
                    // an issue and no files.
                    issues.Add(new ProjectScanIssue(RelativePath(root, directory), "Presmerovaný priečinok; obsah nebol načítaný."));
                    continue;
                }
                var essFolder = EssFolderClassifier.Inspect(directory);
                if (essFolder.Kind == EssFolderKind.Confirmed)
                {
                    essFolders.Add(directory.FullName);
                }
                else if (essFolder.Kind == EssFolderKind.Ambiguous)
                {
                    issues.Add(new ProjectScanIssue(RelativePath(root, directory), "Možný systémový priečinok ESS sa nepodarilo jednoznačne overiť; jeho súbory zostávajú viditeľné."));
                }
                foreach (var item in directory.EnumerateFileSystemInfos())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Never descends into the state folder. Inside a confirmed ESS folder it also
                    // skips a child named "zoznam"; both names are matched ignoring case.
                    if (item is DirectoryInfo child && !child.Name.Equals(StateDirectoryName, StringComparison.OrdinalIgnoreCase)
                        && (essFolder.Kind != EssFolderKind.Confirmed
                            || !child.Name.Equals("zoznam", StringComparison.OrdinalIgnoreCase)))
                    {
                        stack.Push(child);
                    }
                    else if (item is FileInfo file)
                    {
                        files.Add(file);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                issues.Add(new ProjectScanIssue(RelativePath(root, directory), "Priečinok sa nedá načítať; zoznam súborov môže byť neúplný."));
            }
        }
        return files;
    }

    /// <summary>
    /// True when any ancestor folder named TXT, in any case, sits directly inside a confirmed ESS
    /// folder. For example, ess/TXT/sub/a.txt matches once the walk reaches TXT, whose parent is
    /// ess.
    /// </summary>
    private static bool IsEssTextFile(FileInfo file, IReadOnlySet<string> essFolders)
    {
        DirectoryInfo? directory = file.Directory;
        while (directory?.Parent is DirectoryInfo grandparent)
        {
            if (directory.Name.Equals("TXT", StringComparison.OrdinalIgnoreCase)
                && essFolders.Contains(grandparent.FullName))
            {
                return true;
            }
            directory = grandparent;
        }
        return false;
    }

    private static bool IsReparsePoint(FileSystemInfo item)
    {
        return item.Attributes.HasFlag(FileAttributes.ReparsePoint);
    }

    private static string RelativePath(DirectoryInfo root, FileSystemInfo item)
    {
        return Path.GetRelativePath(root.FullName, item.FullName).Replace(Path.DirectorySeparatorChar, '/');
    }

    /// <summary>
    /// Picks a decoding by byte order mark and strips the mark; without one the bytes must be valid
    /// UTF-8. Invalid bytes under the chosen decoding throw instead of producing replacement
    /// characters.
    /// </summary>
    private static string Decode(ReadOnlySpan<byte> bytes)
    {
        foreach (var candidate in BomEncodings)
        {
            if (bytes.StartsWith(candidate.Preamble))
            {
                return candidate.GetString(bytes[candidate.Preamble.Length..]);
            }
        }
        return StrictUtf8.GetString(bytes);
    }

    /// <summary>
    /// Reads the whole file into memory under the size limit. It checks the reported length first
    /// and the running total per 64 KiB chunk, so a file that grows while being read still fails.
    /// The upfront check also keeps the int cast within range.
    /// </summary>
    private static byte[] ReadBounded(string path, CancellationToken cancellationToken = default)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length > MaxDocumentBytes)
        {
            throw new InvalidDataException("Súbor prekračuje povolenú veľkosť.");
        }
        using var stream = new MemoryStream((int)input.Length);
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (stream.Length + read > MaxDocumentBytes)
            {
                throw new InvalidDataException("Súbor prekračuje povolenú veľkosť.");
            }
            stream.Write(buffer, 0, read);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Groups consecutive lines into passages of at most the character and line limits, joining
    /// them with '\n'. Line numbers are 1-based, and whitespace-only passages are dropped but still
    /// use up line numbers. An empty text gives no passages and a line count of 0.
    /// </summary>
    private static List<SourcePassage> Split(
        string documentId,
        string relativePath,
        string sha,
        string text,
        out int lineCount,
        Dictionary<string, (int Start, int Length)>? rawRanges = null,
        CancellationToken cancellationToken = default)
    {
        var passages = new List<SourcePassage>();
        var buffer = new System.Text.StringBuilder(MaxPassageCharacters);
        // Zero means no passage is open, since real line numbers start at 1.
        int startLine = 0;
        int firstRawStart = 0, firstRawLength = 0;
        using var reader = new StringReader(text);
        int line = 0;
        int rawPosition = 0;
        // Closes the open passage so that it ends at endLine, then resets it. Calling it with
        // nothing open does nothing.
        void Flush(int endLine)
        {
            if (startLine == 0)
            {
                return;
            }
            StoreRange(startLine, endLine, 0, buffer.ToString(), firstRawStart, firstRawLength);
            buffer.Clear();
            startLine = 0;
        }
        void StoreRange(
            int first,
            int last,
            int columnOffset,
            string content,
            int rawStart,
            int rawLength)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return;
            }
            // The identifier depends only on the document, its hash, the line span and the column
            // offset. It is therefore stable across reopens while the content hash is unchanged,
            // and chunks of one long line differ by offset.
            string key = FormattableString.Invariant($"v1:{documentId}:{sha}:{first}:{last}:{columnOffset}");
            string id = "p-" + Hash(StrictUtf8.GetBytes(key));
            passages.Add(new SourcePassage(id, documentId, relativePath, first, last, content));
            // Dictionary.Add throws if two passages produce the same identifier.
            rawRanges?.Add(id, (rawStart, rawLength));
        }
        while (reader.ReadLine() is string value)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int lineStart = rawPosition;
            int terminatorStart = lineStart + value.Length;
            // StringReader.ReadLine drops the terminator, so the raw position is advanced past it:
            // two characters for CRLF, one for a lone CR or LF, none at the end of the text.
            rawPosition = terminatorStart == text.Length
                ? terminatorStart
                : terminatorStart + (text[terminatorStart] == '\r'
                    && terminatorStart + 1 < text.Length
                    && text[terminatorStart + 1] == '\n'
                        ? 2 : 1);
            line++;
            // A line longer than the limit first closes the open passage at the previous line. It
            // is then stored as its own chunks, all on this line number. For example, 3300
            // characters give chunks at offsets 0, 1600 and 3200 of lengths 1600, 1600 and 100.
            if (value.Length > MaxPassageCharacters)
            {
                Flush(line - 1);
                for (int offset = 0; offset < value.Length;)
                {
                    int length = Math.Min(MaxPassageCharacters, value.Length - offset);
                    // Shortens the chunk by one when it would end on a high surrogate, so a
                    // surrogate pair is never split across chunks.
                    if (offset + length < value.Length
                        && char.IsHighSurrogate(value[offset + length - 1]))
                    {
                        length--;
                    }
                    StoreRange(
                        line, line,
                        offset,
                        value.Substring(offset, length),
                        lineStart + offset, length);
                    offset += length;
                }
                continue;
            }
            if (startLine != 0 && (buffer.Length + 1 + value.Length > MaxPassageCharacters
                || line - startLine >= MaxPassageLines))
            {
                Flush(line - 1);
            }
            if (startLine == 0)
            {
                startLine = line;
                firstRawStart = lineStart;
                firstRawLength = 0;
            }
            else
            {
                buffer.Append('\n');
            }
            buffer.Append(value);
            // The raw length runs from the passage's first line start to the end of its current
            // last line, without that line's terminator. Original CRLF pairs stay inside it, so
            // "ab\r\ncd" gives content "ab\ncd" of 5 characters but a raw length of 6.
            firstRawLength = terminatorStart - firstRawStart;
        }
        Flush(line);
        lineCount = line;
        return passages;
    }

    /// <summary>
    /// Decomposes the text, removes combining marks and lowercases it invariantly, then extracts
    /// letter and digit runs. So "Súd č. 12" yields "sud", "c" and "12", and accented and plain
    /// spellings match each other.
    /// </summary>
    internal static IEnumerable<string> Tokenize(string text)
    {
        var decomposed = new System.Text.StringBuilder(text.Length);
        foreach (var rune in text.Normalize(System.Text.NormalizationForm.FormD).EnumerateRunes())
        {
            var category = System.Text.Rune.GetUnicodeCategory(rune);
            if (category is not (UnicodeCategory.NonSpacingMark
                or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark))
            {
                decomposed.Append(System.Text.Rune.ToLowerInvariant(rune));
            }
        }
        return WordPattern.Matches(decomposed.ToString())
            .Select(match => match.Value);
    }

    /// <summary>
    /// Lowercase hex of the SHA-256 digest; used here to build passage identifiers.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}
