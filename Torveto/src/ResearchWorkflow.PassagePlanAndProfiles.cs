/*
 * Plans and checks per-document research for a project. Prepared passages are split into parts
 * that fit the model input, grouped into work units, and priced as a plan whose hash covers every
 * input. Saved profiles are read from hash-named JSON files and checked against the current
 * definitions; every citation quote must match its source passage exactly. ValidateCurrent reopens
 * the project and throws if any included source changed since the snapshot was taken.
 */
using System.Text.Json;

internal static partial class ResearchWorkflow {
    /// <summary>
    /// The part id hashes the document's identity, its hashes and its passage ids in order, so the
    /// same passages always give the same id, and saved parts are matched to definitions by that
    /// id.
    /// </summary>
    private static IReadOnlyList<PartDefinition> Partition(ProjectDocument document, string preparedHash, IReadOnlyList<SourcePassage> passages, System.Threading.CancellationToken cancellationToken) {
        if (passages.Count == 0) throw new IOException("Pripravený dokument nemá pasáže.");
        PartDefinition Part(IReadOnlyList<SourcePassage> source) => new(Hash($"part-v{Version}\n{document.Id}\n{document.Sha256}\n{preparedHash}\n{string.Join('\n', source.Select(s => s.Id))}"), source.ToArray());
        // A document that fits unsplit becomes one part. Only here is the split flag false; every
        // other Fits call measures split input.
        if (ResearchModel.Fits([new(document.Id, document.RelativePath, false, passages)])) return [Part(passages)];
        List<PartDefinition> parts = []; List<SourcePassage> pending = [];
        void Flush() { if (pending.Count == 0) return; parts.Add(Part(pending)); pending.Clear(); }
        foreach (SourcePassage passage in passages) {
            cancellationToken.ThrowIfCancellationRequested();
            // Passages are packed greedily in order. For example, if A+B fits but A+B+C does not,
            // then A and B are flushed and C starts a new part, giving [A,B] and [C].
            if (pending.Count > 0 && !ResearchModel.Fits([new(document.Id, document.RelativePath, true, [.. pending, passage])])) Flush();
            // This runs after the flush, so a single passage that is too large on its own aborts
            // the whole partition instead of yielding an oversized part.
            if (!ResearchModel.Fits([new(document.Id, document.RelativePath, true, [passage])])) throw new ArgumentException("Pasáž dokumentu sa nezmestí do bezpečného rozsahu rešerše: " + document.RelativePath);
            pending.Add(passage);
        }
        Flush(); return parts;
    }
    /// <summary>
    /// The unit id depends on the mode and on the order of the definition ids, so reordering the
    /// items gives a different unit.
    /// </summary>
    private static WorkUnit Unit(string mode, IReadOnlyList<WorkItem> items) => new(Hash($"unit-v{Version}\n{mode}\n" + string.Join('\n', items.Select(i => i.Definition.Id))), mode, items);
    /// <summary>
    /// The split flag is true whenever the document has more than one part definition, matching the
    /// flag used in Partition.
    /// </summary>
    private static ResearchModel.InputDocument[] Inputs(IReadOnlyList<WorkItem> items) => items.Select(i => new ResearchModel.InputDocument(i.Document.Document.Id, i.Document.Document.RelativePath, i.Document.Definitions.Count > 1, i.Definition.Passages)).ToArray();
    private static ResearchPlan MakePlan(Snapshot snapshot, string model, bool allDocuments, bool retryNeedsReview) {
        IReadOnlyList<ResearchProfile> profiles = Result(snapshot).Documents;
        ResearchPlanUnit[] units = snapshot.Units.Select(u => { int bytes = ResearchModel.InputBytes(Inputs(u.Items)); return new ResearchPlanUnit(u.Id, u.Mode, u.Items.Select(i => i.Document.Document.Id).ToArray(), bytes, Tokens(bytes), null, null); }).ToArray();
        // There are eight outputs per item; for example, 3 items give 24. Requests are one per
        // unit plus one per item in grouped units, so 2 units where one is grouped with 3 items
        // give 5. The output budget multiplies the requests plus outputs by the per-model reserve.
        int outputs = checked(snapshot.Units.Sum(u => u.Items.Count) * 8), requests = checked(units.Length + snapshot.Units.Where(u => u.Mode == "grouped").Sum(u => u.Items.Count)), outputReserve = model.StartsWith("gpt-oss:", StringComparison.OrdinalIgnoreCase) ? WholePromptReserve : 2048, input = units.Sum(u => u.EstimatedInputTokens);
        // The plan id hashes the model, the flags, each document's hashes with its saved parts
        // sorted ordinally, and the units, so any change there yields a new plan id.
        return new(Hash(JsonSerializer.Serialize(new { version = Version, snapshot.ProjectId, model, allDocuments, retryNeedsReview, documents = snapshot.Documents.Select(d => new { d.Document.Id, d.Document.Sha256, d.PreparedHash, parts = d.Saved.OrderBy(p => p.Id, StringComparer.Ordinal).ToArray() }), units }, Json)), snapshot.ProjectId, model,
            profiles.Count, profiles.Count(p => p.Status == "ready"), snapshot.Units.SelectMany(u => u.Items).Select(i => i.Document.Document.Id).Distinct(StringComparer.Ordinal).Count(), profiles.Count(p => p.Parts.Any(part => part.Status == "needs_review")),
            units.Count(u => u.Mode == "grouped"), units.Count(u => u.Mode == "whole_document"), units.Count(u => u.Mode == "split"), units.Length, 0,
            outputs, input, 0L, checked(outputs * Tokens(13800)), checked((requests + outputs) * outputReserve),
            "Tokeny sú orientačný odhad podľa veľkosti textu, nie presné meranie ani cena. Rozsah kontrolných volaní a rozpočet výstupu počítajú aj s rezervou na opakovanie neúplnej kontroly; nie sú odhadom bežnej spotreby. Vstup návrhu zodpovedá základnému plánu; náhradné spracovanie skupiny po jednotlivých dokumentoch ho môže zvýšiť. Lokálna rešerš neposiela dáta do cloudu. Po ďalšej chybe treba pred opakovaním obnoviť plán.",
            profiles.Select(p => new ResearchPlanDocument(p.DocumentId, p.RelativePath, p.Status, p.ProcessingMode, p.TotalUnits, p.CompletedUnits, null)).ToArray(), units, requests, snapshot.Project.Files.Where(f => snapshot.Documents.Any(d => d.Document.Id == f.Id)).Sum(f => f.SizeBytes ?? 0), profiles.Sum(p => p.TextBytes),
            snapshot.Units.Sum(u => u.Items.Sum(i => TextBytes(i.Definition))), null, null, null);
    }

    /// <summary>
    /// This rounds up bytes divided by three; for example, 10 bytes give (10+2)/3 = 4 tokens.
    /// </summary>
    private static int Tokens(int bytes) => checked(bytes + 2) / 3;

    private static ResearchResult Result(Snapshot snapshot) => new(snapshot.ProjectId, snapshot.Documents.Select(state => PassageProfile(snapshot.Project, state)).ToArray());

    /// <summary>
    /// Byte totals are computed three times: over all definitions, over the saved ones, and over
    /// the saved ones with ready status. Single throws unless the project lists the document
    /// exactly once.
    /// </summary>
    private static ResearchProfile PassageProfile(TxtProject project, DocumentState state) {
        var parts = OrderParts(state, state.Saved);
        // Status precedence: with nothing saved the status is stale or missing; with fewer saved
        // parts than definitions it is partial; after that, any needs_review part outranks ready.
        var status = parts.Count == 0
            ? state.Historical ? "stale" : "missing"
            : parts.Count < state.Definitions.Count ? "partial" : parts.Any(p => p.Status == "needs_review") ? "needs_review" : "ready";
        // A single-part document keeps the mode of its saved part; when nothing is saved, the mode
        // falls back to grouped for small documents and whole_document otherwise.
        string mode = state.Definitions.Count <= 1 ? parts.FirstOrDefault()?.Mode ?? (state.Small ? "grouped" : "whole_document") : "split";
        return new(state.Document.Id, state.Document.RelativePath, state.Document.Sha256, state.PreparedHash, status, mode, state.Definitions.Count, parts.Count, state.Definitions.Sum(p => p.Passages.Count), parts.Sum(p => p.PassageIds.Count), parts, project.Files.Single(f => f.Id == state.Document.Id).Reason,
            state.Definitions.Sum(p => TextBytes(p)), state.Definitions.Where(p => parts.Any(saved => saved.Id == p.Id)).Sum(p => TextBytes(p)), state.Definitions.Where(p => parts.Any(saved => saved.Id == p.Id && saved.Status == "ready")).Sum(p => TextBytes(p)), null);
    }
    private static long TextBytes(PartDefinition part) => part.Passages.Sum(p => (long)p.Text.Length);
    /// <summary>
    /// The saved parts are returned in definition order; saved parts with no matching definition
    /// are dropped. Duplicate saved ids make ToDictionary throw.
    /// </summary>
    private static IReadOnlyList<ResearchPart> OrderParts(DocumentState state, IEnumerable<ResearchPart> parts) {
        Dictionary<string, ResearchPart> byId = parts.ToDictionary(p => p.Id, StringComparer.Ordinal);
        return state.Definitions.Where(d => byId.ContainsKey(d.Id)).Select(d => byId[d.Id]).ToArray();
    }

    private static TxtProject ValidateCurrent(ProjectPaths paths, Snapshot original, IReadOnlyList<SelectedDocument> selection, System.Threading.CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();
        var memory = ProjectMemory.OpenPreparedForValidation(paths, out TxtProject current, cancellationToken);
        var included = DocumentFiltering.ValidateSelection(current, selection);
        var documents = current.Documents.Where(d => included is null || included.Contains(d.Id)).ToDictionary(d => d.Id, StringComparer.Ordinal);
        // For each included document, this compares the project id, the document count, the source
        // hash, the hash of the full prepared text and the exact passage sequence. Any difference
        // means the plan is stale.
        if (memory.ProjectId != original.ProjectId || documents.Count != original.Documents.Count || original.Documents.Any(d => !documents.TryGetValue(d.Document.Id, out var now) || now.Sha256 != d.Document.Sha256 || Hash(current.ReadFullText(d.Document.Id)) != d.PreparedHash || !current.ReadDocument(d.Document.Id).SequenceEqual(d.Definitions.SelectMany(p => p.Passages))))
            throw new IOException("Projekt alebo pripravený zdroj sa počas rešerše zmenil. Obnov plán pred pokračovaním.");
        // This is checked again after the expensive reads, so a cancellation during them is not
        // lost.
        cancellationToken.ThrowIfCancellationRequested();
        return current;
    }
    /// <summary>
    /// The file name comes from both hashes, so a changed source looks for a different file and
    /// gets null instead of an old profile.
    /// </summary>
    private static StoredProfile? ReadStored(string directory, string projectId, DocumentState state) {
        StoredProfile? stored = ReadFile(FileFor(directory, projectId, state.Document.Sha256, state.PreparedHash));
        if (stored is not null) ValidateStored(stored, projectId, state);
        return stored;
    }
    private static StoredProfile? ReadFile(string path) {
        RejectLink(path);
        try {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // Empty files and files over 64 MiB are rejected before they are parsed.
            if (stream.Length is <= 0 or > MaxStoredBytes) throw new IOException("Uložený profil rešerše prekračuje bezpečný rozsah.");
            return JsonSerializer.Deserialize<StoredProfile>(stream, Json) ?? throw new IOException("Profil rešerše je prázdny.");
        } catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        catch (JsonException exception) { throw new IOException("Profil rešerše nie je platný JSON.", exception); }
    }
    /// <summary>
    /// This returns after the first readable JSON file, once its identity passes. An invalid file
    /// throws instead of being skipped.
    /// </summary>
    private static bool HasHistorical(string directory, string projectId, DocumentState state) {
        if (!Directory.Exists(directory)) return false;
        foreach (var path in Directory.EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly)) {
            StoredProfile? stored = ReadFile(path); if (stored is null) continue;
            // The name of the file must equal the name recomputed from its own stored hashes, so a
            // renamed or copied profile fails.
            if (stored.Version != Version || stored.ProjectId != projectId || stored.DocumentId != state.Document.Id || !ValidHash(stored.SourceSha256) || !ValidHash(stored.PreparedTextSha256) || !string.Equals(path, FileFor(directory, projectId, stored.SourceSha256, stored.PreparedTextSha256), StringComparison.OrdinalIgnoreCase)) throw new IOException("Historický profil rešerše má neplatnú identitu.");
            return true;
        }
        return false;
    }
    private static void ValidateStored(StoredProfile value, string projectId, DocumentState state) {
        // The Parts checks reject a null list, nulls, duplicate ids, and more parts than there are
        // definitions before the loop runs.
        if (value.Version != Version || value.ProjectId != projectId || value.DocumentId != state.Document.Id || value.RelativePath != state.Document.RelativePath || value.SourceSha256 != state.Document.Sha256 || value.PreparedTextSha256 != state.PreparedHash || value.TotalUnits != state.Definitions.Count || value.TotalPassages != state.Definitions.Sum(p => p.Passages.Count) || value.Parts is null || value.Parts.Count > state.Definitions.Count || value.Parts.Any(p => p is null) || value.Parts.Select(p => p.Id).Distinct(StringComparer.Ordinal).Count() != value.Parts.Count) throw new IOException("Profil rešerše má neplatnú identitu alebo rozsah.");
        var definitions = state.Definitions.ToDictionary(p => p.Id, StringComparer.Ordinal);
        foreach (ResearchPart saved in value.Parts) {
            // Each part must name a known definition and use split mode exactly when the document
            // has several parts. It must list that definition's passage ids in the same order. A
            // ready part needs at least one point and no rejected points.
            if (saved.Id is null || !definitions.TryGetValue(saved.Id, out var definition) || saved.Mode is not ("grouped" or "whole_document" or "split") || state.Definitions.Count > 1 != (saved.Mode == "split") || string.IsNullOrWhiteSpace(saved.Model) || saved.Model.Length > 500 || saved.CreatedUtc.Kind != DateTimeKind.Utc || saved.Status is not ("ready" or "needs_review") || saved.PassageIds is null || !saved.PassageIds.SequenceEqual(definition.Passages.Select(p => p.Id)) || saved.Points is null || saved.Points.Count > 3 || saved.RejectedPoints is < 0 or > 3 || saved.Status == "ready" && (saved.Points.Count == 0 || saved.RejectedPoints > 0))
                throw new IOException("Časť profilu rešerše má neplatný stav.");
            var sources = definition.Passages.ToDictionary(p => p.Id, StringComparer.Ordinal);
            // Each point has 1 to 8 citations, and each quote must occur verbatim at StartIndex.
            // The range test runs before AsSpan, so for a 20-character passage and a 5-character
            // quote only StartIndex 0 to 15 pass.
            if (saved.Points.Any(point => point is null || string.IsNullOrWhiteSpace(point.Text) || point.Text.Length > 600 || point.Citations is not { Count: > 0 and <= 8 } || point.Citations.Any(c => c is null || c.PassageId is null || !sources.TryGetValue(c.PassageId, out var source) || string.IsNullOrWhiteSpace(c.Quote) || c.StartIndex < 0 || c.StartIndex > source.Text.Length - c.Quote.Length || !source.Text.AsSpan(c.StartIndex, c.Quote.Length).SequenceEqual(c.Quote))))
                throw new IOException("Profil rešerše obsahuje neplatnú citáciu.");
        }
    }
    /// <summary>
    /// Every step of the state/research/version/id path is checked for links and for plain files.
    /// When create is set, the link check is repeated after each directory is made.
    /// </summary>
    private static string DocumentDirectory(ProjectPaths paths, string documentId, bool create = false, string storageVersion = "v1") {
        // The id must be "d-" followed by 64 characters that pass ValidHash, for 66 characters in
        // total.
        if (documentId.Length != 66 || !documentId.StartsWith("d-", StringComparison.Ordinal) || !ValidHash(documentId[2..])) throw new IOException("Neplatná identita dokumentu rešerše.");
        string directory = paths.StateDirectory;
        foreach (string part in new[] { "research", storageVersion, documentId }) {
            directory = Path.Combine(directory, part);
            RejectLink(directory);
            if (File.Exists(directory)) throw new IOException("Úložisko rešerše nie je priečinok.");
            if (create) { Directory.CreateDirectory(directory); RejectLink(directory); }
        }
        return directory;
    }
    /// <summary>
    /// One file per source and prepared-text pair; HasHistorical recomputes this name to verify the
    /// files it finds.
    /// </summary>
    private static string FileFor(string directory, string projectId, string sourceHash, string preparedHash) => Path.Combine(directory, Hash($"profile-v{Version}\n{projectId}\n{sourceHash}\n{preparedHash}") + ".json");
}
