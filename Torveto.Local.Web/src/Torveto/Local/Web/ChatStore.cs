/*
 * Keeps each project's chats as one JSON file per chat under the data directory's conversations
 * folder, with every read and write serialized by a single lock. Every public read or change first
 * runs Migrate, which turns legacy history entries not yet present in any chat into one-turn
 * chats. Deletion leaves a ".deleted" tombstone beside the chat file, and every lookup checks it
 * first. Answers are added as turns, either by filling a queued placeholder or by appending a new
 * one. Context then gives back the latest compatible turns, only while their recorded document
 * hashes still match the project.
 */
using System.Text.Json;

namespace Torveto.Local.Web;


/// <summary>
/// A null Title keeps the current title. SetDocuments tells "leave the documents alone" apart from
/// "replace them", because a null Documents value with the flag set clears the stored selection.
/// </summary>
internal sealed record PatchChat(
    string? Title = null,
    bool   SetDocuments = false,
    SelectedDocument[]? Documents = null);

internal sealed class ChatStore
{
    /// <summary>
    /// Shared with the project store; gate serializes every file operation this instance makes, so
    /// migration, read-modify-write updates and deletes never interleave.
    /// </summary>
    LocalStore     store;
    readonly object gate = new();
    readonly string root;

    public ChatStore(LocalStore store)
    {
        this.store = store;
        this.root = store.DataDirectory;
    }

    public void PurgeProject(string projectId)
    {
        lock (gate)
            store.Purge(projectId);
    }

    public ChatSummary[] List(string projectId, bool includeArchived = false)
    {
        // Runs once outside the lock and again inside it, so the project check happens before
        // waiting on gate.
        store.Get(projectId);
        lock (gate)
        {
            // Poistka pre objekt načítaný pred premazaním alebo preimportovaním projektu.
            store.Get(projectId);
            Migrate(projectId);
            // Each turn counts as two messages, a question and an answer, so a chat with 3 turns
            // reports 6.
            return ReadAll(projectId)
                .Where(chat => includeArchived || !chat.Archived)
                .OrderByDescending(chat => chat.UpdatedUtc)
                .Select(chat => new ChatSummary(chat.Id, chat.ProjectId, chat.Title,
                    chat.CreatedUtc, chat.UpdatedUtc, chat.Turns.Length * 2, chat.OriginMode,
                    chat.Archived))
                .ToArray();
        }
    }

    public WebChat Get(string projectId, string chatId)
    {
        store.Get(projectId);
        lock (gate)
        {
            // Poistka pre objekt načítaný pred premazaním alebo preimportovaním projektu.
            store.Get(projectId);
            Migrate(projectId);
            return Read(projectId, chatId);
        }
    }

    /// <summary>
    /// Same as Get, but an archived chat throws instead of being returned.
    /// </summary>
    internal WebChat GetWritable(string projectId, string chatId)
        => RequireWritable(Get(projectId, chatId));

    internal void ChangeState(string projectId, string chatId, string action)
    {
        if (action is not ("archive" or "restore" or "delete"))
            throw new ArgumentException("Neplatná akcia pre chat.");
        lock (gate)
        {
            store.Get(projectId);
            Migrate(projectId);
            var path = ChatPath(projectId, chatId);
            var tombstone = path + ".deleted";
            // A tombstone here means an earlier delete was cut off after marking the chat. Only
            // the leftover chat file is removed, and File.Delete does nothing if it is already
            // gone.
            if (action == "delete" && IsDeleted(path))
            {
                File.Delete(path);
                return;
            }
            var chat = Read(projectId, chatId);
            if (action == "delete")
            {
                // Every turn id is passed to the legacy history removal before the tombstone
                // exists, so a failure here leaves the chat fully visible rather than half
                // deleted.
                store.DeleteLegacyHistory(projectId, chat.Turns.Select(turn => turn.Id));
                // CreateNew together with the flush to disk makes the tombstone durable before the
                // chat file is removed, which keeps the ordering IsDeleted relies on.
                using var tomb = new FileStream(tombstone, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None);
                tomb.Flush(true);
                File.Delete(path);
                return;
            }
            var archived = action == "archive";
            // Archiving or restoring leaves UpdatedUtc untouched, so the chat keeps its place in
            // the list order. Restoring a deleted chat throws KeyNotFoundException from Read.
            if (chat.Archived != archived)
                Write(chat with { Archived = archived });
        }
    }

    public WebChat Create(string projectId, string? title)
    {
        var project = store.Get(projectId);
        lock (gate)
        {
            // Poistka pre objekt načítaný pred premazaním alebo preimportovaním projektu.
            project = store.Get(projectId);
            Migrate(projectId);
            var now = DateTime.UtcNow;
            // Documents start as null and Turns as empty. Any project mode other than LocalModel
            // is recorded as OnlineReader.
            var chat = new WebChat(
                Guid.NewGuid().ToString("N"),
                projectId,
                CleanTitle(title),
                now,
                now,
                null,
                [],
                project.Mode == AppMode.LocalModel ? AppMode.LocalModel : AppMode.OnlineReader,
                false);
            Write(chat);
            return chat;
        }
    }

    internal WebChat CreateWithFirstQuestion(string projectId, string chatId,
        string jobId, string question, SelectedDocument[]? documents)
    {
        lock (gate)
        {
            var project = store.Get(projectId);
            LocalStore.RequireLocalModel(project);
            // Tvar musí byť rovnaký ako Guid N v ChatPath. Guid.ToString() s čiarkami
            // je inak prijatý, no neskôr nie je možné ho prečítať späť.
            if (!Guid.TryParseExact(chatId, "N", out var requestedId)
                || requestedId == Guid.Empty || chatId != requestedId.ToString("N"))
                throw new ArgumentException("Neplatné ID nového chatu.");
            Migrate(projectId);
            var path = ChatPath(projectId, chatId);
            if (IsDeleted(path)) throw new KeyNotFoundException();
            if (File.Exists(path))
                throw new InvalidOperationException(
                    "Táto otázka už vytvorila chat. Obnov zoznam konverzácií.");
            var now = DateTime.UtcNow;
            // The question is cut to 72 characters before trimming. For example, a 100-character
            // question becomes a title of at most 72 characters.
            var title = CleanTitle(question.Length > 72 ? question[..72] : question);
            // The first turn is a queued placeholder keyed by jobId. Append or AppendStatus later
            // replaces it in place.
            var chat = new WebChat(chatId, projectId, title, now, now,
                documents is null ? null : [.. documents], [
                    new ChatTurn(jobId, now, question, null, "queued", null, null)],
                project.Mode, false);
            Write(chat);
            return chat;
        }
    }

    public WebChat Update(string projectId, string chatId, PatchChat patch)
    {
        var project = store.Get(projectId);
        // Selection validation opens the prepared project files, so it runs before taking the
        // lock. An empty or null list skips validation.
        if (patch.SetDocuments && patch.Documents is { Length: > 0 })
            DocumentFiltering.ValidateSelection(
                TxtProject.OpenPrepared(store.PathsFor(project)),
                patch.Documents);
        lock (gate)
        {
            // Poistka pre objekt načítaný pred premazaním alebo preimportovaním projektu.
            project = store.Get(projectId);
            Migrate(projectId);
            var chat = RequireWritable(Read(projectId, chatId));
            // In a local-model project, chats that did not start in local mode stay read-only.
            if (project.Mode == AppMode.LocalModel && chat.OriginMode != AppMode.LocalModel)
                throw new InvalidOperationException(
                    "Starší lokálny chat zostáva iba na čítanie.");
            chat = chat with {
                Title = patch.Title is null ? chat.Title : CleanTitle(patch.Title),
                Documents = patch.SetDocuments ? patch.Documents?.ToArray() : chat.Documents,
                UpdatedUtc = DateTime.UtcNow
            };
            Write(chat);
            return chat;
        }
    }

    public void Append(string projectId, string chatId, HistoryItem item,
        string scopeKey, ProjectDocument[] scopeDocuments, bool allDocuments)
    {
        store.Get(projectId);
        lock (gate)
        {
            // Poistka pre objekt načítaný pred premazaním alebo preimportovaním projektu.
            store.Get(projectId);
            Migrate(projectId);
            var chat = RequireWritable(Read(projectId, chatId));
            // SingleOrDefault throws if two turns share the id.
            var existing = chat.Turns.SingleOrDefault(t => t.Id == item.Id);
            // Once a turn has left the queued state, repeated deliveries of the same job change
            // nothing, which makes this call idempotent.
            if (existing is not null && existing.Status != "queued") return;
            var completed = new ChatTurn(item.Id, item.CreatedUtc, item.Question,
                item.Answer, "completed", scopeKey, scopeDocuments, allDocuments);
            // The title comes from the question only for an untitled chat with no turns yet. Chats
            // made by CreateWithFirstQuestion already have a turn and keep their title.
            var title = chat.Turns.Length == 0 && chat.Title == "Nový chat"
                ? CleanTitle(item.Question.Length > 72 ? item.Question[..72] : item.Question)
                : chat.Title;
            var updatedChat = chat with {
                Title = title,
                UpdatedUtc = item.CreatedUtc,
                Turns = existing is null
                    ? [.. chat.Turns, completed]
                    : [.. chat.Turns.Select(turn => turn.Id == item.Id ? completed : turn)],
            };
            Write(updatedChat);
        }
    }

    public void AppendStatus(string projectId, string chatId, string jobId,
        string question, string status, string scopeKey, ProjectDocument[] scopeDocuments,
        bool allDocuments)
    {
        store.Get(projectId);
        lock (gate)
        {
            // Poistka pre objekt načítaný pred premazaním alebo preimportovaním projektu.
            store.Get(projectId);
            Migrate(projectId);
            var chat = RequireWritable(Read(projectId, chatId));
            var existing = chat.Turns.SingleOrDefault(t => t.Id == jobId);
            if (existing is not null && existing.Status != "queued") return;
            var now = DateTime.UtcNow;
            var title = chat.Turns.Length == 0 && chat.Title == "Nový chat"
                ? CleanTitle(question.Length > 72 ? question[..72] : question)
                : chat.Title;
            // When scopeDocuments is null, the all-documents flag is stored as null as well.
            var failed = new ChatTurn(jobId, now, question, null, status, scopeKey,
                scopeDocuments, scopeDocuments is null ? null : allDocuments);
            var updatedChat = chat with {
                Title = title,
                UpdatedUtc = now,
                Turns = existing is null
                    ? [.. chat.Turns, failed]
                    : [.. chat.Turns.Select(turn => turn.Id == jobId ? failed : turn)],
            };
            Write(updatedChat);
        }
    }

    /// <summary>
    /// A null id set from validation means the whole project. Documents are sorted by ordinal id
    /// before hashing, so choosing b then a gives the same key as a then b: the hashed text is
    /// "selected\na:&lt;sha&gt;\nb:&lt;sha&gt;". Changing any included document's hash changes the
    /// key.
    /// </summary>
    public static string ScopeKey(TxtProject project,
        IReadOnlyList<SelectedDocument> selection)
    {
        var ids = DocumentFiltering.ValidateSelection(project, selection);
        var lines = project.Documents.Where(d => ids is null || ids.Contains(d.Id))
            .OrderBy(d => d.Id, StringComparer.Ordinal)
            .Select(d => d.Id + ":" + d.Sha256);
        var canonical = (ids is null ? "all\n" : "selected\n") + string.Join('\n', lines);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256
            .HashData(System.Text.Encoding.UTF8.GetBytes(canonical)));
    }

    public ConversationTurn[] Context(string projectId, string chatId, string scopeKey,
        TxtProject? current = null)
    {
        var chat = Get(projectId, chatId);
        Dictionary<string, ProjectDocument>? available = null;
        var preparedHashes = new Dictionary<string, string>(StringComparer.Ordinal);
        // Answers whose input mode is not one of the three document-based modes are always
        // accepted. Otherwise every recorded document must still exist with the same Sha256, and
        // the SHA-256 of its current full text must equal the recorded prepared-text hash.
        bool StillGrounded(AskResult answer)
        {
            if (answer.Inputs is not { Mode: "whole_documents"
                    or "research_synthesis" or "direct_evidence"
            } inputs) return true;
            if (current is null || inputs.Documents is not { Count: > 0 }) return false;
            available ??= current.Documents.ToDictionary(
                document => document.Id, StringComparer.Ordinal);
            foreach (var document in inputs.Documents)
            {
                if (document?.DocumentId is not { Length: > 0 }
                    || document.PreparedTextSha256 is not { Length: > 0 }
                    || !available.TryGetValue(document.DocumentId, out var stored)
                    || stored.Sha256 != document.Sha256) return false;
                // Each document's full text is hashed at most once per call, even when several
                // turns cite it.
                if (!preparedHashes.TryGetValue(document.DocumentId, out var prepared))
                {
                    prepared = Convert.ToHexStringLower(System.Security.Cryptography.SHA256
                        .HashData(System.Text.Encoding.UTF8.GetBytes(
                            current.ReadFullText(document.DocumentId))));
                    preparedHashes.Add(document.DocumentId, prepared);
                }
                if (prepared != document.PreparedTextSha256) return false;
            }
            return true;
        }
        // The scan starts from the newest turn and stops at the first one that fails. For turns A,
        // B (failed), C and D, it yields D and C and returns them as C, D. A is never reached. The
        // question is capped at 350 characters, and the answer statements are joined by spaces and
        // capped at 600.
        return chat.Turns.Reverse()
            // Only the latest contiguous completed turns in the same scope whose
            // grounding still matches the current documents may participate.
            .TakeWhile(t => t.Status == "completed" && t.ScopeKey == scopeKey
                && t.Answer is not null && StillGrounded(t.Answer))
            .Take(2)
            .Reverse()
            .Select(t => new ConversationTurn(Short(t.Question, 350),
                Short(string.Join(" ", t.Answer!.Statements.Select(s => s.Text)), 600)))
            .ToArray();
    }

    void Migrate(string projectId)
    {
        // Every turn id in every chat counts as accounted, so history already inside any chat is
        // never migrated again.
        var existing = ReadAll(projectId);
        var accounted = existing.SelectMany(c => c.Turns)
            .Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var item in store.History(projectId).Where(item => !accounted.Contains(item.Id)))
        {
            if (!Guid.TryParseExact(item.Id, "N", out _))
                throw new IOException("Historická otázka má neplatné ID.");
            var id = item.Id;
            // A tombstone on the chat path for this id keeps a deleted migrated chat from coming
            // back.
            if (IsDeleted(ChatPath(projectId, id))) continue;
            // A chat with the history id exists but does not hold that turn. Writing would
            // overwrite it, so migration stops instead.
            if (existing.Any(c => c.Id == id))
                throw new IOException("Históriu nemožno bezpečne migrovať pre duplicitné ID.");
            var title = CleanTitle(item.Question.Length > 72 ? item.Question[..72] : item.Question);
            var chat = new WebChat(id, projectId, title, item.CreatedUtc, item.CreatedUtc,
                null, [new ChatTurn(item.Id, item.CreatedUtc, item.Question, item.Answer,
                    "completed", null, null)], AppMode.OnlineReader, false);
            Write(chat);
            accounted.Add(item.Id);
        }
    }

    WebChat[] ReadAll(string projectId)
    {
        var directory = ProjectDirectory(projectId);
        if (!Directory.Exists(directory)) return [];
        SafeDirectory(directory);
        // Only files ending in ".json" are matched, so ".tmp" and ".deleted" files are skipped.
        // Chat files whose tombstone exists are filtered out as well.
        return Directory.EnumerateFiles(directory, "*.json")
            .Where(file => !IsDeleted(file))
            .Select(file => Read(projectId, Path.GetFileNameWithoutExtension(file)))
            .ToArray();
    }

    WebChat Read(string projectId, string chatId)
    {
        var path = ChatPath(projectId, chatId);
        if (IsDeleted(path) || !File.Exists(path)) throw new KeyNotFoundException();
        var stored = JsonSerializer.Deserialize<WebChat>(File.ReadAllText(path), LocalStore.Json)
            ?? throw new IOException("Chat sa nedá načítať.");
        // The stored id and project must match the file name and folder, so a file copied under
        // another name is rejected.
        if (stored.Id != chatId || stored.ProjectId != projectId || stored.Turns is null
            || stored.OriginMode is not (AppMode.OnlineReader or AppMode.LocalModel))
            throw new IOException("Neplatný chat.");
        return stored;
    }

    string ChatPath(string projectId, string chatId)
    {
        // The Guid "N" check keeps the id free of path separators and dots before it is joined
        // into a path.
        if (!Guid.TryParseExact(chatId, "N", out _)) throw new KeyNotFoundException();
        var path = Path.Combine(ProjectDirectory(projectId), chatId + ".json");
        RejectLink(path);
        return path;
    }

    // Tombstone sa vždy vytvára pred zmazaním chatu. Ak sa jeden z týchto krokov
    // preruší, chat zostáva skrytý, ale nikdy sa nestáva znova dostupný.
    static bool IsDeleted(string path)
    {
        var tombstone = path + ".deleted";
        RejectLink(tombstone);
        return File.Exists(tombstone);
    }

    static WebChat RequireWritable(WebChat chat)
        => chat.Archived
            ? throw new InvalidOperationException(
                "Chat je archivovaný. Pred úpravou alebo ďalšou otázkou ho obnov z archívu.")
            : chat;

    void Write(WebChat chat)
    {
        var directory = ProjectDirectory(chat.ProjectId);
        SafeDirectory(directory);
        var path = Path.Combine(directory, chat.Id + ".json");
        RejectLink(path);
        // A temp file with a random name in the same folder is written, flushed to disk and then
        // moved over the target. Readers therefore see either the old file or the new one. If the
        // move fails, finally removes the temp file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, chat, LocalStore.Json);
                stream.Flush(true);
            }
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    string ProjectDirectory(string projectId)
    {
        // Like ChatPath, this requires a 32-digit Guid, which keeps the project segment a plain
        // folder name.
        if (!Guid.TryParseExact(projectId, "N", out _)) throw new KeyNotFoundException();
        return Path.Combine(root, "conversations", projectId);
    }

    /// <summary>
    /// Null, empty or whitespace-only input becomes the default title that Append and AppendStatus
    /// look for. Over 120 characters after trimming throws.
    /// </summary>
    static string CleanTitle(string? value)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed)) return "Nový chat";
        if (trimmed.Length > 120)
            throw new ArgumentException("Názov chatu môže mať najviac 120 znakov.");
        return trimmed;
    }

    /// <summary>
    /// Cuts to the first limit characters with no marker added.
    /// </summary>
    static string Short(string value, int limit) => value.Length <= limit ? value : value[..limit];

    static void SafeDirectory(string path)
    {
        // Checks the target and every parent up to the drive root, so a link anywhere above the
        // store is rejected before any folder is created.
        for (DirectoryInfo? directory = new(path); directory is not null;
            directory = directory.Parent)
            RejectLink(directory.FullName);
        Directory.CreateDirectory(path);
    }

    /// <summary>
    /// A path that does not exist yet passes, because its attributes cannot be read and the
    /// not-found exceptions are swallowed.
    /// </summary>
    static void RejectLink(string path)
    {
        try
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint)
                == FileAttributes.ReparsePoint)
                throw new IOException("Úložisko nesmie obsahovať presmerovanie.");
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }
}
