internal static partial class ResearchWorkflow
{
    /// <summary>
    /// Collects up to limit chat findings for one document from three stored sources: the
    /// whole-document profile, the section checkpoints and the passage profile. Each source is read
    /// through RejectMissingProfileEvidence.
    /// </summary>
    private static IEnumerable<ResearchChatFinding> ReadVerifiedDocumentFindings(
        TxtProject project, string projectId, ProjectDocument document, string text,
        string preparedHash, int limit, CancellationToken cancellationToken, Action warn)
    {
        IReadOnlyList<ResearchChatFinding> wholeFindings = RejectMissingProfileEvidence(
            () => CurrentWholeChatFindings(project.Paths, projectId, document, preparedHash, text));
        // Section checkpoints are read only when the whole-document profile gave no findings, so a
        // valid whole profile replaces them.
        IReadOnlyList<ResearchChatFinding> sectionFindings = wholeFindings.Count == 0
            ? RejectMissingProfileEvidence(() => CurrentSectionChatFindings(
                project.Paths, projectId, document, preparedHash, text, limit,
                cancellationToken, warn))
            : [];
        IReadOnlyList<ResearchChatFinding> passageFindings = RejectMissingProfileEvidence(
            () => CurrentPassageChatFindings(project, projectId, document, preparedHash, text,
                limit, cancellationToken));
        // The order is whole-profile findings first, then passage, then section. DistinctBy keeps
        // the first copy, so a whole-profile finding wins over an equal one from a later source.
        // The key is the finding text plus its sorted, de-duplicated (offset, quote length) pairs,
        // so the same citations in another order still count as duplicates.
        return wholeFindings.Concat(passageFindings).Concat(sectionFindings)
            .DistinctBy(finding => (finding.Text, string.Join(",", finding.Citations
                .Select(citation => (citation.StartOffset, citation.Quote.Length))
                .Distinct().Order())))
            .Take(limit);
    }

    /// <summary>
    /// Maps each passage id to its (start, length) range in the prepared text, as kept by the
    /// project.
    /// </summary>
    internal static IReadOnlyDictionary<string, (int Start, int Length)> LocateChatPassages(
        TxtProject project, string documentId, CancellationToken cancellationToken)
    {
        return project.ReadRawPassageRanges(documentId, cancellationToken);
    }

    /// <summary>
    /// Returns an empty list when there is no current whole summary or it is not local. Otherwise
    /// it throws rather than return a partial list.
    /// </summary>
    private static IReadOnlyList<ResearchChatFinding> CurrentWholeChatFindings(
        ProjectPaths paths, string projectId, ProjectDocument document,
        string preparedHash, string text)
    {
        WholeStoredSummary stored = ReadCurrentWhole(paths, projectId, document, preparedHash);
        if (stored is null || !IsLocalWholeSummary(stored)) return [];
        IReadOnlyList<WholeResearchFact>? facts = stored.Summary.Facts;
        // Every condition must hold. The stored path must equal the document's path exactly, the
        // model digest must pass ValidHash, facts must be non-null with at most 12 entries, and
        // every fact must still match the prepared text.
        if (string.Equals(stored.RelativePath, document.RelativePath, StringComparison.Ordinal) &&
            ValidHash(stored.Summary.ModelDigest) && facts is not null && facts.Count <= 12 &&
            !facts.Any(fact => !CurrentChatFact(fact, text)))
        {
            return facts
                .Select(fact => WholeChatFinding(document.Id, fact, "profile"))
                .ToArray();
        }
        // A stored profile that fails any check throws an IOException, so the caller cannot mix a
        // stale profile with fresh findings.
        throw new IOException("Uložený profil nemá platnú citáciu v pripravenom texte.");
    }

    /// <summary>
    /// A fact is current only if its text and quote are non-blank and within
    /// MaxWholeQuoteCharacters, and its quote occurs exactly at StartOffset. Its FirstLine and
    /// LastLine must also equal the prepared lines of the quote's first and last characters.
    /// </summary>
    private static bool CurrentChatFact(WholeResearchFact fact, string text)
    {
        return fact is not null && !string.IsNullOrWhiteSpace(fact.Text) &&
               fact.Text.Length <= MaxWholeQuoteCharacters &&
               fact.Quote is { Length: > 0 } quote &&
               quote.Length <= MaxWholeQuoteCharacters &&
               !string.IsNullOrWhiteSpace(quote) &&
               fact.StartOffset is { } start &&
               start >= 0 && start <= text.Length - quote.Length &&
               text.AsSpan(start, quote.Length).SequenceEqual(quote.AsSpan()) &&
               fact.FirstLine == PreparedLineAt(text.AsSpan(), start) &&
               fact.LastLine == PreparedLineAt(text.AsSpan(), start + quote.Length - 1);
    }

    /// <summary>
    /// Builds a single-citation finding. It reads StartOffset with the null-forgiving operator, so
    /// callers must pass facts whose offset is set. Whole facts have this checked by
    /// CurrentChatFact first.
    /// </summary>
    private static ResearchChatFinding WholeChatFinding(
        string documentId, WholeResearchFact fact, string kind, LocalResearchSection? section = null)
    {
        return new ResearchChatFinding(
            documentId, fact.Text, [new ResearchChatCitation(fact.Quote, fact.StartOffset!.Value)], kind,
            section?.Id, section?.FirstLine, section?.LastLine);
    }

    /// <summary>
    /// Scans every stored layout for this prepared revision and keeps the one whose accepted
    /// sections cover the most text bytes. It then takes facts from those sections in round-robin
    /// order.
    /// </summary>
    private static IReadOnlyList<ResearchChatFinding> CurrentSectionChatFindings(
        ProjectPaths paths, string projectId, ProjectDocument document,
        string preparedHash, string text, int limit,
        CancellationToken cancellationToken, Action warn)
    {
        // Returns no findings when the document has no section folder.
        string folder = DocumentDirectory(paths, document.Id, storageVersion: LocalSectionStorageVersion);
        if (!Directory.Exists(folder)) return [];
        string revisionPrefix = LocalSectionRevision(projectId, document, preparedHash);
        var best = new List<LocalSectionCheckpoint>();
        long bestBytes = 0;
        DateTime bestTime = DateTime.MinValue;
        // Only layouts named for the current revision prefix are considered, so layouts from older
        // prepared text are ignored.
        foreach (string file in Directory.EnumerateFiles(
                     folder, "layout-" + revisionPrefix + "-*.json", SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var layout = ReadSectionFile<LocalSectionLayout>(file);
                if (layout is null) continue;
                ValidateLocalSectionLayout(
                    file, layout, revisionPrefix, projectId, document, preparedHash, text);
                var accepted = new List<LocalSectionCheckpoint>();
                long bytes = 0;
                int line = 1;
                foreach (LocalResearchSection part in layout.Sections)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ReadOnlySpan<char> partText = text.AsSpan(part.Offset, part.Length);
                    int newlines = CountLocalSectionLineBreaks(partText);
                    int expectedLast = line + newlines - (partText[^1] is '\n' or '\r' ? 1 : 0);
                    if (part.FirstLine != line || part.LastLine != expectedLast)
                        throw new IOException(
                            "Uložená sekcia má neplatné riadky pripraveného textu.");
                    line += newlines;
                    try
                    {
                        // Sections with no checkpoint, or with a checkpoint that has no facts, are
                        // skipped. They add nothing to the layout's byte total.
                        LocalSectionCheckpoint? loaded = LoadLocalSectionCheckpoint(
                            folder, projectId, document, preparedHash, text, part);
                        if (loaded is null) continue;
                        // A checkpoint written for another layout is rejected, which drops this
                        // section and raises a warning.
                        if (loaded.LayoutId != layout.Id)
                            throw new IOException("Uložená sekcia nepatrí do plánu rešeršu.");
                        if (loaded.Summary.Facts.Count == 0) continue;
                        accepted.Add(loaded);
                        bytes += part.TextBytes;
                    }
                    catch (Exception error) when (IsChatEvidenceReadError(error))
                    {
                        warn();
                    }
                }
                // More covered bytes wins. On a tie, the newer layout by CreatedUtc wins.
                if (bytes > bestBytes || (bytes == bestBytes && layout.CreatedUtc > bestTime))
                {
                    best = accepted; bestBytes = bytes; bestTime = layout.CreatedUtc;
                }
            }
            catch (Exception error) when (IsChatEvidenceReadError(error))
            {
                warn();
            }
        }
        // When there are more checkpoints than limit, it picks limit of them spread evenly and
        // keeps the first and last, or only the first when limit is 1. With 10 checkpoints and
        // limit 4 the indices are 0, 3, 6 and 9.
        var selected = best.Count <= limit ? best : Enumerable.Range(0, limit)
            .Select(index => best[limit == 1 ? 0
                : (int)((long)index * (best.Count - 1) / (limit - 1))]).ToList();
        var findings = new List<ResearchChatFinding>();
        // Takes the first fact from each selected checkpoint, then the second, and so on, for at
        // most 12 rounds. Every section therefore gets represented before any section gives a
        // second fact.
        for (int factIndex = 0; factIndex < 12 && findings.Count < limit; factIndex++)
        {
            foreach (LocalSectionCheckpoint checkpoint in selected)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (factIndex < checkpoint.Summary.Facts.Count)
                    findings.Add(WholeChatFinding(document.Id, checkpoint.Summary.Facts[factIndex],
                        "section", checkpoint.Section));
                if (findings.Count == limit) break;
            }
        }
        return findings;
    }

    /// <summary>
    /// Resolves the facts of the stored v1 passage profile into citations with offsets in the
    /// prepared text. The profile is checked against a fresh partition of the document before it is
    /// used.
    /// </summary>
    private static IReadOnlyList<ResearchChatFinding> CurrentPassageChatFindings(
        TxtProject project, string projectId, ProjectDocument document,
        string preparedHash, string text, int limit, CancellationToken cancellationToken)
    {
        // The v1 profile file is keyed by project, source SHA-256 and prepared-text hash, so a
        // changed document or new preparation finds no file.
        StoredProfile? stored = ReadFile(FileFor(
            DocumentDirectory(project.Paths, document.Id, storageVersion: "v1"),
            projectId, document.Sha256, preparedHash));
        if (stored is null) return [];
        var parts = Partition(
            document, preparedHash, project.ReadDocument(document.Id), cancellationToken);
        ValidateStored(stored, projectId, new DocumentState(
            document, preparedHash, parts, [], Historical: false, Small: false));
        var ranges = LocateChatPassages(project, document.Id, cancellationToken);
        var findings = new List<ResearchChatFinding>();
        foreach (KnowledgeFact fact in stored.Parts.SelectMany(part => part.Points))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var citations = new List<ResearchChatCitation>();
            foreach (KnowledgeCitation citation in fact.Citations)
            {
                // Stored citation offsets are counted in line-break-normalized text. RawBoundary
                // converts them into offsets inside the raw passage range.
                var (start, length) = ranges[citation.PassageId];
                ReadOnlySpan<char> range = text.AsSpan(start, length);
                int citationStart = RawBoundary(range, citation.StartIndex);
                int citationEnd = citationStart + RawBoundary(
                    range[citationStart..], citation.Quote.Length);
                // An overlong quote stops work on this fact's citations. The count check below
                // then drops the fact.
                if (citationEnd - citationStart > MaxWholeQuoteCharacters) break;
                string quote = range[citationStart..citationEnd].ToString();
                // The raw slice is normalized back, with CRLF and lone CR turned into LF, before
                // comparing. A mismatch means the stored citation no longer fits the text, and it
                // throws.
                if (quote.Replace("\r\n", "\n").Replace('\r', '\n') != citation.Quote)
                    throw new IOException("Uložená citácia nezodpovedá pripravenému textu.");
                citations.Add(new ResearchChatCitation(
                    quote, start + citationStart));
            }
            // Only facts whose every citation resolved become findings. Distinct then drops
            // repeated citations.
            if (citations.Count == fact.Citations.Count)
            {
                findings.Add(new ResearchChatFinding(
                    document.Id, fact.Text, citations.Distinct().ToArray(), "profile"));
                if (findings.Count == limit) break;
            }
        }
        return findings;
    }

    /// <summary>
    /// Walks the raw text and counts a CRLF pair as one normalized character. For "a\r\nb" and 3
    /// normalized characters, the index goes 1, then 3, then 4, and it returns 4. A lone '\r'
    /// counts as one character.
    /// </summary>
    private static int RawBoundary(ReadOnlySpan<char> raw, int normalizedCharacters)
    {
        int index = 0;
        for (int i = 0; i < normalizedCharacters; i++)
            index += raw[index] == '\r' && index + 1 < raw.Length &&
                raw[index + 1] == '\n' ? 2 : 1;
        return index;
    }

    /// <summary>
    /// Only these exception types count as readable-evidence failures. Cancellation and other
    /// errors pass through to the caller.
    /// </summary>
    private static bool IsChatEvidenceReadError(Exception error)
    {
        return error is IOException or UnauthorizedAccessException or ArgumentException;
    }

    /// <summary>
    /// Builds the citation review list. For each candidate document id it decides whether the
    /// document needs review and with what status. It adds linked-note and saved-profile findings
    /// within one shared preview budget.
    /// </summary>
    internal static ResearchCitationReviewResult ReadCitationReview(
        ProjectPaths paths, string projectId, bool preferWhole, CancellationToken ct = default)
    {
        ValidateProfileProject(paths, projectId);
        TxtProject? project = null;
        // The prepared project is opened only when the source root exists. Without it, project
        // stays null, and the files and documents lookups are empty.
        if (Directory.Exists(paths.SourceRoot) &&
            ProjectMemory.OpenPreparedForValidation(paths, out project, ct).ProjectId != projectId)
        {
            throw new IOException("Identita pamäte sa nezhoduje s registrovaným projektom.");
        }
        var files = (project?.Files ?? []).ToDictionary(file => file.Id, StringComparer.Ordinal);
        var documents = (project?.Documents ?? []).ToDictionary(
            document => document.Id, StringComparer.Ordinal);
        var savedProfiles = SavedCitationProfileIds(paths).ToHashSet(StringComparer.Ordinal);
        // Unverified linked notes are grouped by document id. A lookup returns an empty sequence
        // for an id with no notes.
        var facts = UserKnowledge.ReadUnverifiedLinkedFacts(paths, project, projectId, ct)
            .ToLookup(fact => fact.Link.DocumentId, StringComparer.Ordinal);
        // Candidates are the union of indexed files, files awaiting preparation, documents with
        // saved profiles, and documents with unverified notes. Distinct ensures each id is handled
        // once.
        IEnumerable<string> ids = files.Values.Where(file => file.Status == ProjectFileStatus.Indexed
                || AwaitsCitationPreparation(file))
            .Select(file => file.Id)
            .Concat(savedProfiles)
            .Concat(facts.Select(group => group.Key))
            .Distinct(StringComparer.Ordinal);
        var reviewed = new List<ResearchCitationReviewItem>();
        var omitted = new List<ResearchCitationReviewItem>();
        int usableItems = 0;
        int omittedItems = 0;
        bool truncated = false;
        int previewBudget = CitationReviewPreviewCharacters;
        // Top-level ZIP or ASiC-E containers still awaiting preparation. Members listed under them
        // are not reported as missing.
        HashSet<string> archiveMembers = files.Values.Where(file => file.ParentId is null &&
                AwaitsCitationPreparation(file) &&
                file.Extension is ".zip" or ".asice")
            .Select(file => file.RelativePath).ToHashSet(StringComparer.Ordinal);
        foreach (string id in ids)
        {
            ct.ThrowIfCancellationRequested();
            files.TryGetValue(id, out ProjectFile? file);
            documents.TryGetValue(id, out ProjectDocument? document);
            IEnumerable<UserKnowledgeFactView> notes = facts[id];
            bool hasProfile = savedProfiles.Contains(id);
            ResearchProfile? profile = hasProfile
                ? ReadCitationReviewProfile(
                    paths, projectId, project, document, id, preferWhole, ct)
                : null;
            // Only a profile with status "stale" gives saved findings. A profile that existed but
            // failed to read counts as unreadable.
            ResearchProfile? staleProfile = profile?.Status == "stale" ? profile : null;
            bool unreadable = hasProfile && profile is null;
            string path = file?.RelativePath ?? profile?.RelativePath ??
                notes.FirstOrDefault()?.Link?.RelativePath ?? id;
            // With nothing to review, an existing file is still listed as omitted if it awaits
            // preparation, or if it has a document but no saved profile, or a profile with status
            // "missing".
            if (staleProfile is null && !unreadable &&
                !notes.Any())
            {
                if (file is null || (!AwaitsCitationPreparation(file) &&
                        (document is null || (hasProfile && profile?.Status != "missing")))) continue;
                omittedItems++;
                if (omitted.Count < CitationReviewRowLimit)
                    omitted.Add(new ResearchCitationReviewItem(
                        id, path,
                        document is null ? "pending_preparation" : "missing_profile", []));
                continue;
            }
            // Rows past CitationReviewRowLimit still add to usableItems, so the returned total and
            // truncation flag reflect them.
            usableItems++;
            if (reviewed.Count == CitationReviewRowLimit) continue;
            string? sourceHash = staleProfile?.SourceSha256 ?? notes.FirstOrDefault()?.Link?.SourceSha256;
            // A path such as "a.zip!/b.pdf" is checked against archiveMembers using the part
            // before the separator.
            int separator = path.IndexOf("!/", StringComparison.Ordinal);
            bool hiddenArchiveMember = separator >= 0 &&
                archiveMembers.Contains(path[..separator]);
            // The status is "missing" only when the file is absent from a loaded project that has
            // no scan issues and is not inside a pending archive. It is "changed" when the
            // document exists and either has a stale profile or a source hash different from the
            // document's. Every other case is "unverified".
            string status = file is null && project is not null &&
                project.ScanIssues.Count == 0 && !hiddenArchiveMember ? "missing"
                : document is not null && (staleProfile is not null ||
                    sourceHash is not null && document.Sha256 != sourceHash)
                ? "changed" : "unverified";
            IEnumerable<ResearchCitationReviewFinding> findings =
                LinkedCitationFindings(notes)
                    .Concat(SavedCitationFindings(staleProfile));
            reviewed.Add(new ResearchCitationReviewItem(
                id, path, status,
                LimitCitationFindings(findings, ref previewBudget, ref truncated)));
        }
        // Reviewed rows come first, sorted by path, then omitted rows sorted the same way.
        // Truncation is reported when any budget or row limit cut something.
        return new ResearchCitationReviewResult(
            reviewed.OrderBy(item => item.RelativePath, StringComparer.Ordinal)
                .Concat(omitted.OrderBy(item => item.RelativePath, StringComparer.Ordinal))
                .ToArray(),
            truncated || usableItems > reviewed.Count || omittedItems > omitted.Count,
            usableItems, omittedItems);
    }

    /// <summary>
    /// True for files pending extraction that either already have a text status or are top-level
    /// ZIP or ASiC-E containers.
    /// </summary>
    private static bool AwaitsCitationPreparation(ProjectFile file)
    {
        return file.Status == ProjectFileStatus.PendingExtraction &&
            (file.TextStatus is not null || (file.ParentId is null && file.Extension is ".zip" or ".asice"));
    }

    /// <summary>
    /// Lists the saved profile folders of the v2 and then the v1 storage roots. Each root is found
    /// as the parent of a document directory.
    /// </summary>
    private static IEnumerable<string> SavedCitationProfileIds(ProjectPaths paths)
    {
        foreach (string version in new[] { "v2", "v1" })
        {
            string? root = Path.GetDirectoryName(DocumentDirectory(
                paths, "d-" + new string('0', 64), storageVersion: version));
            if (!Directory.Exists(root)) continue;
            foreach (string folder in Directory.EnumerateDirectories(root))
            {
                string name = Path.GetFileName(folder);
                // A folder counts when its name is "d-" plus 64 characters that pass ValidHash,
                // and it is either a reparse point or holds JSON files. An id found in both roots
                // is yielded twice, and the caller's set removes the copy.
                if (name.Length == 66 && name.StartsWith("d-", StringComparison.Ordinal) &&
                    ValidHash(name[2..]) &&
                    ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0 ||
                        Directory.EnumerateFiles(folder, "*.json").Any()))
                {
                    yield return name;
                }
            }
        }
    }

    /// <summary>
    /// Picks which saved profile the review shows. It returns null on I/O, access or argument
    /// errors, which the caller treats as unreadable.
    /// </summary>
    private static ResearchProfile? ReadCitationReviewProfile(
        ProjectPaths paths, string projectId, TxtProject? project,
        ProjectDocument? document, string id, bool preferWhole, CancellationToken ct)
    {
        try
        {
            // With no document, only historical whole or legacy profiles can be read.
            if (document is null)
            {
                return ReadHistoricalCitationProfile(paths, projectId, id);
            }
            if (preferWhole)
            {
                // The prepared text is hashed again to find the current whole summary. If there is
                // none, it falls back to the latest whole summary and then to the latest legacy
                // profile.
                string preparedHash = Hash(project!.ReadFullText(document.Id));
                WholeStoredSummary? whole = ReadCurrentWhole(paths, projectId, document, preparedHash) ??
                    LatestWhole(paths, projectId, id);
                return whole is null
                    ? LatestLegacy(paths, projectId, id, document.Sha256, preparedHash)
                    : WholeProfile(whole, document.Sha256, preparedHash);
            }
            ResearchProfile? current = ReadProfile(project!, projectId, document, ct);
            // An empty current profile gives way to a historical one whose source or prepared-text
            // hash differs, so the older citations stay visible for review.
            if (current?.Summary is null && current?.Parts?.Count == 0 &&
                ReadHistoricalCitationProfile(paths, projectId, id) is { } historical &&
                (historical.SourceSha256 != current.SourceSha256 ||
                 historical.PreparedTextSha256 != current.PreparedTextSha256))
            {
                return historical;
            }
            return current;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Prefers the latest whole summary and falls back to the latest legacy profile.
    /// </summary>
    private static ResearchProfile? ReadHistoricalCitationProfile(
        ProjectPaths paths, string projectId, string documentId)
    {
        WholeStoredSummary? whole = LatestWhole(paths, projectId, documentId);
        return whole is not null
            ? WholeProfile(whole)
            : LatestLegacy(paths, projectId, documentId);
    }

    /// <summary>
    /// Each unverified note becomes one finding with its single linked quote, its id and its
    /// revision.
    /// </summary>
    private static IEnumerable<ResearchCitationReviewFinding> LinkedCitationFindings(
        IEnumerable<UserKnowledgeFactView> notes)
    {
        return notes.Select(fact => new ResearchCitationReviewFinding(
            fact.CurrentText, [fact.Link.Quote], "knowledge", fact.Id, fact.Revision));
    }

    /// <summary>
    /// Facts with blank text or no usable quote are skipped. Passage facts keep only their distinct
    /// non-blank quotes.
    /// </summary>
    private static IEnumerable<ResearchCitationReviewFinding> SavedCitationFindings(
        ResearchProfile? profile)
    {
        if (profile?.Summary?.Facts is { } wholeFacts)
        {
            foreach (WholeResearchFact fact in wholeFacts)
            {
                if (fact is not null && !string.IsNullOrWhiteSpace(fact.Text) &&
                    !string.IsNullOrWhiteSpace(fact.Quote))
                    yield return new ResearchCitationReviewFinding(
                        fact.Text, [fact.Quote], "profile");
            }
        }
        foreach (ResearchPart part in profile?.Parts ?? [])
        {
            foreach (KnowledgeFact fact in part?.Points ?? [])
            {
                var citations = fact?.Citations;
                if (fact is null || string.IsNullOrWhiteSpace(fact.Text) || citations is not { Count: > 0 })
                    continue;
                yield return new ResearchCitationReviewFinding(
                    fact.Text,
                    citations.Where(citation => !string.IsNullOrWhiteSpace(citation?.Quote))
                        .Select(citation => citation.Quote).Distinct(StringComparer.Ordinal)
                        .ToArray(),
                    "profile");
            }
        }
    }

    /// <summary>
    /// Caps one item at 12 findings, each with at most 3 quotes. Text may be up to 2000 characters
    /// and each quote up to 4000. The budget is shared by reference across all items in the review.
    /// </summary>
    private static IReadOnlyList<ResearchCitationReviewFinding> LimitCitationFindings(
        IEnumerable<ResearchCitationReviewFinding> findings, ref int budget, ref bool truncated)
    {
        var limited = new List<ResearchCitationReviewFinding>();
        foreach (ResearchCitationReviewFinding finding in findings)
        {
            if (limited.Count == 12) { truncated = true; break; }
            // An oversized finding is skipped, not cut short, and later smaller findings may still
            // fit.
            if (finding.Text.Length > 2000 || finding.Text.Length > budget)
            {
                truncated = true;
                continue;
            }
            // Quotes are charged against what the text leaves. With a budget of 5000, text of 100
            // characters and quotes of 3000 and 2500, the first quote fits and leaves 1900, and
            // the second is dropped.
            int remaining = budget - finding.Text.Length;
            var quotes = new List<string>();
            foreach (string quote in finding.Quotes)
            {
                if (quotes.Count == 3) { truncated = true; break; }
                if (quote.Length > 4000 || quote.Length > remaining) { truncated = true; continue; }
                quotes.Add(quote);
                remaining -= quote.Length;
            }
            // A finding with no fitting quote, or one that repeats an earlier text and quote set,
            // is skipped and uses no budget.
            if (quotes.Count == 0 || limited.Any(item => item.Text == finding.Text &&
                    item.Quotes.SequenceEqual(quotes))) continue;
            limited.Add(finding with { Quotes = quotes });
            budget = remaining;
        }
        return limited;
    }

    /// <summary>
    /// Checks that the quote still occurs at its index in the passage text. It then maps the
    /// normalized index and length into the raw range and returns the raw slice with its absolute
    /// offset.
    /// </summary>
    private static ResearchChatCitation ResolveProfilePassageCitation(
        TxtProject project, string text,
        IReadOnlyDictionary<string, (int Start, int Length)> ranges,
        KnowledgeCitation citation)
    {
        // An unknown passage id or a quote that no longer matches throws MissingResearchFinding.
        if (!ranges.TryGetValue(citation.PassageId, out var range))
            throw new InvalidOperationException(MissingResearchFinding);
        SourcePassage passage = project.GetPassage(citation.PassageId);
        if (citation.StartIndex < 0 || string.IsNullOrWhiteSpace(citation.Quote) ||
            citation.StartIndex > passage.Text.Length - citation.Quote.Length ||
            !passage.Text.AsSpan(citation.StartIndex, citation.Quote.Length)
                .SequenceEqual(citation.Quote.AsSpan()))
        {
            throw new InvalidOperationException(MissingResearchFinding);
        }
        ReadOnlySpan<char> raw = text.AsSpan(range.Start, range.Length);
        int start = RawBoundary(raw, citation.StartIndex);
        int end = start + RawBoundary(raw[start..], citation.Quote.Length);
        return new ResearchChatCitation(raw[start..end].ToString(), range.Start + start);
    }
}
