/*
 * Reads per-document research profiles and timeline events, and applies, records and undoes manual
 * group edits on the stored timeline. Profile reading checks the project id and the selection,
 * then picks one stored profile per document from a fixed fallback order. Group changes take the
 * stored TimelineFile and the current timeline view and return a new TimelineFile built with
 * `with` expressions. Each real change appends a TimelineGroupEdit to GroupHistory, and undo
 * restores that edit's Before assignments and group definition. The history list is computed
 * newest first, so later active edits can block undoing earlier ones.
 */
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using UglyToad.PdfPig;

static partial class ResearchWorkflow
{
    /// <summary>
    /// Finds the offset of a whole-document fact in the current text. A stored offset is used as
    /// is, but only after CurrentChatFact accepts the fact. Otherwise the quote must occur exactly
    /// once and sit on the stored lines.
    /// </summary>
    static ResearchChatCitation ResolveWholeCitation(WholeResearchFact fact, string text)
    {
        if (fact.StartOffset is { } expected)
        {
            if (!CurrentChatFact(fact, text))
                throw new InvalidOperationException(MissingResearchFinding);
            return new(fact.Quote, expected);
        }

        // With no stored offset, the quote is searched by ordinal. For text "a\nb\nquote\nx" the
        // quote is at offset 4 with two newlines before it, so FirstLine must be 3; the quote has
        // no newline, so LastLine must also be 3.
        var offset = text.IndexOf(fact.Quote, StringComparison.Ordinal);
        var quoteLineCount = fact.Quote.AsSpan().Count('\n');
        // The second IndexOf, from offset + 1, rejects a quote that appears twice, because its
        // position would be ambiguous. The offset < 0 test runs first, so AsSpan(0, offset) never
        // gets a negative length.
        if (offset < 0 || text.IndexOf(fact.Quote, offset + 1, StringComparison.Ordinal) >= 0 ||
            fact.FirstLine != 1 + text.AsSpan(0, offset).Count('\n') ||
            fact.LastLine != fact.FirstLine + quoteLineCount)
            throw new InvalidOperationException(MissingResearchFinding);
        return new(fact.Quote, offset);
    }

    /// <summary>
    /// Resolves the finding, then reads the timeline for that one document at its current hash.
    /// Hidden events are included. Only research-origin events from a current source with matching
    /// source and prepared-text hashes and matching dates are kept. Sorting by date, start offset
    /// and then ordinal key gives a stable order.
    /// </summary>
    internal static ResearchTimelineEvent[] FindTimelineEventsForFinding(
        ProjectPaths paths,
        ResearchFindingReference request,
        bool preferWhole,
        CancellationToken ct = default)
    {
        var finding = ResolveCurrentFinding(paths, request, preferWhole, ct);
        var timeline = ReadTimeline(paths, [new(finding.Document.Id, finding.Document.Sha256)], ct);
        return timeline.Events.Concat(timeline.HiddenEvents)
            .Where(item => item.Origin == "research" && item.SourceCurrent &&
                item.DocumentId == finding.Document.Id &&
                item.SourceSha256 == finding.Document.Sha256 &&
                item.PreparedTextSha256 == finding.PreparedTextSha256 &&
                ResearchEventDates.MatchesFinding(item, finding.Text, finding.Citations))
            .OrderBy(item => item.Date).ThenBy(item => item.StartOffset).ThenBy(item => item.Key, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Opens the prepared project memory to get both the project and its id, then uses the overload
    /// below.
    /// </summary>
    internal static ResearchResult ReadProfiles(
        ProjectPaths paths,
        IReadOnlyList<SelectedDocument>? selection = null,
        CancellationToken cancellationToken = default)
    {
        var memory = ProjectMemory.OpenPreparedForValidation(paths, out var project, cancellationToken);
        return ReadProfiles(project, memory.ProjectId, selection, cancellationToken);
    }

    /// <summary>
    /// A null selection leaves included null, which keeps every document. Profiles come out in
    /// ordinal document-id order, and cancellation is checked before each document.
    /// </summary>
    internal static ResearchResult ReadProfiles(
        TxtProject project,
        string projectId,
        IReadOnlyList<SelectedDocument>? selection = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ValidateProfileProject(project.Paths, projectId);
        var included = DocumentFiltering.ValidateSelection(project, selection);
        var profiles = new List<ResearchProfile>();
        foreach (var document in project.Documents.Where(d => included is null || included.Contains(d.Id))
            .OrderBy(d => d.Id, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            profiles.Add(ReadProfile(project, projectId, document, cancellationToken));
        }
        return new(projectId, profiles);
    }

    /// <summary>
    /// Returns the best profile for one document, even when the project can't be opened. IO, access
    /// and argument errors during opening are swallowed, so only the stored whole and legacy
    /// profiles are tried then.
    /// </summary>
    internal static ResearchProfile ReadLatestLocal(
        ProjectPaths paths, string projectId, string documentId, CancellationToken cancellationToken)
    {
        ValidateProfileProject(paths, projectId);
        TxtProject? project = null;
        try { project = TxtProject.OpenPreparedForValidation(paths, cancellationToken); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { }
        var current = project?.Documents.SingleOrDefault(document => document.Id == documentId);
        if (current is not null)
        {
            var profile = ReadProfile(project!, projectId, current, cancellationToken);
            // A current document with neither a summary nor any completed unit counts as having no
            // profile, so the legacy profile is used instead.
            return profile.Summary is null && profile.CompletedUnits <= 0
                ? LatestLegacy(paths, projectId, documentId)
                : profile;
        }
        var whole = LatestWhole(paths, projectId, documentId);
        return whole is null ? LatestLegacy(paths, projectId, documentId) : WholeProfile(whole);
    }

    /// <summary>
    /// Fallback order: a whole profile for the current text hash, then a passage profile with
    /// completed units, then partial local sections, then the latest whole profile of any text, and
    /// finally the empty passage profile.
    /// </summary>
    static ResearchProfile ReadProfile(
        TxtProject project, string projectId, ProjectDocument document, CancellationToken cancellationToken)
    {
        var text = project.ReadFullText(document.Id);
        var textSha256 = Hash(text);
        var whole = ReadCurrentWhole(project.Paths, projectId, document, textSha256);
        if (whole is not null)
            return WholeProfile(whole, document.Sha256, textSha256);

        // Size in UTF-8 bytes, not in characters; passage and section reading use it together with
        // the text hash.
        var textBytes = Encoding.UTF8.GetByteCount(text);
        var state = LoadPassageProfile(project, projectId, document, textSha256, textBytes, cancellationToken);
        var chunked = PassageProfile(project, state);
        if (chunked.CompletedUnits > 0)
            return chunked;
        var partial = ReadPartialLocalSections(project, projectId, document, textSha256, text, textBytes, cancellationToken);
        if (partial is not null) return partial;

        var latestWhole = LatestWhole(project.Paths, projectId, document.Id);
        // The latest whole profile may describe older text. It is given the current passage total
        // and byte size, so those figures match the current document.
        if (latestWhole is not null)
            return WholeProfile(latestWhole, document.Sha256, textSha256) with
            {
                TotalPassages = chunked.TotalPassages,
                TextBytes = textBytes
            };
        return chunked;
    }

    /// <summary>
    /// projectId must be a 32-hex-digit GUID in "N" form (no hyphens) and must not be all zeros.
    /// When the paths expect a project, the two ids must also match, ignoring case. Failure throws
    /// IOException.
    /// </summary>
    static void ValidateProfileProject(ProjectPaths paths, string projectId)
    {
        if (!(Guid.TryParseExact(projectId, "N", out var parsed) && parsed != Guid.Empty) ||
            !(paths.ExpectedProjectId is not { } expected ||
              string.Equals(expected, projectId, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Profil rešerše nepatrí do aktuálneho projektu.");
    }

    /// <summary>
    /// Combines the sources for the selection with the stored timeline file of the same project id.
    /// </summary>
    internal static ResearchTimelineResult ReadTimeline(
        ProjectPaths paths,
        IReadOnlyList<SelectedDocument>? selection,
        CancellationToken ct = default)
    {
        var sources = ReadTimelineSources(paths, selection, ct);
        return TimelineView(sources, ReadTimelineFile(paths, sources.ProjectId));
    }

    static TimelineSources ReadTimelineSources(
        ProjectPaths paths,
        IReadOnlyList<SelectedDocument>? selection,
        CancellationToken ct)
    {
        var memory = ProjectMemory.OpenPreparedForValidation(paths, out var project, ct);
        return ReadTimelineSources(project, memory.ProjectId, selection, ct);
    }

    /// <summary>
    /// Appends one history entry with a fresh "N" id and the current UTC time. A null history is
    /// treated as empty. The stored file is not changed; a copy is returned.
    /// </summary>
    static TimelineFile RecordTimelineGroupEdit(
        TimelineFile stored,
        string operation,
        string groupName,
        string? previousGroupName,
        IReadOnlyList<TimelineAssignmentEdit> assignments,
        IReadOnlyList<string> eventLabels,
        TimelineTermGroup? definitionBefore,
        TimelineTermGroup? definitionAfter)
    {
        var edit = new TimelineGroupEdit(
            Guid.NewGuid().ToString("N"), operation, DateTimeOffset.UtcNow,
            groupName, previousGroupName, assignments, eventLabels, definitionBefore, definitionAfter);
        return stored with
        {
            GroupHistory = [.. stored.GroupHistory ?? [], edit]
        };
    }

    /// <summary>
    /// Builds the short label kept with a history entry: date (day, month, year, no leading zeros),
    /// then the path if there is one, then the finding. The finding is cut at 90 characters and the
    /// path at 115.
    /// </summary>
    static string GroupEditEventLabel(ResearchTimelineEvent item)
    {
        static string Preview(string value, int maxLength)
        {
            // If the cut would fall inside a surrogate pair, it moves one character earlier.
            // Control characters become spaces, and "…" is added only when something was cut, e.g.
            // 100 characters give 90 plus "…".
            var candidateEnd = Math.Min(maxLength, value.Length);
            if (candidateEnd < value.Length && char.IsHighSurrogate(value[candidateEnd - 1])) candidateEnd--;
            var prefix = string.Concat(value.Take(candidateEnd).Select(character => char.IsControl(character) ? ' ' : character)).Trim();
            return candidateEnd < value.Length ? prefix + "…" : prefix;
        }
        var date = FormattableString.Invariant($"{item.Date:d. M. yyyy}");
        var statement = Preview(item.Finding, 90);
        return string.IsNullOrWhiteSpace(item.RelativePath)
            ? date + " · " + statement
            : $"{date} · {Preview(item.RelativePath, 115)} · {statement}";
    }

    /// <summary>
    /// The change must carry only a valid history id and no keys, group id or group name. Whether
    /// undo is allowed comes from the view's history item, which TimelineGroupHistory has already
    /// computed.
    /// </summary>
    static TimelineFile UndoTimelineGroupChange(
        TimelineChange change, TimelineFile stored, ResearchTimelineResult view)
    {
        if (!ValidManualGroupId(change.HistoryId) || change.Keys is not null ||
            change.GroupId is not null || change.GroupName is not null)
            throw new ArgumentException("Na vrátenie úpravy vyber jeden záznam z histórie skupín.");
        var item = view.GroupHistory.FirstOrDefault(candidate => candidate.Id == change.HistoryId) ??
            throw new InvalidOperationException("Táto úprava skupín už nie je dostupná.");
        if (!item.CanUndo)
            throw new InvalidOperationException(item.UndoBlockedReason ?? "Táto úprava už bola vrátená.");

        // GroupHistory can't be null here, because the view found the item in it; the index points
        // to the same edit by id.
        var history = stored.GroupHistory!.ToArray();
        var index = Array.FindIndex(history, candidate => candidate.Id == item.Id);
        var edit = history[index];
        var entries = stored.Entries.ToDictionary(entry => entry.Key, StringComparer.Ordinal);
        var groups = (stored.Groups ?? []).ToDictionary(group => group.Id, StringComparer.Ordinal);
        foreach (var assignment in edit.Assignments)
        {
            // Each event gets back its Before group. If its entry no longer exists, the recorded
            // Fallback is used as the base.
            var current = entries.GetValueOrDefault(assignment.Key) ?? assignment.Fallback;
            UpdateTimelineEntry(entries, current with { Group = assignment.Before });
        }
        // A rename brings back the old definition; a create or split removes the group it made.
        // Other operations have neither definition.
        if (edit.DefinitionBefore is { } previous) groups[previous.Id] = previous;
        else if (edit.DefinitionAfter is { } created) groups.Remove(created.Id);
        var now = DateTimeOffset.UtcNow;
        // UndoneUtc is kept no earlier than ChangedUtc, because ValidTimelineGroupHistory rejects
        // an undo time before the change time, for example after the clock moves back.
        history[index] = edit with { UndoneUtc = now < edit.ChangedUtc ? edit.ChangedUtc : now };
        return stored with
        {
            Entries = entries.Values.ToArray(),
            Groups = groups.Values.ToArray(),
            GroupHistory = history
        };
    }

    /// <summary>
    /// Walks the edits from newest to oldest. Keys, created group ids and referenced group ids of
    /// later active edits are collected in sets. An edit can be undone only if it is still active,
    /// no later edit touches its events or groups, and its events still hold its After state. The
    /// result is newest first.
    /// </summary>
    static IReadOnlyList<TimelineGroupHistoryItem> TimelineGroupHistory(TimelineFile stored)
    {
        if (stored.GroupHistory is not { Count: > 0 } edits) return [];
        var entries = stored.Entries.ToDictionary(entry => entry.Key, StringComparer.Ordinal);
        var groups = (stored.Groups ?? []).ToDictionary(group => group.Id, StringComparer.Ordinal);
        var laterAssignments = new HashSet<string>(StringComparer.Ordinal);
        var laterDefinitions = new HashSet<string>(StringComparer.Ordinal);
        var laterReferences = new HashSet<string>(StringComparer.Ordinal);
        // Blocks undo when an assignment's After state is hidden, a later edit changed the same
        // event, or the event's current group differs from After. A missing entry is compared
        // through its Fallback.
        bool UsesExcludedState(TimelineGroupEdit edit)
        {
            foreach (var assignment in edit.Assignments)
            {
                var current = entries.GetValueOrDefault(assignment.Key);
                if (current is { Hidden: true } || laterAssignments.Contains(assignment.Key)) return true;
                if ((current is not null && current.Group != assignment.After) ||
                    (current is null && assignment.After is not null))
                    return true;
            }
            return false;
        }
        var result = new List<TimelineGroupHistoryItem>(edits.Count);
        for (var index = edits.Count - 1; index >= 0; index--)
        {
            var edit = edits[index];
            // Reasons are checked in order: changed event state, then a later edit of the group
            // this edit created, then a later edit naming any Before or After group. Undone edits
            // get no reason, but CanUndo stays false.
            var reason = edit.UndoneUtc.HasValue ? null
                : UsesExcludedState(edit) ? "Vrátenie blokuje zmenený stav vybraných udalostí."
                : edit.DefinitionAfter is { } created && laterDefinitions.Contains(created.Id) ? "Vrátenie blokuje neskoršia úprava vytvorenej skupiny."
                : edit.Assignments.Any(assignment => laterReferences.Contains(assignment.Before?.GroupId ?? "") ||
                    laterReferences.Contains(assignment.After?.GroupId ?? "")) ? "Vrátenie blokuje neskoršia úprava niektorej z dotknutých skupín."
                : null;
            result.Add(new(edit.Id, edit.Operation, edit.ChangedUtc, edit.GroupName,
                edit.PreviousGroupName, edit.Assignments.Count, edit.EventLabels, edit.UndoneUtc,
                !edit.UndoneUtc.HasValue && reason is null, reason));
            // Only active edits fill the later sets, so an undone edit never blocks older ones.
            if (!edit.UndoneUtc.HasValue)
            {
                if (edit.DefinitionAfter is { } definition) laterDefinitions.Add(definition.Id);
                foreach (var assignment in edit.Assignments)
                {
                    laterAssignments.Add(assignment.Key);
                    if (assignment.Before?.GroupId is { } previous) laterReferences.Add(previous);
                    if (assignment.After?.GroupId is { } next) laterReferences.Add(next);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Checks the shape of stored history and returns false on the first bad edit.
    /// </summary>
    static bool ValidTimelineGroupHistory(TimelineFile stored)
    {
        // A rename needs both definitions with the same id, different labels and the after state
        // marked Renamed. Create and split need only a new manual, unrenamed group. Other
        // operations carry no definition.
        bool ValidDefinitionChange(TimelineGroupEdit edit) => edit.Operation switch
        {
            "group-rename" => edit.DefinitionBefore is { } previous &&
                ValidTimelineGroup(previous) &&
                edit.DefinitionAfter is { Renamed: true } renamed &&
                ValidTimelineGroup(renamed) &&
                previous.Id == renamed.Id &&
                previous.Label != renamed.Label,
            "group-create" or "group-split" => edit.DefinitionBefore is null &&
                edit.DefinitionAfter is { Manual: true, Renamed: false } created &&
                ValidTimelineGroup(created),
            _ => edit.DefinitionBefore is null && edit.DefinitionAfter is null
        };
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var edit in stored.GroupHistory ?? [])
        {
            // Ids must be unique and UndoneUtc must not come before ChangedUtc. There must be
            // exactly min(assignments, 5) clean labels, as ChangeTimelineGroups records, and
            // assignment keys must be unique. An edit has no assignments exactly when it is a
            // rename.
            if (edit is null ||
                !ValidManualGroupId(edit.Id) || !ids.Add(edit.Id) ||
                !IsRecordedGroupOperation(edit.Operation) ||
                edit.ChangedUtc == default ||
                edit.UndoneUtc.HasValue && edit.UndoneUtc.Value < edit.ChangedUtc ||
                !ValidOptionalLabel(edit.GroupName) ||
                !ValidOptionalLabel(edit.PreviousGroupName) ||
                !ValidDefinitionChange(edit) ||
                edit.Assignments is null || edit.Assignments.Count > MaxGroupsPerChange ||
                edit.EventLabels is null ||
                edit.EventLabels.Count != Math.Min(edit.Assignments.Count, 5) ||
                edit.EventLabels.Any(label => string.IsNullOrWhiteSpace(label) ||
                    label.Length > ReviewSurroundingCharacters || label.Any(char.IsControl)) ||
                edit.Assignments.Any(assignment => !ValidAssignmentEdit(assignment)) ||
                edit.Assignments.DistinctBy(assignment => assignment.Key).Count() != edit.Assignments.Count ||
                ((edit.Operation == "group-rename") != (edit.Assignments.Count == 0)))
                return false;
        }
        return true;
    }

    /// <summary>
    /// group-undo is accepted as a request but never stored; an undo only stamps UndoneUtc on an
    /// existing edit.
    /// </summary>
    static bool IsGroupOperation(string operation) =>
        operation == "group-undo" || IsRecordedGroupOperation(operation);

    static bool IsRecordedGroupOperation(string operation) =>
        operation is "group-create" or "group-assign" or "group-rename" or "group-split" or "group-detach" or "group-reset";

    /// <summary>
    /// Applies one group request to the stored file. Event-level fields are rejected, and undo is
    /// handled separately.
    /// </summary>
    static TimelineFile ChangeTimelineGroups(
        ProjectPaths paths,
        TimelineChange change,
        TimelineSources sources,
        TimelineFile stored,
        ResearchTimelineResult view,
        CancellationToken ct)
    {
        if (change.Key is not null || change.Document is not null || change.Finding is not null || change.Date.HasValue)
            throw new ArgumentException("Pri úprave skupiny zadaj iba skupinu a vybrané udalosti.");
        if (change.Operation == "group-undo")
            return UndoTimelineGroupChange(change, stored, view);
        // assign, rename and split need an existing target id; create, rename and split need a
        // name. detach and reset need neither, and only undo may carry a history id.
        var assignsToGroup = change.Operation is "group-assign" or "group-rename" or "group-split";
        var namesGroup = change.Operation is "group-create" or "group-rename" or "group-split";
        if (!assignsToGroup && change.GroupId is not null ||
            !namesGroup && change.GroupName is not null || change.HistoryId is not null)
            throw new ArgumentException("Neplatné údaje operácie so skupinou.");
        var requestedName = namesGroup ? GroupName(change.GroupName) : null;
        // The target must be one of the view's term groups, so only a group inside the shown range
        // can be chosen.
        var target = assignsToGroup
            ? view.TermGroups.FirstOrDefault(item => item.Id == change.GroupId) ??
                throw new InvalidOperationException("Skupina už nie je dostupná v zobrazenom rozsahu časovej osi.")
            : null;
        var groups = (stored.Groups ?? []).ToDictionary(item => item.Id, StringComparer.Ordinal);
        // A rename selects no events. An unchanged label returns stored as is, and no history
        // entry is added.
        if (change.Operation == "group-rename")
        {
            if (change.Keys is { Length: > 0 })
                throw new ArgumentException("Na premenovanie vyber iba skupinu.");
            var renamedFrom = target!;
            if (renamedFrom.Label == requestedName)
                return stored;
            var renamed = renamedFrom with { Label = requestedName, Renamed = true };
            groups[renamed.Id] = renamed;
            var namedStored = stored with { Groups = groups.Values.ToArray() };
            return RecordTimelineGroupEdit(namedStored, change.Operation, requestedName!, renamedFrom.Label, [], [], renamedFrom, renamed);
        }
        var events = GroupEvents(view, change.Keys);
        // For a split, every selected event must be in the source group, and at least one event
        // must stay behind.
        if (change.Operation == "group-split")
        {
            var sourceGroupId = target!.Id;
            if (events.Any(item => item.TermGroup.Id != sourceGroupId))
                throw new InvalidOperationException("Pri rozdelení označ iba udalosti jednej skupiny.");
            var moved = events.Select(item => item.Key).ToHashSet(StringComparer.Ordinal);
            var checkedView = view;
            // When the view covers only part of the project, events of the source group may lie
            // outside it. The check is then repeated on a view over all documents before the split
            // is rejected.
            if (!sources.WholeProject && !StillRemainsInTarget())
            {
                checkedView = TimelineView(ReadTimelineSources(paths, null, ct), stored);
            }
            bool StillRemainsInTarget() => checkedView.Events.Concat(checkedView.HiddenEvents)
                .Any(item => item.TermGroup.Id == sourceGroupId && !moved.Contains(item.Key));
            if (!StillRemainsInTarget())
                throw new ArgumentException("Pri rozdelení ponechaj v pôvodnej skupine aspoň jednu udalosť.");
        }
        // create and split make a new manual group with a fresh id. TryAdd keeps any stored
        // definition of an existing target.
        var destinationGroup = change.Operation is "group-create" or "group-split"
            ? new TimelineTermGroup(Guid.NewGuid().ToString("N"), requestedName!, true, false)
            : null;
        target = destinationGroup ?? target;
        if (target is not null)
            groups.TryAdd(target.Id, target);
        var targetGroupId = target?.Id;
        // reset stores a null assignment. Every other operation stores an assignment to the target
        // id, and for detach that id is null.
        var targetAssignment = change.Operation == "group-reset" ? null : new TimelineGroupAssignment(targetGroupId);
        var entries = stored.Entries.ToDictionary(item => item.Key, StringComparer.Ordinal);
        var assignments = new List<TimelineAssignmentEdit>();
        var eventLabels = new List<string>(5);
        var previousGroups = new HashSet<TimelineTermGroup>();
        var restoredAutomaticGroups = new HashSet<TimelineTermGroup>();
        foreach (var item in events)
        {
            var current = FindTimelineEntry(entries, item);
            // Events that already have this assignment are skipped, so repeating a request records
            // nothing for them.
            if (current.Group == targetAssignment) continue;
            // Only reset stores a fallback: the entry without correction and not hidden, used
            // later when the entry is missing.
            var fallback = targetAssignment is null ? current with { Correction = null, Hidden = false } : null;
            assignments.Add(new(item.Key, current.Group, targetAssignment, fallback));
            if (eventLabels.Count < 5)
                eventLabels.Add(GroupEditEventLabel(item));
            previousGroups.Add(item.TermGroup);
            if (targetAssignment is null) restoredAutomaticGroups.Add(item.AutomaticTermGroup);
            UpdateTimelineEntry(entries, current with { Group = targetAssignment });
        }
        // Nothing changed, so no history entry is added.
        if (assignments.Count == 0)
            return stored;
        var updated = stored with { Entries = entries.Values.ToArray(), Groups = groups.Values.ToArray() };
        // For reset, with no target, the history name comes from the restored automatic groups;
        // the previous name always comes from the groups the events left.
        return RecordTimelineGroupEdit(updated, change.Operation, target?.Label ?? NeutralGroup(restoredAutomaticGroups),
            NeutralGroup(previousGroups), assignments, eventLabels, null, destinationGroup);
    }

    /// <summary>
    /// Checks the selected keys: 1 to MaxGroupsPerChange valid ids with no duplicates, each found
    /// among the view's visible events. Hidden events can't be selected. The result follows view
    /// order, not key order.
    /// </summary>
    static ResearchTimelineEvent[] GroupEvents(ResearchTimelineResult view, string[]? keys)
    {
        if (keys is not { Length: > 0 and <= MaxGroupsPerChange } || keys.Any(key => !ValidGroupId(key)))
            throw new ArgumentException("Označ 1 až 200 udalostí a zopakuj úpravu skupiny.");
        var distinct = keys.ToHashSet(StringComparer.Ordinal);
        if (distinct.Count != keys.Length)
            throw new ArgumentException("Výber obsahuje opakovanú udalosť.");
        var selected = view.Events.Where(item => distinct.Contains(item.Key)).ToArray();
        if (selected.Length != keys.Length)
            throw new InvalidOperationException("Niektorá udalosť už nie je v zobrazenom rozsahu časovej osi.");
        return selected;
    }
}
