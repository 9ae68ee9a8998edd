/*
 * Turns a project's prepared documents into AI-extracted findings and keeps the per-project,
 * user-editable timeline built from those findings. On the research side, Plan, Read and
 * BuildAsync each reopen the project and rebuild a snapshot through Load, which splits documents
 * into work units. BuildAsync then sends the units to the local model concurrently, validates and
 * saves each response, and ends with a process summary. On the timeline side, TimelineView merges
 * freshly scanned events with the stored entries in events-v1.json, which hold corrections, hides,
 * manual events and group assignments. ChangeTimeline locks the timeline directory, checks the
 * caller's revision against the current view, applies one operation, and writes a new random
 * revision.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

internal static partial class ResearchWorkflow
{
    /// <summary>
    /// Trims the name and rejects blank names, names whose trimmed length exceeds
    /// MaxGroupNameLength, and any control character; the control check runs on the untrimmed text,
    /// so a trailing newline is refused rather than trimmed away. For example, "  Zmluvy  " returns
    /// "Zmluvy".
    /// </summary>
    private static string GroupName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > MaxGroupNameLength
            || name.Any(char.IsControl))
        {
            throw new ArgumentException("Zadaj názov skupiny do 120 znakov.");
        }
        return name.Trim();
    }

    /// <summary>
    /// Starts from the groups attached to scanned events, keeping the first instance per id, and
    /// then overlays the stored groups. A renamed stored group replaces the scanned one so the
    /// user's label wins; any other stored group is only added when its id is absent, so the
    /// scanned version of an unrenamed group wins.
    /// </summary>
    private static Dictionary<string, TimelineTermGroup> TimelineGroupCatalog(TimelineSources sources, TimelineFile stored)
    {
        var result = sources.Events.Select(item => item.TermGroup).OfType<TimelineTermGroup>().DistinctBy(group => group.Id)
            .ToDictionary(group => group.Id, StringComparer.Ordinal);
        foreach (var group in stored.Groups ?? [])
        {
            if (group.Renamed) { result[group.Id] = group; }
            else { result.TryAdd(group.Id, group); }
        }
        return result;
    }

    /// <summary>
    /// Without an assignment the event keeps its automatic group, but it is swapped for the catalog
    /// instance when the two records differ, e.g. after a rename. An assignment with a null GroupId
    /// marks the event "excluded" with no group; otherwise the event becomes "manual". In both
    /// assignment cases AutomaticTermGroup keeps the scanned group. The indexer throws when an id
    /// is missing from the catalog, which is why stored assignments are checked against stored
    /// groups on load.
    /// </summary>
    private static ResearchTimelineEvent ApplyTimelineGroup(
        ResearchTimelineEvent item,
        TimelineGroupAssignment? assignment,
        IReadOnlyDictionary<string, TimelineTermGroup> groups) => assignment is null
        ? item.TermGroup is not null && groups[item.TermGroup.Id] != item.TermGroup
            ? item with { TermGroup = groups[item.TermGroup.Id] }
            : item
        : item with
        {
            AutomaticTermGroup = item.TermGroup,
            TermGroup = assignment.GroupId is null ? null : groups[assignment.GroupId],
            TermGroupMode = assignment.GroupId is null ? "excluded" : "manual",
        };

    /// <summary>
    /// Every stored group must be valid and its id unique, and every entry assignment that names a
    /// group must point to one of those stored groups. A null GroupId (exclusion) passes, and a
    /// missing Groups list counts as empty.
    /// </summary>
    private static bool ValidTimelineGroups(TimelineFile saved)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in saved.Groups ?? [])
        {
            if (!ValidTimelineGroup(group) || !ids.Add(group.Id)) { return false; }
        }
        return saved.Entries.All(entry => entry.Group?.GroupId is not { } id || ids.Contains(id));
    }

    /// <summary>
    /// Manual groups need a GUID id in "N" form, while automatic groups need an id that passes
    /// ValidHash. The label must be non-blank and free of control characters. Labels the user typed
    /// (manual or renamed) are limited to MaxGroupNameLength, and automatic labels to
    /// WholePromptReserve.
    /// </summary>
    private static bool ValidTimelineGroup(TimelineTermGroup group) => group is not null
        && (group.Manual ? ValidManualGroupId(group.Id) : ValidHash(group.Id))
        && !string.IsNullOrWhiteSpace(group.Label)
        && !group.Label.Any(char.IsControl)
        && group.Label.Length <= (group.Manual || group.Renamed ? MaxGroupNameLength : WholePromptReserve);

    private static bool ValidGroupId(string id) => ValidManualGroupId(id) || ValidHash(id);

    /// <summary>
    /// The round-trip comparison accepts only the exact lowercase 32-digit form, so an uppercase id
    /// that TryParseExact would accept is still rejected.
    /// </summary>
    private static bool ValidManualGroupId(string id) => Guid.TryParseExact(id, "N", out var value)
        && value != Guid.Empty && value.ToString("N") == id;

    /// <summary>
    /// Applies one user change under optimistic concurrency. The caller sends the revision of the
    /// view it edited, and the change is refused if the documents or the stored file have moved on
    /// since then.
    /// </summary>
    internal static ResearchTimelineResult ChangeTimeline(
        ProjectPaths paths,
        TimelineChange change,
        CancellationToken ct = default)
    {
        var groupOperation = IsGroupOperation(change.Operation);
        // Because && binds tighter than ||, a malformed revision is rejected for group and entry
        // operations alike.
        if (
            !groupOperation
            && change.Operation is not ("add" or "edit" or "hide" or "restore" or "reset")
            || !ValidHash(change.Revision)
        )
        {
            throw new ArgumentException("Neplatná zmena časovej osi.");
        }
        var directory = TimelineDirectory(paths);
        // Created up front because the lock below is taken on this directory and the file is later
        // written into it.
        Directory.CreateDirectory(directory);
        // The lock stays held until the method returns, so reading, the revision comparison and
        // the write all happen under it.
        using var _ = Lock(directory, ct);
        var sources = ReadTimelineSources(paths, change.Documents, ct);
        var stored = ReadTimelineFile(paths, sources.ProjectId);
        var view = TimelineView(sources, stored);
        // view.Revision hashes the source fingerprint together with the stored revision, so a
        // rescanned document or another saved change makes the caller's revision stale.
        if (view.Revision != change.Revision)
        {
            throw new InvalidOperationException("Časová os sa medzičasom zmenila. Obnov ju a skontroluj úpravu.");
        }
        var updated = groupOperation
            ? ChangeTimelineGroups(paths, change, sources, stored, view, ct)
            : ChangeTimelineEntries(change, sources, stored, view);
        // A sub-operation that returns the very same stored instance made no change, so nothing is
        // written and the revision stays as it was.
        if (ReferenceEquals(updated, stored)) { return view; }
        // A fresh random revision is assigned on every save, so the view revision changes even if
        // the content matches an earlier state.
        updated = updated with { Revision = Guid.NewGuid().ToString("N") };
        // This is the last point where cancellation can abort the change; once the file is
        // written, the change stands.
        ct.ThrowIfCancellationRequested();
        Write(Path.Combine(directory, "events-v1.json"), updated);
        return TimelineView(sources, updated);
    }

    private static TimelineFile ChangeTimelineEntries(
        TimelineChange change,
        TimelineSources sources,
        TimelineFile stored,
        ResearchTimelineResult view)
    {
        // Fields that belong to group operations are refused here, so one change cannot mix entry
        // and group edits.
        if (change.Keys is not null || change.GroupId is not null || change.GroupName is not null
            || change.HistoryId is not null)
        {
            throw new ArgumentException("Skupinu zmeň samostatnou úpravou časovej osi.");
        }
        var entries = stored.Entries.ToDictionary(e => e.Key, StringComparer.Ordinal);
        if (change.Operation == "add")
        {
            // Keys for new events are always generated here and never supplied by the client.
            if (change.Key is not null) { throw new ArgumentException("Nová udalosť nemôže mať pridelený kľúč."); }
            var value = ChangedValue(change);
            // A chosen document must match both the id and the SHA-256 of a currently loaded
            // document, so an event cannot be attached to an outdated version of that document.
            var document = change.Document is { } selected
                ? sources.Documents.SingleOrDefault(d => d.Id == selected.Id && d.Sha256 == selected.Sha256)
                : null;
            if (change.Document is not null && document is null)
            {
                throw new InvalidOperationException("Vybraná verzia dokumentu už nie je v zobrazenom rozsahu.");
            }
            // Only a whole-project view may create an event without a document. Such an entry
            // stores empty id, path and hash, which ValidTimelineEntry accepts only for manual
            // entries.
            if (document is null && !sources.WholeProject)
            {
                throw new ArgumentException("Udalosť vo výbere priraď k jednému z vybraných dokumentov.");
            }
            var key = Guid.NewGuid().ToString("N");
            // A manual entry starts with no correction and not hidden, matching the load-time rule
            // that manual keys are GUIDs and never carry a correction.
            entries.Add(key, new TimelineEntry(key, "manual", document?.Id ?? "", document?.RelativePath ?? "", document?.Sha256 ?? "", value, null, false));
        }
        else
        {
            if (change.Document is not null)
            {
                throw new ArgumentException("Zdroj existujúcej udalosti sa nedá zmeniť.");
            }
            // Restore searches the hidden list and every other operation searches the visible
            // list, so a hidden event must be restored before it can be edited or hidden again.
            var item = (change.Operation == "restore" ? view.HiddenEvents : view.Events)
                .FirstOrDefault(e => e.Key == change.Key)
                ?? throw new InvalidOperationException("Udalosť už nie je v zobrazenom rozsahu alebo sa zmenila.");
            var entry = FindTimelineEntry(entries, item);
            if (change.Operation == "edit")
            {
                var value = ChangedValue(change);
                // A manual event is edited in place. A scanned event instead gets a Correction,
                // and entering the original value again clears it. For example, with source "A",
                // an edit to "B" stores Correction "B", and a later edit back to "A" stores null.
                entry = entry.Origin == "manual"
                    ? entry with { Source = value }
                    : entry with { Correction = value == entry.Source ? null : value };
            }
            else if (change.Operation == "reset")
            {
                if (entry.Correction is null) { throw new ArgumentException("Táto udalosť nemá používateľskú opravu."); }
                entry = entry with { Correction = null };
            }
            else
            {
                entry = entry with { Hidden = change.Operation == "hide" };
            }
            // Entries that end up with no user state are dropped from the stored set rather than
            // kept.
            UpdateTimelineEntry(entries, entry);
        }
        return stored with { Entries = [.. entries.Values] };
    }

    /// <summary>
    /// Rebuilds the stored entry behind a displayed event. Its source is the uncorrected value,
    /// taken from item.Original when a correction is shown and otherwise from the displayed date
    /// and finding.
    /// </summary>
    private static TimelineEntry FindTimelineEntry(Dictionary<string, TimelineEntry> entries, ResearchTimelineEvent item)
    {
        var source = item.Original ?? new TimelineValue(item.Date, item.Finding);
        // A purely scanned event has no stored entry yet, so one is synthesised from the event
        // with no correction and not hidden.
        if (!entries.TryGetValue(item.Key, out var entry))
        {
            return new TimelineEntry(item.Key, item.Origin, item.DocumentId, item.RelativePath,
                item.SourceSha256, source, null, false, item.EssSource);
        }
        // For a scanned event whose source is current, the stored source, hash and EssSource are
        // refreshed to the latest scan. Manual entries and stale sources are kept as stored.
        return item.Origin != "manual" && item.SourceCurrent
            ? entry with { Source = source, SourceSha256 = item.SourceSha256, EssSource = item.EssSource }
            : entry;
    }

    private static void UpdateTimelineEntry(Dictionary<string, TimelineEntry> entries, TimelineEntry entry)
    {
        // Only entries carrying user state are persisted: manual ones, hidden ones, corrected ones
        // or group-assigned ones. A plain scanned event is removed because the next scan
        // reproduces it; this is also what ValidTimelineEntry demands of non-manual entries.
        if (entry.Origin == "manual" || entry.Hidden || entry.Correction is not null || entry.Group is not null)
        {
            entries[entry.Key] = entry;
        }
        else
        {
            entries.Remove(entry.Key);
        }
    }

    private static TimelineValue ChangedValue(TimelineChange change)
    {
        // The length limit applies after trimming, so a finding with 4,001 characters of content
        // is rejected even if surrounding spaces are ignored.
        var finding = change.Finding?.Trim();
        if (change.Date is not { } date || string.IsNullOrWhiteSpace(finding) || finding.Length > 4000)
        {
            throw new ArgumentException("Zadaj platný dátum a opis udalosti s dĺžkou najviac 4 000 znakov.");
        }
        return new TimelineValue(date, finding);
    }

    /// <summary>
    /// Builds the displayed timeline by overlaying stored entries on the scanned events. It
    /// produces the visible and hidden lists, the groups that are offered, and the revision that
    /// callers must send back with a change.
    /// </summary>
    private static ResearchTimelineResult TimelineView(TimelineSources sources, TimelineFile stored)
    {
        var current = sources.Documents.ToDictionary(d => d.Id, d => d.Sha256, StringComparer.Ordinal);
        var scanned = sources.Events.ToDictionary(e => e.Key, StringComparer.Ordinal);
        var groupCatalog = TimelineGroupCatalog(sources, stored);
        var visible = new List<ResearchTimelineEvent>();
        var hidden = new List<ResearchTimelineEvent>();
        foreach (var entry in stored.Entries)
        {
            // Removing the key from scanned means the stored entry takes over that event, and the
            // event is not added a second time at the end.
            if (!scanned.Remove(entry.Key, out var item))
            {
                // An entry without a document always counts as current; one with a document is
                // current only while the loaded document has the same hash.
                var currentSource = entry.DocumentId.Length == 0
                    || current.TryGetValue(entry.DocumentId, out var hash) && hash == entry.SourceSha256;
                // In a document selection, an unscanned entry is shown only if it is manual and
                // tied to the current version of a selected document. For example, a stored
                // "research" entry whose event no longer appears in the scan is skipped there but
                // still listed in the whole-project view.
                if (!sources.WholeProject && (entry.Origin != "manual"
                    || !currentSource || entry.DocumentId.Length == 0))
                {
                    continue;
                }
                // The synthesised event has an empty context and zero offsets, so it sorts before
                // scanned events from the same path and date.
                item = new ResearchTimelineEvent(entry.Source.Date, [], entry.Source.Finding,
                    entry.DocumentId, entry.RelativePath, entry.SourceSha256, "", 0, 0, "")
                {
                    Origin = entry.Origin, Key = entry.Key,
                    SourceCurrent = entry.Origin == "manual" && currentSource,
                    EssSource = entry.EssSource,
                };
            }
            if (entry.Correction is { } corrected)
            {
                // Original records the value shown before the correction, which FindTimelineEntry
                // later uses as the uncorrected source.
                item = item with { Original = new TimelineValue(item.Date, item.Finding), Date = corrected.Date,
                    Finding = corrected.Finding };
            }
            (entry.Hidden ? hidden : visible).Add(ApplyTimelineGroup(item, entry.Group, groupCatalog));
        }
        // Scanned events that no stored entry touched are always visible and keep their automatic
        // groups.
        visible.AddRange(scanned.Values.Select(item => ApplyTimelineGroup(item, null, groupCatalog)));
        var visibleGroups = visible.Select(item => item.TermGroup?.Id).OfType<string>()
            .ToHashSet(StringComparer.Ordinal);
        var assignedGroups = stored.Entries.Select(item => item.Group?.GroupId).OfType<string>()
            .ToHashSet(StringComparer.Ordinal);
        // Offers groups used by a visible event, plus manual groups named by any stored
        // assignment, even when that event is hidden or out of scope. Sorting by label ignores
        // case, and the id tie-break keeps the order stable.
        var groups = groupCatalog.Values
            .Where(group => visibleGroups.Contains(group.Id) || group.Manual && assignedGroups.Contains(group.Id))
            .OrderBy(group => group.Label, StringComparer.OrdinalIgnoreCase)
            .ThenBy(group => group.Id, StringComparer.Ordinal).ToArray();
        // The key is the final tie-breaker; because keys are unique, the order is fully
        // determined.
        ResearchTimelineEvent[] Order(List<ResearchTimelineEvent> list) =>
            [.. list.OrderBy(e => e.Date).ThenBy(e => e.RelativePath, StringComparer.Ordinal)
                .ThenBy(e => e.StartOffset).ThenBy(e => e.Finding, StringComparer.Ordinal)
                .ThenBy(e => e.Key, StringComparer.Ordinal)];
        // With no stored file the stored revision is empty, so the view revision then depends on
        // the source fingerprint alone.
        return new ResearchTimelineResult(sources.Documents.Count, sources.WithFindings, sources.WithErrors,
            Order(visible), Order(hidden), Hash(sources.Fingerprint + stored.Revision), sources.PendingPreparation,
            groups, TimelineGroupHistory(stored));
    }

    private static string TimelineDirectory(ProjectPaths paths)
    {
        var path = Path.Combine(paths.StateDirectory, "timeline");
        // The path is checked with RejectLink before it is used.
        RejectLink(path);
        return path;
    }

    private static TimelineFile ReadTimelineFile(ProjectPaths paths, string projectId)
    {
        var path = Path.Combine(TimelineDirectory(paths), "events-v1.json");
        RejectLink(path);
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // An empty file is treated as an error rather than an empty timeline; missing files
            // are handled by the catch below. Files over 64 MiB are refused before parsing.
            if (stream.Length <= 0L || stream.Length > MaxStoredBytes)
            {
                throw new IOException("Neplatná veľkosť súboru časovej osi.");
            }
            var value = JsonSerializer.Deserialize<TimelineFile>(stream, Json);
            // Beyond the shape checks, the file must belong to this project, carry a GUID
            // revision, contain only valid entries with unique keys, and have consistent groups
            // and group history.
            if (
                value is null || value is not { Version: 1, Entries: not null }
                || value.ProjectId != projectId || !Guid.TryParseExact(value.Revision, "N", out _)
                || value.Entries.Any(e => e is null || !ValidTimelineEntry(e))
                || value.Entries.DistinctBy(e => e.Key).Count() != value.Entries.Count
                || !ValidTimelineGroups(value) || !ValidTimelineGroupHistory(value)
            )
            {
                throw new IOException("Uložená časová os má neplatný formát alebo identitu projektu.");
            }
            return value;
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return new TimelineFile(Version, projectId, "", [], null, null);
        }
        catch (JsonException error)
        {
            throw new IOException("Uložená časová os obsahuje neplatný JSON.", error);
        }
    }

    /// <summary>
    /// An entry without a document must be manual and have an empty hash and path. An entry with a
    /// document needs a "d-" id that passes ValidHash, a non-blank path, and a valid hash; only
    /// "ess" entries may leave the hash empty. Manual keys are GUIDs with no correction. Scanned
    /// keys pass ValidHash and come from "research" or "ess", and the entry must carry a hide, a
    /// correction or a group, mirroring UpdateTimelineEntry.
    /// </summary>
    private static bool ValidTimelineEntry(TimelineEntry e)
    {
        var manual = e.Origin == "manual";
        bool ValidValue(TimelineValue v) =>
            !string.IsNullOrWhiteSpace(v.Finding) && v.Finding.Length <= 4000;
        return e.DocumentId is not null && e.SourceSha256 is not null && e.RelativePath is not null
            && e.Key is not null && e.Source is not null
            && (e.DocumentId.Length == 0
                ? manual && e.SourceSha256.Length == 0 && e.RelativePath.Length == 0
                : e.DocumentId.StartsWith("d-", StringComparison.Ordinal) && ValidHash(e.DocumentId[2..])
                    && (ValidHash(e.SourceSha256) || e.Origin == "ess" && e.SourceSha256.Length == 0)
                    && !string.IsNullOrWhiteSpace(e.RelativePath))
            && ValidValue(e.Source) && (e.Correction is null || ValidValue(e.Correction))
            && (manual ? Guid.TryParseExact(e.Key, "N", out _) && e.Correction is null
                : e.Origin is "research" or "ess" && ValidHash(e.Key)
                    && (e.Hidden || e.Correction is not null || e.Group is not null));
    }

    /// <summary>
    /// A null selection means the whole project. The same snapshot and MakePlan logic is used again
    /// in BuildAsync, so the fingerprints of the two plans can be compared.
    /// </summary>
    internal static ResearchPlan Plan(
        ProjectPaths paths,
        IReadOnlyList<SelectedDocument>? selection,
        string modelName,
        bool retryNeedsReview = false,
        CancellationToken cancellationToken = default)
    {
        ValidateModel(modelName);
        var memory = ProjectMemory.OpenPreparedForValidation(paths, out var project, cancellationToken);
        var snapshot = Load(project, memory.ProjectId, selection, retryNeedsReview, cancellationToken);
        return MakePlan(snapshot, modelName, selection is null, retryNeedsReview);
    }

    internal static ResearchResult Read(
        ProjectPaths paths,
        IReadOnlyList<SelectedDocument>? selection = null,
        CancellationToken cancellationToken = default)
    {
        var memory = ProjectMemory.OpenPreparedForValidation(paths, out var project, cancellationToken);
        return Read(project, memory.ProjectId, selection, cancellationToken);
    }

    internal static ResearchResult Read(
        TxtProject project,
        string projectId,
        IReadOnlyList<SelectedDocument>? selection = null,
        CancellationToken cancellationToken = default) => Result(Load(project, projectId, selection, cancellationToken: cancellationToken));

    /// <summary>
    /// Recomputes the plan from current disk state before running. When there is work to compute
    /// and the plan no longer matches the fingerprint the user approved, the run is refused; when
    /// nothing is ready, a mismatch is tolerated.
    /// </summary>
    internal static async Task<ResearchResult> BuildAsync(
        ProjectPaths paths,
        IReadOnlyList<SelectedDocument>? selection,
        ILocalModel model,
        string expectedPlanFingerprint,
        CancellationToken cancellationToken,
        Action<string>? progress = null,
        Action<ResearchProgress>? detailedProgress = null,
        bool retryNeedsReview = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var memory = ProjectMemory.OpenPreparedForValidation(paths, out var project, cancellationToken);
        var snapshot = Load(project, memory.ProjectId, selection, retryNeedsReview, cancellationToken);
        var plan = MakePlan(snapshot, model.Name, selection is null, retryNeedsReview);
        if (plan.ReadyComputeTasks > 0 && plan.PlanFingerprint != expectedPlanFingerprint)
        {
            throw new InvalidOperationException("Plán čítania sa medzičasom zmenil. Obnov ho a spusti čítanie znova.");
        }
        return await ProduceAsync();

        // Captures snapshot, documents, model and the callbacks from the enclosing method. Its
        // steps are: recapitulation and warm-up, concurrent unit processing, and either a full
        // result or an interruption with partial parts.
        async Task<ResearchResult> ProduceAsync()
        {
            if (snapshot.Units.Count > 0)
            {
                detailedProgress?.Invoke(Progress("Projekt je pripravený na odovzdanie modelu.", 0));
                progress?.Invoke("Rekapitulacia projektu sa preveruje");
                string? waitingMessage = null;
                // Every second the timer repeats the latest waiting message, or reports the
                // project as ready when there is none, so the UI keeps receiving updates during
                // long waits.
                using var refresh = PeriodicTimer.StartNew(TimeSpan.FromSeconds(1), () =>
                {
                    var line = waitingMessage;
                    if (line is null)
                    {
                        progress?.Invoke("Projekt je pripraveny");
                        return;
                    }
                    progress?.Invoke(line);
                    detailedProgress?.Invoke(Progress(line, 0));
                });
                var projectStatus = RuntimeLoading(() => LocalModelReadiness.ProjectRecapitulationAsync(
                    paths,
                    model.Name,
                    cancellationToken,
                    message =>
                    {
                        waitingMessage = message;
                        progress?.Invoke(message);
                        detailedProgress?.Invoke(Progress(message, 0));
                    }));
                // WaitAsync lets cancellation end this wait even if the recapitulation task itself
                // is still running.
                await projectStatus.WaitAsync(cancellationToken);
                // Clearing the shared message makes any further timer tick report readiness
                // instead of a stale wait text.
                waitingMessage = null;
                progress?.Invoke("Projekt je pripraveny");
                progress?.Invoke("Model je pripraveny");
                detailedProgress?.Invoke(Progress("Model je pripravený.", 0));
            }
            if (snapshot.Units.Count > 0)
            {
                await WarmAsync(model, cancellationToken);
                progress?.Invoke("Prebieha citanie dokumentov");
            }

            var documents = snapshot.Documents.ToDictionary(d => d.Document.Id, d => d, StringComparer.Ordinal);
            var totalUnits = snapshot.Units.Count;
            // Counts UTF-8 bytes of every segment's slice of the document text. The offsets index
            // the string returned by ReadDocument. The total only feeds the ETA inputs until the
            // first unit finishes.
            var totalTextBytes = snapshot.Units.Sum(unit => unit.Segments.Sum(
                segment => System.Text.Encoding.UTF8.GetByteCount(snapshot.Project.ReadFullText(
                    documents[segment.Item.Document.Document.Id].Document.Id)[segment.Offset..segment.End])));
            // In retry mode, only units with at least one segment under review are run or counted;
            // this uses the same filter as the task list below.
            var attemptableUnits = snapshot.Units.Count(
                unit => !retryNeedsReview || unit.Segments.Any(segment => segment.Item.Document.Review is not null));
            var unitsPerSecond = new EwmaRate(0.25);
            var outputPerUnit = new EwmaRate(0.25);
            var outputPerTextKilobyte = new EwmaRate(0.25);
            var outputPerKilobyteInGenerationSeconds = new EwmaRate(0.25);
            var vocabularyOutputPerKilobyteInBatches = new EwmaRate(0.25);
            var vocabularyOutputPerTask = new EwmaRate(0.25);
            var vocabulary = new AdaptiveOutputFactor(3d);
            var timeline = new AdaptiveOutputFactor(2d);
            var finishedUnits = 0;
            var finishedTextBytes = 0;
            var finishedGenerationSeconds = 0d;
            var finishedVocabularyBatches = 0d;
            var finishedVocabularyTasks = 0;
            var processedUnits = 0;
            var elapsed = Stopwatch.StartNew();
            List<ResearchPart> interrupted = [];
            try
            {
                // All selected units are started together, and Task.WhenEach hands them back in
                // completion order. Task.Yield makes each lambda return at once, so building the
                // list does not run the synchronous work serially.
                await foreach (var done in Task.WhenEach(Enumerable.Range(0, snapshot.Units.Count)
                    .Where(index => !retryNeedsReview || snapshot.Units[index].Segments
                        .Any(segment => segment.Item.Document.Review is not null))
                    .Select(async index =>
                {
                    await Task.Yield();
                    var unit = snapshot.Units[index];
                    var prompt = snapshot.UnitPrompts[index];
                    var unitTextBytes = unit.Segments.Sum(
                        segment => System.Text.Encoding.UTF8.GetByteCount(snapshot.Project.ReadFullText(
                            documents[segment.Item.Document.Document.Id].Document.Id)[segment.Offset..segment.End]));
                    using var timer = ContentionTolerantStopwatch.StartNew();
                    // Units containing a TotalInput item bypass the per-item retry loop and are
                    // handled entirely by RunWholeUnitAsync.
                    if (unit.Items.Any(i => i.TotalInput))
                    {
                        return await RunWholeUnitAsync(
                            snapshot,
                            documents,
                            unit,
                            model,
                            models => models > 1,
                            cancellationToken);
                    }
                    var integrityFeedback = "";
                    // Attempts run from 0 to 7, so a unit gets at most eight model calls before
                    // the error below.
                    for (var attempt = 0; ; attempt++)
                    {
                        if (attempt > 7)
                        {
                            throw new InvalidOperationException("AI opakovane vratila extrakciu po dvojitej korekcii. Aplikacia nastavila bezpecnu velkost pre kazdy zdroj.");
                        }
                        try
                        {
                            // One task is built per item, and the responses come back aligned by
                            // index with unit.Items, which the projection below relies on.
                            var tasks = unit.Items.Select(item =>
                                new PartTask(item, snapshot.SystemMessage, prompt, integrityFeedback)).ToArray();
                            var responses = await model.GenerateManyForValidationAsync(tasks, cancellationToken);
                            var parts = responses.Select((response, index) =>
                            {
                                // Validate throws on an unusable response, which sends the whole
                                // attempt to the catch block.
                                Validate(snapshot, documents, unit.Items[index], response);
                                return new ResearchPart(
                                    unit.Items[index].Document.Document.Id,
                                    unit.Items[index].Id,
                                    unit.Items[index].StartOffset,
                                    unit.Items[index].EndOffset,
                                    response.Extraction,
                                    (unit.Items[index].Review?.AttemptCount ?? 0) + 1,
                                    DateTimeOffset.UtcNow);
                            }).ToArray();
                            // The write is passed as a delegate instead of being done here; the
                            // consuming loop below invokes it through FinishAsync one unit at a
                            // time.
                            return new FinishedUnit(
                                unit,
                                models => WriteBatch(snapshot, documents, parts),
                                timer.Elapsed.TotalSeconds,
                                responses.Sum(response => response.OutputTokenCount),
                                unitTextBytes,
                                0,
                                0,
                                0);
                        }
                        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
                        {
                            throw;
                        }
                        catch (Exception error)
                        {
                            // Every failure is recorded on each item of the unit. Only errors that
                            // ValidFinalAiNote accepts are retried, with IntegrityRetryText passed
                            // to the model as feedback; any other error ends the whole build.
                            foreach (var item in unit.Items)
                            {
                                SaveFailedReview(snapshot, documents[item.Document.Document.Id], item, error);
                            }
                            if (!ValidFinalAiNote(error))
                            {
                                throw;
                            }
                            integrityFeedback = IntegrityRetryText(error);
                        }
                    }
                })))
                {
                    // Awaiting the completed task rethrows that unit's exception, so the catch
                    // below handles it.
                    var finished = await done;
                    cancellationToken.ThrowIfCancellationRequested();
                    await finished.FinishAsync();
                    // Only the first finished unit is flagged as changing the ETA dimensions.
                    var dimensionsChanged = processedUnits == 0;
                    processedUnits++;
                    finishedUnits += finished.Unit.Segments.Count;
                    finishedTextBytes += finished.TextBytes;
                    finishedGenerationSeconds += finished.GenerationSeconds;
                    finishedVocabularyBatches += finished.VocabularyBatches;
                    finishedVocabularyTasks += finished.VocabularyTasks;
                    unitsPerSecond.Observe(1d, finished.GenerationSeconds);
                    outputPerUnit.Observe(processedUnits, finished.OutputUnits);
                    outputPerTextKilobyte.Observe(finished.TextBytes / 1024d, finished.OutputTokens);
                    outputPerKilobyteInGenerationSeconds.Observe(
                        finished.TextBytes / 1024d * finished.GenerationSeconds,
                        finished.OutputTokens);
                    vocabularyOutputPerKilobyteInBatches.Observe(
                        finished.TextBytes / 1024d * finished.VocabularyBatches,
                        finished.VocabularyOutputTokens);
                    vocabularyOutputPerTask.Observe(finished.VocabularyTasks, finished.VocabularyOutputTokens);
                    vocabulary.Observe(finished.VocabularyActualUnits, finished.VocabularyExpectedUnits);
                    timeline.Observe(finished.TimelineActualUnits, finished.TimelineExpectedUnits);
                    // Remaining seconds is ceil(remaining units / estimated rate), clamped at
                    // zero. For example, 10 attemptable units, 4 finished and a rate of 0.5 per
                    // second give ceil(6 / 0.5) = 12. The value is null when nothing is
                    // attemptable.
                    var remaining = attemptableUnits == 0
                        ? (int?)null
                        : Math.Max(0, (int)Math.Ceiling(
                            (attemptableUnits - finishedUnits) / unitsPerSecond.Value));
                    var rates = new DocumentWorkRates(
                        unitsPerSecond.Value,
                        new WorkComponentRates(
                            outputPerUnit.Value,
                            outputPerTextKilobyte.Value,
                            outputPerKilobyteInGenerationSeconds.Value),
                        new WorkComponentRates(
                            vocabularyOutputPerTask.Value,
                            0,
                            vocabularyOutputPerKilobyteInBatches.Value),
                        new WorkComponentRates(
                            0,
                            0,
                            outputPerKilobyteInGenerationSeconds.Value),
                        vocabulary.Value,
                        timeline.Value);
                    progress?.Invoke("Prebieha citanie dokumentov" + (remaining is { } seconds
                        ? $" | zostava cca {ReadableDuration(seconds)}"
                        : ""));
                    detailedProgress?.Invoke(ResearchProgress.ForDocuments(
                        snapshot.Project.Paths.RootPath,
                        snapshot.Project.Paths.LogDirectory,
                        attemptableUnits == 0 ? 100 : Math.Min(100, finishedUnits * 100 / attemptableUnits),
                        "Dokumenty",
                        $"Zostava priblizne {ReadableDuration(remaining ?? 0)}",
                        remaining is { } remainingSeconds
                            ? TimeSpan.FromSeconds(remainingSeconds)
                            : null,
                        new EtaInputs(
                            attemptableUnits - finishedUnits,
                            finishedUnits,
                            TimeSpan.FromSeconds(finished.GenerationSeconds),
                            elapsed.Elapsed,
                            finishedUnits == 0 ? attemptableUnits : 0,
                            finishedUnits == 0 ? totalTextBytes : 0,
                            finishedGenerationSeconds,
                            dimensionsChanged),
                        rates,
                        ResearchEtaModel.AdaptiveDocuments.ToString()));
                }
            }
            catch (Exception error)
            {
                // On any failure, every part that is still valid on disk is gathered in
                // document-id order and then definition order. Each has no extraction and an
                // attempt count one higher, and they are built into a partial result.
                interrupted = snapshot.Documents
                    .SelectMany(document => document.Definitions.Select((definition, index) => new
                    {
                        Document = document,
                        Definition = definition,
                        Index = index,
                    }))
                    .Where(item => Current(item.Document, item.Definition) is not null)
                    .OrderBy(item => item.Document.Document.Id, StringComparer.Ordinal)
                    .ThenBy(item => item.Index)
                    .Select(item => new ResearchPart(
                        item.Document.Document.Id,
                        item.Definition.Id,
                        item.Definition.StartOffset,
                        item.Definition.EndOffset,
                        null,
                        (Review(item.Document, item.Definition)?.AttemptCount ?? 0) + 1,
                        DateTimeOffset.UtcNow))
                    .ToList();
                try
                {
                    BuildResult(snapshot, interrupted);
                }
                catch (Exception resultError)
                {
                    // A failure while building the partial result is combined with the original
                    // error so neither is lost.
                    error = new AggregateException(error, resultError);
                }
                throw new ResearchInterrupted("Spracujem je prerušený. Dokončené časti zostali uložené.", error);
            }

            // After a successful run, only documents that are fully complete contribute parts to
            // the result.
            var parts = snapshot.Documents.Where(Complete)
                .SelectMany(d => d.Definitions.Select(def => Current(d, def))).Where(p => p is not null).Cast<ResearchPart>().ToList();
            BuildResult(snapshot, parts);
            // A failed summary never fails the build; it is reported as progress at 100% with the
            // error message.
            await ProduceSummaryFromSavedStateAsync();
            detailedProgress?.Invoke(ResearchProgress.Completed(
                snapshot.Project.Paths.RootPath,
                snapshot.Project.Paths.LogDirectory));
            // The returned result is reloaded from disk, so it reflects everything that was just
            // written.
            return Result(Load(project, memory.ProjectId, selection, cancellationToken: cancellationToken));
        }

        async Task ProduceSummaryFromSavedStateAsync()
        {
            try
            {
                progress?.Invoke("Sumarizujem procesne postupy");
                detailedProgress?.Invoke(Progress("Sumarizujem procesne postupy vyjadrenia a vektorove udalosti.", 95));
                await IRProcessSummaryService.ProduceFromSavedStateAsync(
                    snapshot.Project,
                    model,
                    cancellationToken: cancellationToken,
                    progress: message =>
                    {
                        progress?.Invoke(message);
                        detailedProgress?.Invoke(Progress(message, 95));
                    });
                progress?.Invoke("Citanie je dokoncene");
                detailedProgress?.Invoke(Progress("Čítanie dokumentov a sumár sú hotové.", 100));
            }
            catch (Exception error)
            {
                progress?.Invoke("Citanie je dokoncene; sumar procesneho postupu sa doplni neskor");
                detailedProgress?.Invoke(Progress(
                    "Čítanie dokumentov je hotové; sumár sa doplní neskôr. " + error.Message,
                    100));
            }
        }
    }

    /// <summary>
    /// Builds the work snapshot. Only prepared documents inside the validated selection are loaded,
    /// in ordinal id order, so unit composition is deterministic. Each text is hashed and sized for
    /// the passage profile.
    /// </summary>
    private static Snapshot Load(TxtProject project, string projectId, IReadOnlyList<SelectedDocument>? selection, bool retryNeedsReview = false, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ValidateProfileProject(project.Paths, projectId);
        var included = DocumentFiltering.ValidateSelection(project, selection);
        var states = new List<DocumentState>();
        foreach (var document in project.Documents
            .Where(d => included is null || included.Contains(d.Id))
            .OrderBy(d => d.Id, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var text = project.ReadFullText(document.Id);
            states.Add(LoadPassageProfile(project, projectId, document,
                Hash(text),
                System.Text.Encoding.UTF8.GetByteCount(text), cancellationToken) with { RetryNeedsReview = retryNeedsReview });
        }
        var units = new List<WorkUnit>();
        var smallPending = new List<WorkItem>();
        foreach (var state in states)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A saved part with no pending review counts as done; every other definition of the
            // document becomes a work item.
            var completed = state.Saved.Where(p => Review(state, p) is null).Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
            foreach (var definition in state.Definitions.Where(p => !completed.Contains(p.Id)))
            {
                var item = new WorkItem(state, definition);
                // Small documents are batched together, even across documents. The pending batch
                // is flushed before adding an item when it already holds four items or when the
                // enlarged batch would not pass ResearchModel.Fits. For example, a fifth small
                // item starts a new batch.
                if (state.Small)
                {
                    if (smallPending.Count > 0 && (smallPending.Count == 4
                        || !ResearchModel.Fits(Inputs([.. smallPending, item]))))
                    {
                        Flush();
                    }
                    smallPending.Add(item);
                }
                else
                {
                    // Larger documents get one unit per definition, labelled by whether the
                    // document has a single definition.
                    units.Add(Unit(state.Definitions.Count == 1 ? "whole_document" : "split", [item]));
                }
            }
        }
        // Flushes the final partial batch of small items.
        Flush();
        return new Snapshot(project, projectId, states, units);

        void Flush()
        {
            if (smallPending.Count > 0)
            {
                units.Add(Unit("grouped", [.. smallPending]));
                smallPending.Clear();
            }
        }
    }

    /// <summary>
    /// A document counts as small only when it has a single definition and at most 2,000 UTF-8
    /// bytes of text. Historical is checked only when no current stored result exists.
    /// </summary>
    private static DocumentState LoadPassageProfile(
        TxtProject project,
        string projectId,
        ProjectDocument document,
        string preparedHash,
        int textBytes,
        CancellationToken cancellationToken)
    {
        var definitions = Partition(document, preparedHash, project.ReadDocument(document.Id), cancellationToken);
        definitions = WithOffsets(project, document.Id, definitions, cancellationToken);
        var state = new DocumentState(document, preparedHash, definitions, [],
            false, definitions.Count == 1 && textBytes <= 2000);
        var directory = DocumentDirectory(project.Paths, document.Id, false, "v1");
        var stored = ReadStored(directory, projectId, state);
        return state with
        {
            Saved = stored?.Parts ?? [],
            Historical = stored is null && HasHistorical(directory, projectId, state),
        };
    }
}
