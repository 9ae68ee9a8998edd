/*
 * Stores a project's user-written notes ("facts") in JSON files under the project state directory,
 * each with an append-only revision history and an optional group assignment. Every operation
 * first reads the project identity from memory.json and then reads and fully validates the facts
 * file, plus the groups file when it is needed. Just before writing or returning, it re-reads the
 * identity, so a project swapped mid-operation raises an IOException. Writers take an exclusive
 * lock file, compare the caller's expected revision with the stored one, and replace files through
 * a flushed temporary file. Links to quoted passages are checked again against the prepared
 * sources on each read, so every view reports whether its quote still matches.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Text.Json.Serialization;

/// <summary>Vlastné poznatky používateľa; súbor nikdy nemení model ani zdroj.</summary>
internal static class UserKnowledge
{
    /// <summary>
    /// These limits apply both to incoming input and to stored files. MaxFacts counts archived
    /// facts too, and MaxRevisions caps the history of each fact.
    /// </summary>
    internal const int MaxTextLength = 2000;
    internal const int MaxQuoteLength = 4000;
    internal const int MaxFacts = 200;
    internal const int MaxRevisions = 100;
    /// <summary>
    /// Size limits for the facts and groups files. Reads reject files that are empty or larger, and
    /// writes refuse to produce larger ones.
    /// </summary>
    private const int MaxBytes = 16 * 1024 * 1024;
    private const int MaxGroups = 100;
    private const int MaxGroupNameLength = 100;
    private const int MaxGroupBytes = 256 * 1024;
    private const string InvalidGroups = "Skupiny poznatkov majú neplatný formát alebo patria inému projektu.";
    /// <summary>
    /// Web defaults give camelCase names, and the encoder writes non-ASCII letters unescaped. The
    /// Respect* and Disallow settings make deserialization throw JsonException on missing required
    /// values, nulls in non-nullable members or unknown properties; the readers turn that into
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
    /// <summary>
    /// One note: its id and its full history, oldest first. The last entry is the current state,
    /// and History[0] supplies the creation time.
    /// </summary>
    private sealed record Fact(string Id, IReadOnlyList<UserKnowledgeRevision> History);
    /// <summary>
    /// Shape of facts-v1.json. ReadFile accepts only Version 1 and only the caller's project id.
    /// </summary>
    private sealed record Stored(int Version, string ProjectId, IReadOnlyList<Fact> Facts);
    /// <summary>
    /// Shape of groups-v1.json. Revision is replaced with a new Guid on every write and serves as
    /// the concurrency token. Assignments maps a fact id to a group id, so a fact belongs to at
    /// most one group.
    /// </summary>
    private sealed record StoredGroups(
        int Version,
        string ProjectId,
        Guid Revision,
        IReadOnlyList<UserKnowledgeGroup> Groups,
        Dictionary<string, string> Assignments);

    /// <summary>
    /// Returns active facts whose link no longer verifies against the given prepared project, for
    /// example after a document was prepared again with different content. Archived and unlinked
    /// facts are skipped, and the views are built with a null project so their current flag is
    /// false.
    /// </summary>
    internal static IReadOnlyList<UserKnowledgeFactView> ReadUnverifiedLinkedFacts(
        ProjectPaths paths,
        TxtProject project,
        string projectId,
        CancellationToken ct)
    {
        RequireSameProject(paths, projectId);
        var stored = ReadFile(DirectoryFor(paths, false), projectId);
        var result = new List<UserKnowledgeFactView>();
        foreach (var fact in stored.Facts)
        {
            ct.ThrowIfCancellationRequested();
            var current = fact.History[^1];
            if (current.Archived || current.Link is null) continue;
            if (!IsCurrent(current.Link, project, checkPath: true))
            {
                result.Add(View(fact, project: null));
            }
        }
        // Checks the identity again after the loop, so results computed for a project swapped
        // meanwhile are not returned.
        RequireSameProject(paths, projectId);
        return result;
    }

    /// <summary>
    /// Reads without taking the lock and relies on writers replacing files by a single move. Groups
    /// are read only when requested; otherwise the view has no group ids and an empty groups list.
    /// </summary>
    internal static UserKnowledgeView Read(ProjectPaths paths, bool includeGroups = false)
    {
        var projectId = ReadProjectId(paths);
        var directory = DirectoryFor(paths, create: false);
        var stored = ReadFile(directory, projectId);
        StoredGroups? groups = includeGroups
            ? ReadGroups(directory, projectId)
            : null;
        return BuildView(paths, stored, groups);
    }

    private static UserKnowledgeView BuildView(
        ProjectPaths paths,
        Stored stored,
        StoredGroups? groups)
    {
        // Prepared sources are opened only when some current revision has a link. If they cannot
        // be read, TryReadSource yields null and every linked fact shows as not current, instead
        // of the whole read failing.
        TxtProject? source = stored.Facts.Any(f => f.History[^1].Link is not null)
            ? TryReadSource(paths)
            : null;
        // Checked after the source read, so a project change during that slower step is still
        // caught.
        RequireSameProject(paths, stored.ProjectId);
        var items = stored.Facts.Select(f => View(f, source) with
        {
            GroupId = groups?.Assignments.GetValueOrDefault(f.Id)
        });
        return new UserKnowledgeView(
            stored.ProjectId,
            items.ToArray())
        {
            Groups = groups?.Groups ?? [],
            GroupsRevision = (groups?.Revision ?? Guid.Empty).ToString("N")
        };
    }

    /// <summary>
    /// Returns one historical revision, numbered from 1, with a flag telling whether that
    /// revision's own link still verifies against today's sources. For example, revision 3 of a
    /// fact with 5 entries reads History[2].
    /// </summary>
    internal static UserKnowledgeRevisionView ReadRevision(
        ProjectPaths paths,
        string factId,
        int revision)
    {
        if (!ValidId(factId) || revision < 1)
        {
            throw new ArgumentException("Neplatná identita alebo revízia poznatku.");
        }
        var projectId = ReadProjectId(paths);
        var fact = ReadFile(DirectoryFor(paths, false), projectId).Facts
            .SingleOrDefault(item => item.Id == factId)
            ?? throw new KeyNotFoundException("Poznatok v tomto projekte neexistuje.");
        if (revision > fact.History.Count)
        {
            throw new KeyNotFoundException("Revízia poznatku v tomto projekte neexistuje.");
        }
        var item = fact.History[revision - 1];
        // A revision without a link always counts as current. A linked revision counts as not
        // current when the sources cannot be read.
        var current = item.Link is null || IsCurrent(item.Link, TryReadSource(paths), checkPath: true);
        RequireSameProject(paths, projectId);
        return new UserKnowledgeRevisionView(factId, fact.History.Count, item, current);
    }

    /// <summary>
    /// Filters the full view, so link checks still run for archived facts before they are dropped.
    /// </summary>
    internal static IReadOnlyList<UserKnowledgeFactView> ReadActive(ProjectPaths paths) =>
        Read(paths).Facts.Where(f => !f.Archived).ToArray();

    /// <summary>
    /// Adds a new fact at revision 1. The lock spans the read, the limit check, link validation and
    /// the write, so two concurrent creations cannot both pass the 200-fact limit on the same
    /// snapshot.
    /// </summary>
    internal static UserKnowledgeFactView Create(
        ProjectPaths paths,
        string text,
        UserKnowledgeActor actor,
        UserKnowledgeLink? link = null)
    {
        text = ValidateText(text);
        ValidateActor(actor);
        var projectId = ReadProjectId(paths);
        var directory = DirectoryFor(paths, create: true);
        using var _ = Lock(directory);
        var stored = ReadFile(directory, projectId);
        if (stored.Facts.Count >= MaxFacts)
        {
            throw new InvalidOperationException($"Projekt môže mať najviac {MaxFacts} vlastných poznatkov vrátane archivovaných.");
        }
        // A new link must be verified, so the source is read with ReadSourceForWrite, which throws
        // when documents are unavailable instead of returning null.
        TxtProject? source = link is null ? null : ReadSourceForWrite(paths);
        // Besides checking the link, ValidateLink fills RelativePath from the current passage,
        // which the stored link shape requires.
        var checkedLink = ValidateLink(link, source);
        var revision = new UserKnowledgeRevision(1, DateTime.UtcNow, "create", text, false, actor, checkedLink);
        // The id is "u-" plus 32 hex digits, the 34-character form that ValidId accepts.
        var fact = new Fact("u-" + Guid.NewGuid().ToString("N"), [revision]);
        RequireSameProject(paths, projectId);
        // The write goes through EncodeFacts, which may refuse it when the size reserve would be
        // exceeded; in that case nothing is changed.
        WriteFile(directory, stored with { Facts = [.. stored.Facts, fact] });
        return View(fact, source);
    }

    /// <summary>
    /// Appends one revision: edit replaces text and link, while archive and restore only flip the
    /// archived flag. expectedRevision must equal the current revision number, so a change based on
    /// a stale view fails instead of overwriting a newer revision.
    /// </summary>
    internal static UserKnowledgeFactView Update(
        ProjectPaths paths,
        string id,
        int expectedRevision,
        string action,
        UserKnowledgeActor actor,
        string? text = null,
        UserKnowledgeLink? link = null)
    {
        if (!ValidId(id) || expectedRevision < 1 || action is not ("edit" or "archive" or "restore"))
        {
            throw new ArgumentException("Neplatná identita, revízia alebo operácia poznatku.");
        }
        ValidateActor(actor);
        // Edit requires text. Archive and restore must not carry text or a link, because they copy
        // both from the current revision, which ValidFact later demands.
        if (action == "edit") text = ValidateText(text);
        else if (text is not null || link is not null) throw new ArgumentException("Archivácia ani obnovenie nemenia text alebo väzbu na zdroj.");
        var projectId = ReadProjectId(paths);
        var directory = DirectoryFor(paths, create: true);
        using var _ = Lock(directory);
        var stored = ReadFile(directory, projectId);
        var fact = stored.Facts.SingleOrDefault(f => f.Id == id)
            ?? throw new KeyNotFoundException("Poznatok v tomto projekte neexistuje.");
        var current = fact.History[^1];
        if (current.Revision != expectedRevision)
        {
            throw new InvalidOperationException("Poznatok sa medzičasom zmenil. Obnov prehľad pred uložením.");
        }
        // Once a history holds 100 entries, no further change is accepted, and the history is kept
        // rather than trimmed.
        if (fact.History.Count >= MaxRevisions)
        {
            throw new InvalidOperationException($"Poznatok dosiahol limit {MaxRevisions} revízií; história zostala zachovaná.");
        }
        // With 99 entries only archive is accepted, so the last free slot stays reserved for
        // archiving.
        if (fact.History.Count == MaxRevisions - 1 && action != "archive")
        {
            throw new InvalidOperationException("Posledná dostupná revízia je vyhradená na archiváciu poznatku; história zostala zachovaná.");
        }
        // Archiving an archived fact or restoring an active one is rejected, because ValidFact
        // requires those actions to flip the flag.
        if (action == "archive" && current.Archived || action == "restore" && !current.Archived)
        {
            throw new InvalidOperationException("Stav poznatku už nezodpovedá požadovanej operácii. Obnov prehľad.");
        }
        // An edit with a new link needs the strict source read. Archive and restore keep the old
        // link and read the source only tolerantly, to set the current flag in the returned view.
        // An edit without a link reads nothing and drops any existing link, since
        // ValidateLink(null) returns null.
        TxtProject? source = (action == "edit" ? link : current.Link) is null ? null
            : action == "edit" ? ReadSourceForWrite(paths) : TryReadSource(paths);
        var nextLink = action == "edit" ? ValidateLink(link, source) : current.Link;
        var now = DateTime.UtcNow;
        // Clamps the timestamp so a clock set back cannot produce a revision older than the one
        // before it, which ValidFact would reject on the next read.
        if (now < current.CreatedUtc) now = current.CreatedUtc;
        // Archived becomes true for archive and false for restore; an edit keeps the previous
        // state, so editing an archived fact leaves it archived.
        var next = new UserKnowledgeRevision(
            current.Revision + 1,
            now,
            action,
            text ?? current.Text,
            action == "archive" || action == "edit" && current.Archived,
            actor,
            nextLink);
        // The earlier revisions stay as they are; the new revision is appended after them.
        var updated = fact with { History = [.. fact.History, next] };
        RequireSameProject(paths, projectId);
        WriteFile(directory, stored with
        {
            Facts = [.. stored.Facts.Select(f => f.Id == id ? updated : f)]
        });
        return View(updated, source);
    }

    /// <summary>
    /// Projects a fact to its current state: the created time comes from the first revision, the
    /// updated time and content from the last, and the full history is attached. Unlinked facts
    /// count as current; linked ones are checked against the given project, and a null project
    /// marks them not current.
    /// </summary>
    private static UserKnowledgeFactView View(Fact fact, TxtProject? project)
    {
        var current = fact.History[^1];
        return new UserKnowledgeFactView(
            fact.Id,
            current.Revision,
            current.Text,
            current.Archived,
            fact.History[0].CreatedUtc,
            current.CreatedUtc,
            current.Actor,
            current.Link,
            current.Link is null || IsCurrent(current.Link, project, checkPath: true),
            fact.History);
    }

    /// <summary>
    /// Trims before measuring, so "  a  " is stored as "a". ValidFact relies on this by rejecting
    /// stored text that trimming would change.
    /// </summary>
    private static string ValidateText(string? text)
    {
        text = text?.Trim();
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxTextLength || text.Contains('\0'))
        {
            throw new ArgumentException($"Poznatok musí mať 1 až {MaxTextLength} znakov bez nulových znakov.");
        }
        return text;
    }

    /// <summary>
    /// Accepts exactly two actor forms: "local_unverified" with no user id, or "verified_local"
    /// with a non-empty user id. Any other kind or combination is rejected.
    /// </summary>
    private static void ValidateActor(UserKnowledgeActor? actor)
    {
        if (actor is null
            || !(actor.Kind == "local_unverified" && actor.UserId is null
                || actor.Kind == "verified_local" && actor.UserId is { } userId && userId != Guid.Empty))
        {
            throw new ArgumentException("Neplatná totožnosť autora poznatku.");
        }
    }

    /// <summary>
    /// Checks a link's fields without looking at the sources. Document and passage ids are "d-" and
    /// "p-" plus 64 lowercase hex digits, and the source hash has the same form. The quote must be
    /// nonblank, at most 4000 characters and free of NUL, and the relation must be context or
    /// contradicts. Either StartOffset and PreparedTextSha256 are both null (a passage link), or
    /// both are set and the quote is at most 1200 characters (a range link).
    /// </summary>
    private static bool ValidLinkShape(UserKnowledgeLink link, bool stored)
    {
        var valid = HashId(link.DocumentId, "d-") && HashId(link.PassageId, "p-") && Hash(link.SourceSha256)
            && link.StartIndex >= 0 && !string.IsNullOrWhiteSpace(link.Quote)
            && link.Quote.Length <= MaxQuoteLength && !link.Quote.Contains('\0')
            && link.Relation is "context" or "contradicts"
            && (link.StartOffset is null && link.PreparedTextSha256 is null
                || link.StartOffset >= 0 && Hash(link.PreparedTextSha256) && link.Quote.Length <= 1200);
        if (!valid) return false;
        // Incoming links may omit RelativePath because ValidateLink fills it in. Stored links must
        // carry a relative path with no colon, no NUL, and no "." or ".." segment once backslashes
        // are read as slashes.
        if (!stored) return true;
        return !string.IsNullOrWhiteSpace(link.RelativePath)
            && !Path.IsPathRooted(link.RelativePath) && !link.RelativePath.Contains('\0') && !link.RelativePath.Contains(':')
            && link.RelativePath.Replace('\\', '/').Split('/').All(part => part is not "." and not "..");
    }

    /// <summary>
    /// Turns an incoming link into its stored form: the shape is checked first, then the quote must
    /// verify against the prepared project. The path check is skipped because the incoming path is
    /// replaced anyway.
    /// </summary>
    private static UserKnowledgeLink? ValidateLink(UserKnowledgeLink? link, TxtProject? project)
    {
        if (link is null) return null;
        if (!ValidLinkShape(link, stored: false))
        {
            throw new ArgumentException("Neplatná väzba poznatku na zdroj.");
        }
        if (!IsCurrent(link, project, checkPath: false))
        {
            throw new InvalidOperationException("Zdroj alebo citácia nie sú aktuálne pripravené. Obnov dokumenty a vyber citáciu znovu.");
        }
        // IsCurrent returned true, so the project is non-null here. The path is taken from the
        // passage rather than from the request.
        return link with { RelativePath = project!.GetPassage(link.PassageId).RelativePath };
    }

    private static bool IsCurrent(UserKnowledgeLink link, TxtProject? project, bool checkPath = true)
        => CurrentLinkedPassages(link, project, checkPath) is not null;

    /// <summary>
    /// Returns the passages a link's quote currently sits in, or null when it no longer verifies.
    /// The document must still exist with the same id and content hash, and with checkPath also the
    /// same relative path, so a renamed or changed document breaks the link.
    /// </summary>
    internal static IReadOnlyList<SourcePassage>? CurrentLinkedPassages(
        UserKnowledgeLink link,
        TxtProject? project,
        bool checkPath = true)
    {
        if (project is null || !project.Documents.Any(d => d.Id == link.DocumentId
            && d.Sha256 == link.SourceSha256 && (!checkPath || d.RelativePath == link.RelativePath)))
        {
            return null;
        }
        // Range links are verified against the document's full prepared text rather than against
        // one passage.
        if (link.StartOffset is not null)
        {
            return CurrentRangePassages(link, project);
        }
        SourcePassage passage;
        // A passage missing from the current preparation means the link is stale, not that an
        // error occurred.
        try { passage = project.GetPassage(link.PassageId); }
        catch (KeyNotFoundException) { return null; }
        // Compares exactly, character by character, at the recorded position. For example, a
        // 10-character quote at StartIndex 40 in a 50-character passage can match, but at
        // StartIndex 41 it fails the bound check.
        return passage.DocumentId == link.DocumentId
            && link.StartIndex >= 0 && link.StartIndex <= passage.Text.Length - link.Quote.Length
            && passage.Text.AsSpan(link.StartIndex, link.Quote.Length).SequenceEqual(link.Quote.AsSpan())
            ? [passage] : null;
    }

    /// <summary>
    /// Used when a new link must be verified. Unavailable sources become an
    /// InvalidOperationException that the caller can report.
    /// </summary>
    private static TxtProject ReadSourceForWrite(ProjectPaths paths)
    {
        try { return TxtProject.OpenPreparedForValidation(paths); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException("Zdrojové dokumenty nie sú dostupné; novú citáciu nemožno overiť.", error);
        }
    }

    /// <summary>
    /// Used when a link is only displayed. It also swallows ArgumentException from opening and
    /// returns null, so the links simply show as not current.
    /// </summary>
    private static TxtProject? TryReadSource(ProjectPaths paths)
    {
        try { return TxtProject.OpenPreparedForValidation(paths); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the project identity from memory.json in the state directory. The file must be between
    /// 1 byte and 64 MiB and hold a JSON object with exactly one version and one projectId
    /// property. version must be 2, and projectId must be a non-empty Guid in 32-hex-digit form.
    /// When ProjectPaths carries an expected id, the two must match ignoring case. Every failure is
    /// reported as IOException.
    /// </summary>
    private static string ReadProjectId(ProjectPaths paths)
    {
        var file = Path.Combine(paths.StateDirectory, "memory.json");
        RejectLink(file);
        try
        {
            using var stream = new FileStream(
                file,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            if (stream.Length is <= 0 or > 64L * 1024 * 1024)
            {
                throw new IOException("Neplatná projektová pamäť.");
            }
            using var document = JsonDocument.Parse(stream);
            var root = document.RootElement;
            // Counting the properties rejects a file that repeats version or projectId.
            if (root.ValueKind != JsonValueKind.Object
                || root.EnumerateObject().Count(p => p.NameEquals("version")) != 1
                || root.EnumerateObject().Count(p => p.NameEquals("projectId")) != 1
                || !root.GetProperty("version").TryGetInt32(out var storedVersion)
                || storedVersion != 2
                || root.GetProperty("projectId").ValueKind != JsonValueKind.String
                || !Guid.TryParseExact(root.GetProperty("projectId").GetString(), "N", out var projectGuid)
                || projectGuid == Guid.Empty)
            {
                throw new IOException("Identita projektovej pamäte nie je platná.");
            }
            // Normalizes the id to the lowercase 32-digit form, which RequireSameProject compares
            // and the other files store.
            var projectId = projectGuid.ToString("N");
            if (paths.ExpectedProjectId is { } expectedProject
                && !string.Equals(projectId, expectedProject, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Identita projektovej pamäte sa nezhoduje s projektom.");
            }
            return projectId;
        }
        catch (JsonException error)
        {
            throw new IOException("Projektová pamäť nie je platný JSON.", error);
        }
        catch (InvalidOperationException error)
        {
            throw new IOException("Identita projektovej pamäte nie je platná.", error);
        }
    }

    /// <summary>
    /// Re-reads memory.json and compares it exactly with the id read at the start, so a project
    /// replaced during an operation stops it before it writes or returns.
    /// </summary>
    private static void RequireSameProject(ProjectPaths paths, string expected)
    {
        if (ReadProjectId(paths) != expected) throw new IOException("Identita projektu sa počas práce zmenila.");
    }

    /// <summary>
    /// Reads and validates facts-v1.json. A missing file or directory yields an empty store for the
    /// project, so a project without notes needs no file. An empty, oversized, malformed or foreign
    /// file, an invalid fact, or a duplicate id raises IOException and is not repaired.
    /// </summary>
    private static Stored ReadFile(string directory, string projectId)
    {
        var file = Path.Combine(directory, "facts-v1.json");
        RejectLink(file);
        try
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            if (stream.Length is <= 0 or > MaxBytes) throw new IOException("Úložisko vlastných poznatkov prekračuje limit alebo je prázdne.");
            var result = JsonSerializer.Deserialize<Stored>(stream, Json);
            if (result is null || result.Version != 1 || result.ProjectId != projectId || result.Facts is null
                || result.Facts.Count > MaxFacts || result.Facts.Any(f => !ValidFact(f))
                || result.Facts.Select(f => f.Id).Distinct(StringComparer.Ordinal).Count() != result.Facts.Count)
            {
                throw new IOException("Vlastné poznatky majú neplatný formát alebo patria inému projektu.");
            }
            return result;
        }
        catch (FileNotFoundException) { return new(1, projectId, []); }
        catch (DirectoryNotFoundException) { return new(1, projectId, []); }
        catch (JsonException error) { throw new IOException("Vlastné poznatky nie sú platný JSON.", error); }
    }

    /// <summary>
    /// Checks one stored history against the rules Update follows: revisions numbered 1, 2, 3 in
    /// order, UTC times that never decrease, trimmed text, a valid actor, and links in stored
    /// shape. The first entry must be an unarchived create. Edits must keep the archived flag,
    /// while archive and restore entries must flip it and keep the text and link unchanged.
    /// </summary>
    private static bool ValidFact(Fact fact)
    {
        if (fact is null || !ValidId(fact.Id) || fact.History is null || fact.History.Count is < 1 or > MaxRevisions)
        {
            return false;
        }
        for (var i = 0; i < fact.History.Count; i++)
        {
            var item = fact.History[i];
            if (item is null || item.Revision != i + 1 || item.CreatedUtc.Kind != DateTimeKind.Utc)
            {
                return false;
            }
            // Stored text must already be trimmed. Here an exception from ValidateText only means
            // the fact is invalid.
            try { if (ValidateText(item.Text) != item.Text) return false; ValidateActor(item.Actor); }
            catch (ArgumentException) { return false; }
            if (item.Link is not null && !ValidLinkShape(item.Link, stored: true))
            {
                return false;
            }
            if (i == 0)
            {
                if (item.Action != "create" || item.Archived) return false;
                continue;
            }
            var previous = fact.History[i - 1];
            if (item.CreatedUtc < previous.CreatedUtc) return false;
            if (item.Action == "edit")
            {
                if (item.Archived != previous.Archived) return false;
            }
            else if (item.Action is "archive" or "restore")
            {
                if (item.Archived != (item.Action == "archive") || item.Archived == previous.Archived
                    || item.Text != previous.Text || item.Link != previous.Link)
                {
                    return false;
                }
            }
            else return false;
        }
        return fact.History[^1].Archived || fact.History.Count < MaxRevisions;
    }

    /// <summary>
    /// Requires exactly 64 lowercase hex digits, the usual text form of a SHA-256 digest; uppercase
    /// is rejected.
    /// </summary>
    private static bool Hash(string? value)
        => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static bool HashId(string? value, string prefix)
        => value is not null && value.StartsWith(prefix, StringComparison.Ordinal) && Hash(value[prefix.Length..]);

    /// <summary>
    /// Fact ids are "u-" plus a non-empty Guid in 32-hex-digit form, 34 characters in total.
    /// </summary>
    private static bool ValidId(string? id)
        => id is { Length: 34 } && id.StartsWith("u-", StringComparison.Ordinal)
        && Guid.TryParseExact(id[2..], "N", out var guid) && guid != Guid.Empty;

    /// <summary>
    /// The store lives in user-knowledge under the state directory. A reparse point or a plain file
    /// at that path is rejected, and the check repeats after creation in case the path was replaced
    /// in between.
    /// </summary>
    private static string DirectoryFor(ProjectPaths paths, bool create)
    {
        var directory = Path.Combine(paths.StateDirectory, "user-knowledge");
        RejectLink(directory);
        if (File.Exists(directory)) throw new IOException("Úložisko vlastných poznatkov nie je priečinok.");
        if (create)
        {
            Directory.CreateDirectory(directory);
            RejectLink(directory);
        }
        return directory;
    }

    private static void WriteFile(string directory, Stored stored)
        => WriteAtomically(directory, "facts", EncodeFacts(stored));

    /// <summary>
    /// Serializes the whole store and refuses when it, plus a reserve, would pass 16 MiB. The
    /// reserve is, for each active fact, the size of its current revision plus 1024 bytes, which
    /// leaves room to archive active facts after other writes are refused. For example, 10 active
    /// facts whose revisions serialize to 500 bytes reserve 10 × 1524 = 15,240 bytes.
    /// </summary>
    private static byte[] EncodeFacts(Stored stored)
    {
        var encoded = JsonSerializer.SerializeToUtf8Bytes(stored, Json);
        var archivedReserve = stored.Facts
            .Where(f => !f.History[^1].Archived)
            .Sum(f => JsonSerializer.SerializeToUtf8Bytes(f.History[^1], Json).Length + 1024L);
        if (encoded.Length + archivedReserve > MaxBytes)
        {
            throw new InvalidOperationException("Úložisko vlastných poznatkov dosiahlo limit 16 MB vrátane rezervy na archiváciu; história nebola zmenená.");
        }
        return encoded;
    }

    /// <summary>
    /// Writes to a uniquely named temporary file in the same directory, flushes it to disk, then
    /// moves it over the target, so the target is never left partly written. Links are checked
    /// again just before the move because the directory may have changed during the write. If
    /// anything throws, the temporary file is deleted.
    /// </summary>
    private static void WriteAtomically(string directory, string fileStem, byte[] encoded)
    {
        RejectLink(directory);
        var file = Path.Combine(directory, fileStem + "-v1.json");
        RejectLink(file);
        var temporary = Path.Combine(directory, fileStem + "-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(encoded);
                stream.Flush(flushToDisk: true);
            }
            RejectLink(directory);
            RejectLink(file);
            File.Move(temporary, file, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Opens facts.lock exclusively and returns the open stream; disposing it releases the lock.
    /// While another holder has it, the open throws IOException and is retried every 25 ms until 10
    /// seconds pass, after which the IOException reaches the caller. Group changes use the same
    /// lock.
    /// </summary>
    private static FileStream Lock(string directory)
    {
        RejectLink(directory);
        var path = Path.Combine(directory, "facts.lock");
        RejectLink(path);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            RejectLink(directory);
            RejectLink(path);
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < deadline) { Thread.Sleep(25); }
        }
    }

    /// <summary>
    /// Throws when the path is a reparse point such as a symbolic link or junction. A path that
    /// does not exist yet passes, so a path can be checked before it is created.
    /// </summary>
    private static void RejectLink(string path)
    {
        try
        {
            if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            {
                throw new IOException("Úložisko vlastných poznatkov nesmie obsahovať presmerovanie.");
            }
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }

    /// <summary>
    /// Applies one group operation under the lock and returns the refreshed view. ExpectedRevision
    /// must equal the stored groups revision, and every accepted change gets a new revision. create
    /// makes a group and assigns any given facts to it, rename changes a name, and remove deletes
    /// an empty group. assign moves facts into GroupId or, when GroupId is null, out of every
    /// group.
    /// </summary>
    internal static UserKnowledgeView ChangeGroups(
        ProjectPaths paths,
        UserKnowledgeGroupChange change)
    {
        var revision = ValidateGroupChange(change);
        var projectId = ReadProjectId(paths);
        var directory = DirectoryFor(paths, create: true);
        Stored stored;
        StoredGroups current;
        using (Lock(directory))
        {
            stored = ReadFile(directory, projectId);
            current = ReadGroups(directory, projectId);
            if (current.Revision != revision)
            {
                throw new InvalidOperationException("Skupiny sa medzičasom zmenili. Obnov poznatky pred uložením.");
            }
            // Drops assignments whose ids are absent from the facts file, so they neither keep a
            // group from being removed nor count toward the assignment limit.
            RemoveInertAssignments(current, stored);
            var groups = current.Groups.ToList();
            // This dictionary is edited in place, and next below shares it, so the changes reach
            // the written file.
            var assignments = current.Assignments;
            var groupId = change.GroupId;
            var factIds = change.FactIds ?? [];
            // The fact ids were shape-checked in ValidateGroupChange; here they must also exist,
            // archived facts included.
            if (factIds.Length > 0)
            {
                var available = stored.Facts.Select(fact => fact.Id).ToHashSet(StringComparer.Ordinal);
                if (factIds.Any(id => !available.Contains(id)))
                {
                    throw new InvalidOperationException("Vybraný poznatok v tomto projekte neexistuje.");
                }
            }
            if (change.Operation == "create")
            {
                if (groups.Count >= MaxGroups)
                {
                    throw new InvalidOperationException($"Projekt môže mať najviac {MaxGroups} skupín poznatkov.");
                }
                groupId = "g-" + Guid.NewGuid().ToString("N");
                // Name is non-null here because ValidateGroupChange requires a valid name for
                // create and rename. It is stored trimmed.
                var name = change.Name!.Trim();
                // Names are unique ignoring case, so "Notes" collides with "notes".
                EnsureGroupNameAvailable(groups, groupId, name);
                groups.Add(new UserKnowledgeGroup(groupId, name));
            }
            else if (groupId is not null)
            {
                var index = groups.FindIndex(group => group.Id == groupId);
                if (index < 0)
                {
                    throw new InvalidOperationException("Skupina v tomto projekte neexistuje.");
                }
                if (change.Operation == "rename")
                {
                    var name = change.Name!.Trim();
                    EnsureGroupNameAvailable(groups, groupId, name);
                    groups[index] = groups[index] with { Name = name };
                }
                else if (change.Operation == "remove")
                {
                    // Runs only after inert assignments were dropped, so a group holding nothing
                    // but ids of missing facts can be removed.
                    if (assignments.ContainsValue(groupId))
                    {
                        throw new InvalidOperationException("Skupinu môžeš odstrániť, keď v nej nie sú žiadne poznatky.");
                    }
                    groups.RemoveAt(index);
                }
            }
            // For create and assign, each listed fact moves to groupId, replacing any earlier
            // group. An assign without a group id removes the listed facts from their groups.
            foreach (var factId in factIds)
            {
                if (groupId is null) assignments.Remove(factId);
                else assignments[factId] = groupId;
            }
            var next = current with
            {
                Revision = Guid.NewGuid(),
                Groups = groups
            };
            // The last identity check before the write.
            RequireSameProject(paths, projectId);
            WriteGroups(directory, next);
            current = next;
        }
        // Built outside the lock from the facts snapshot that was read under it.
        return BuildView(paths, stored, current);
    }

    private static void RemoveInertAssignments(StoredGroups groups, Stored facts)
    {
        var known = facts.Facts
            .Select(fact => fact.Id)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var id in groups.Assignments.Keys.Where(id => !known.Contains(id)).ToArray())
        {
            groups.Assignments.Remove(id);
        }
    }

    /// <summary>
    /// Refuses to write more than 256 KiB, the same limit ReadGroups accepts, so a file too large
    /// to read back is never written.
    /// </summary>
    private static void WriteGroups(string directory, StoredGroups groups)
    {
        var encoded = JsonSerializer.SerializeToUtf8Bytes(groups, Json);
        if (encoded.Length > MaxGroupBytes)
        {
            throw new InvalidOperationException("Úložisko skupín poznatkov dosiahlo limit.");
        }
        WriteAtomically(directory, "groups", encoded);
    }

    /// <summary>
    /// Checks the request before any file is read. The revision must parse as a 32-hex-digit Guid,
    /// and the operation must be one of four. rename and remove need a group id, and create must
    /// not have one. A name is required for exactly create and rename. assign needs at least one
    /// fact id, while rename and remove take none; any fact ids must be valid, distinct and at most
    /// 200.
    /// </summary>
    private static Guid ValidateGroupChange(UserKnowledgeGroupChange change)
    {
        if (!Guid.TryParseExact(change.ExpectedRevision, "N", out var revision)
            || change.Operation is not ("create" or "rename" or "assign" or "remove"))
        {
            throw new ArgumentException("Neplatná operácia alebo revízia skupín.");
        }
        if ((change.Operation is "rename" or "remove" && change.GroupId is null)
            || (change.GroupId is not null
                && (change.Operation == "create" || !ValidGroupId(change.GroupId))))
        {
            throw new ArgumentException("Vyber platnú skupinu poznatkov.");
        }
        if (change.Operation is "create" or "rename"
                ? !ValidGroupName(change.Name)
                : change.Name is not null)
        {
            throw new ArgumentException($"Názov skupiny musí mať 1 až {MaxGroupNameLength} znakov.");
        }
        if (change.Operation == "assign"
                && (change.FactIds is not { Length: > 0 })
            || change.FactIds is not null
                && (change.Operation is "rename" or "remove"
                    || change.FactIds.Length > MaxFacts
                    || change.FactIds.Any(id => !ValidId(id))
                    || change.FactIds.Distinct(StringComparer.Ordinal).Count()
                    != change.FactIds.Length))
        {
            throw new ArgumentException("Vyber platné a rôzne poznatky.");
        }
        return revision;
    }

    /// <summary>
    /// Reads groups-v1.json under the same rules as the facts file: a missing file gives an empty
    /// set with revision Guid.Empty. Otherwise the project must match, names must be valid, already
    /// trimmed and unique ignoring case, and group ids must be unique. Every assignment must map a
    /// valid fact id to an existing group.
    /// </summary>
    private static StoredGroups ReadGroups(string directory, string projectId)
    {
        var file = Path.Combine(directory, "groups-v1.json");
        RejectLink(file);
        try
        {
            using var stream = new FileStream(
                file,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            if (stream.Length is <= 0 or > MaxGroupBytes)
            {
                throw new IOException(InvalidGroups);
            }
            var result = JsonSerializer.Deserialize<StoredGroups>(stream, Json);
            if (result is null || result.Version != 1 || result.Groups is null
                || result.Assignments is null || result.ProjectId != projectId
                || result.Revision == Guid.Empty
                || result.Groups.Count > MaxGroups
                || result.Assignments.Count > MaxFacts
                || result.Groups.Any(group => group is null || !ValidGroupId(group.Id)
                    || !ValidGroupName(group.Name) || group.Name.Trim() != group.Name)
                || result.Groups.Select(group => group.Name)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count() != result.Groups.Count)
            {
                throw new IOException(InvalidGroups);
            }
            var groupIds = result.Groups.Select(group => group.Id).ToHashSet(StringComparer.Ordinal);
            if (groupIds.Count != result.Groups.Count
                || result.Assignments.Any(entry => !ValidId(entry.Key) || !groupIds.Contains(entry.Value)))
            {
                throw new IOException(InvalidGroups);
            }
            return result;
        }
        catch (FileNotFoundException)
        {
            // The dictionary is mutable because ChangeGroups and ImportResearchFinding edit
            // assignments in place.
            return new StoredGroups(1, projectId, Guid.Empty, [], new Dictionary<string, string>(StringComparer.Ordinal));
        }
        catch (DirectoryNotFoundException)
        {
            return new StoredGroups(1, projectId, Guid.Empty, [], new Dictionary<string, string>(StringComparer.Ordinal));
        }
        catch (JsonException error)
        {
            throw new IOException(InvalidGroups, error);
        }
    }

    /// <summary>
    /// Group ids are "g-" plus a non-empty Guid in 32-hex-digit form.
    /// </summary>
    private static bool ValidGroupId(string? id)
        => id is { Length: 34 } && id.StartsWith("g-", StringComparison.Ordinal)
        && Guid.TryParseExact(id[2..], "N", out var guid) && guid != Guid.Empty;

    /// <summary>
    /// Length is counted after trimming, but a control character anywhere, including a tab or
    /// newline at either end, rejects the name.
    /// </summary>
    private static bool ValidGroupName(string? name)
        => !string.IsNullOrWhiteSpace(name) && name.Trim().Length <= MaxGroupNameLength
        && !name.Any(char.IsControl);

    /// <summary>
    /// The group's own id is excluded, so a rename may change only the letter case of its name.
    /// </summary>
    private static void EnsureGroupNameAvailable(
        List<UserKnowledgeGroup> groups,
        string id,
        string name)
    {
        if (groups.Any(group => group.Id != id
                && StringComparer.OrdinalIgnoreCase.Equals(group.Name, name)))
        {
            throw new InvalidOperationException("Skupina s týmto názvom už v projekte existuje.");
        }
    }

    /// <summary>
    /// Turns a research finding into a fact assigned to an existing group, in one locked step. The
    /// finding is resolved against the current sources and linked to its quote. If an active fact
    /// in that group already has the same text and link, that fact is returned and nothing is
    /// written, so repeating an import does not duplicate notes.
    /// </summary>
    internal static UserKnowledgeFactView ImportResearchFinding(
        ProjectPaths paths,
        string groupId,
        ResearchFindingReference reference,
        UserKnowledgeActor actor,
        bool preferWhole,
        CancellationToken cancellationToken)
    {
        if (!ValidGroupId(groupId))
        {
            throw new ArgumentException("Vyber platnú skupinu poznatkov.");
        }
        ValidateActor(actor);
        var projectId = ReadProjectId(paths);
        var directory = DirectoryFor(paths, create: true);
        using var _ = Lock(directory);
        var stored = ReadFile(directory, projectId);
        var groups = ReadGroups(directory, projectId);
        if (!groups.Groups.Any(group => group.Id == groupId))
        {
            throw new InvalidOperationException("Skupina v tomto projekte neexistuje. Obnov poznatky.");
        }
        var finding = ResearchWorkflow.ResolveCurrentFinding(paths, reference, preferWhole, cancellationToken);
        var text = ValidateText(finding.Text);
        var link = LinkFromFinding(finding, reference.Citation);
        // Checked in stored form because LinkFromFinding already sets RelativePath.
        if (!ValidLinkShape(link, stored: true))
        {
            throw new ArgumentException("Neplatná väzba zistenia na listinu.");
        }
        RequireSameProject(paths, projectId);
        var existing = stored.Facts.FirstOrDefault(fact =>
            !fact.History[^1].Archived
            && groups.Assignments.GetValueOrDefault(fact.Id) == groupId
            && fact.History[^1].Text == text
            && fact.History[^1].Link == link);
        if (existing is not null)
        {
            return View(existing, finding.Project) with { GroupId = groupId };
        }
        if (stored.Facts.Count >= MaxFacts)
        {
            throw new InvalidOperationException($"Projekt môže mať najviac {MaxFacts} vlastných poznatkov vrátane archivovaných.");
        }
        var revision = new UserKnowledgeRevision(
            1,
            DateTime.UtcNow,
            "create",
            text,
            false,
            actor,
            link);
        var fact = new Fact("u-" + Guid.NewGuid().ToString("N"), [revision]);
        var nextStored = stored with { Facts = [.. stored.Facts, fact] };
        // Encoded before any write, so exceeding the facts size limit fails before the groups file
        // changes.
        var encodedFacts = EncodeFacts(nextStored);
        // Uses the old facts snapshot; the new id is assigned right after this, so it is not
        // dropped.
        RemoveInertAssignments(groups, stored);
        groups.Assignments[fact.Id] = groupId;
        // The last point where cancellation is honoured; after it, both files are written.
        cancellationToken.ThrowIfCancellationRequested();
        // Groups are written first. If the facts write then fails, the new assignment names a fact
        // that does not exist, and RemoveInertAssignments drops it on a later group change.
        WriteGroups(directory, groups with { Revision = Guid.NewGuid() });
        WriteAtomically(directory, "facts", encodedFacts);
        return View(fact, finding.Project) with { GroupId = groupId };
    }

    /// <summary>
    /// Builds the stored link for a finding. When the citation names a passage and a start index,
    /// those are used directly. Otherwise the citation's offset in the full prepared text is mapped
    /// to passage spans. A quote that lies whole within one passage becomes a plain passage link.
    /// One that crosses passages, or does not exactly match the first span, becomes a range link
    /// that also records the offset and the prepared text hash.
    /// </summary>
    private static UserKnowledgeLink LinkFromFinding(
        ResolvedResearchFinding finding,
        ResearchFindingCitationReference citation)
    {
        var document = finding.Document;
        if (citation.PassageId is { } passageId && citation.StartIndex is { } startIndex)
        {
            return new UserKnowledgeLink(
                document.Id,
                document.Sha256,
                passageId,
                startIndex,
                citation.Quote,
                "context",
                document.RelativePath);
        }
        var quote = finding.Citation.Quote;
        var rangeStart = finding.Citation.StartOffset;
        var preparedText = finding.Project.ReadFullText(document.Id);
        var passages = finding.Project.ReadDocument(document.Id);
        var spans = ResearchRetrieval.GetCitationSpans(
            preparedText,
            passages,
            rangeStart,
            quote.Length);
        if (spans.Length == 0)
        {
            throw new InvalidOperationException("Citácia sa nedá spojiť s pripravenou pasážou listiny.");
        }
        var first = spans[0];
        var passageLink = new UserKnowledgeLink(
            document.Id,
            document.Sha256,
            first.PassageId,
            first.Start,
            quote,
            "context",
            document.RelativePath);
        // For example, a 30-character quote split 20 and 10 across two passages gives two spans,
        // so the range form is kept.
        if (spans.Length != 1 || first.Length != quote.Length
            || !finding.Project.GetPassage(first.PassageId).Text
                .AsSpan(first.Start, first.Length)
                .SequenceEqual(quote.AsSpan()))
        {
            return passageLink with
            {
                StartOffset = rangeStart,
                PreparedTextSha256 = finding.PreparedTextSha256
            };
        }
        return passageLink;
    }

    /// <summary>
    /// Verifies a range link. The quote must appear at StartOffset in the document's full prepared
    /// text, and the lowercase hex SHA-256 of that text's UTF-8 bytes must equal the stored hash.
    /// The first span found for the range must still start at the stored passage and index. Returns
    /// every passage the quote covers.
    /// </summary>
    private static IReadOnlyList<SourcePassage>? CurrentRangePassages(
        UserKnowledgeLink link,
        TxtProject project)
    {
        var rangeStart = link.StartOffset!.Value;
        var preparedText = project.ReadFullText(link.DocumentId);
        // A quote length of 1 to 1200 matches ValidLinkShape for range links, and the bound check
        // keeps AsSpan inside the text.
        if (rangeStart < 0 || link.Quote.Length is < 1 or > 1200
            || rangeStart > preparedText.Length - link.Quote.Length
            || !preparedText.AsSpan(rangeStart, link.Quote.Length)
                .SequenceEqual(link.Quote.AsSpan())
            || Convert.ToHexStringLower(
                SHA256.HashData(Encoding.UTF8.GetBytes(preparedText))) != link.PreparedTextSha256)
        {
            return null;
        }
        var spans = ResearchRetrieval.GetCitationSpans(
            preparedText,
            project.ReadDocument(link.DocumentId),
            rangeStart,
            link.Quote.Length);
        return spans.Length == 0
            || spans[0].PassageId != link.PassageId
            || spans[0].Start != link.StartIndex
            ? null
            : spans.Select(span => project.GetPassage(span.PassageId)).ToArray();
    }
}
