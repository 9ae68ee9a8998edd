/*
 * Keeps the project register both in memory and in projects.json under one data directory, and
 * runs every read and change through the gate lock. A change copies the list, replaces one record
 * and writes the copy with Write's temporary-file-then-move. Memory is updated only after that
 * write succeeds, so a failed write leaves both as they were. The Archived, Detached and Deleting
 * flags split projects among the three listings. Get, which most operations call first, also
 * checks the folder's memory.json identity. Per-project JSON files under conversations/<id> hold
 * selections, filters and timeline snapshots, each guarded by a .lock file and a revision Guid.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using Torveto.Local.Pilot;

internal sealed class LocalStore
{
    /// <summary>
    /// ChangeMode records this consent version and RequireCloudModel demands it.
    /// RequireCloudHistory also accepts the previous version, so a project consented under that
    /// version can still reach its history but must confirm again before new cloud questions.
    /// </summary>
    internal const string CloudConsentPolicyVersion = "local-cloud-v2";
    internal const string PreviousCloudConsentPolicyVersion = "local-cloud-v1";
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
    };
    private readonly string directory;
    /// <summary>
    /// One monitor for all register and file work in this instance. C# locks are reentrant, so
    /// methods holding it can still call Get, Add or BindVerifiedEssOrigin, which take it again. It
    /// covers only this instance; across instances the per-file .lock streams keep writers apart.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Mirror of projects.json. Every mutation writes the file first and changes this list only
    /// after the write returns.
    /// </summary>
    private readonly List<WebProject> projects;
    private const int MaxKnowledgeFilters = 100;
    /// <summary>
    /// The busy message is used when another handle holds the filters' .lock file. The changed
    /// message is used when the caller's expected revision no longer matches the stored one.
    /// </summary>
    private const string KnowledgeFilterBusy = "Filtre práve upravuje iné okno. Skús zmenu znova.";
    private const string KnowledgeFilterChanged = "Uložený filter sa medzičasom zmenil. Načítaj ho znova.";
    private const int MaxTimelineFilters = 100;
    private const int MaxTimelineFilterNameLength = 100;
    private const int MaxTimelineFilterQueryLength = 120;
    private const string TimelineFilterBusy = "Filtre práve upravuje iné okno. Skús zmenu znova.";
    private const string TimelineFilterChanged = "Uložený filter sa medzičasom zmenil. Načítaj ho znova.";
    /// <summary>
    /// 1,048,576, that is 1 MiB. ValidTimelineVersionScope also uses it as the maximum character
    /// length of a scope key.
    /// </summary>
    internal const int TimelineVersionRequestBytes = 1048576;
    /// <summary>
    /// Timeline snapshot limits: at most 200 per project, 20,000 events each, 16 MiB of serialised
    /// JSON each and 256 MiB in total. Sixteen snapshots of the full 16 MiB therefore fill a
    /// project.
    /// </summary>
    private const int MaxTimelineVersions = 200;
    private const int MaxTimelineVersionEvents = 20000;
    private const int MaxTimelineVersionBytes = 16777216;
    private const long MaxProjectTimelineVersionBytes = 268435456L;
    private const string TimelineVersionCorrupt = "Uložené verzie časovej osi sa nedajú načítať.";
    internal string DataDirectory => directory;

    public LocalStore(string directory)
    {
        // Made absolute once, so every path combined from it and every IsInside comparison with
        // project folders works on full paths.
        this.directory = Path.GetFullPath(directory);
        // Refuses a reparse point at the directory or any existing ancestor, then creates the
        // missing levels.
        SafeDirectory(this.directory);
        var projectsFile = Path.Combine(this.directory, "projects.json");
        RejectLink(projectsFile);
        // A missing file means an empty register. A file holding the JSON literal null counts as
        // invalid rather than empty.
        projects = File.Exists(projectsFile)
            ? JsonSerializer.Deserialize<List<WebProject>>(File.ReadAllText(projectsFile), Json) ?? throw new IOException("Register projektov je neplatný.")
            : new();
        // Every record must have a 32-hex N-format id, a fully qualified folder, mode 1 to 3,
        // storage version 0 or 1 and a non-negative mode revision. Consent and a cloud binding may
        // exist only in mode 3 and must be complete. A legacy cloud history id must be canonical
        // and, alongside a binding, name the same project; ParseExact cannot throw because
        // IsProjectCode already passed. Version 1 records need a core id. One bad record rejects
        // the whole register rather than being dropped.
        if (projects.Any(p => p is null || !Guid.TryParseExact(p.Id, "N", out _) ||
                !Path.IsPathFullyQualified(p.Folder) || p.Mode is < 1 or > 3 || p.StorageVersion is < 0 or > 1 ||
                p.ModeRevision < 0 ||
                (p.CloudHistoryProjectId is not null && !IsProjectCode(p.CloudHistoryProjectId)) ||
                (p.CloudConsent is not null && (p.Mode != 3 || p.CloudConsent.ConfirmedAtUtc == default ||
                    p.CloudConsent.ConfirmedBy == Guid.Empty || string.IsNullOrWhiteSpace(p.CloudConsent.PolicyVersion))) || (p.CloudBinding is not null &&
                    (p.Mode != 3 || !ValidCloudBinding(p.CloudBinding) ||
                        (p.CloudHistoryProjectId is not null &&
                            !Guid.ParseExact(p.CloudHistoryProjectId, "N").Equals(p.CloudBinding.ProjectId))))
                || (p.EssOrigin is not null && !p.EssOrigin.Valid()) ||
                (p.StorageVersion == 1 && !Guid.TryParseExact(p.CoreProjectId, "N", out _))) ||
            projects.Select(p => p.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != projects.Count ||
            projects.Where(p => p.EssOrigin is not null).GroupBy(p => p.EssOrigin).Any(group => group.Count() > 1))
            throw new IOException("Register projektov je neplatný.");
    }

    /// <summary>
    /// Version 0 keeps project state where ProjectPaths.InSource places it relative to the source
    /// folder. Version 1 keeps it in a state folder under &lt;data&gt;/projects/&lt;id&gt; and
    /// passes the expected core id along.
    /// </summary>
    internal ProjectPaths PathsFor(WebProject project) =>
        project.StorageVersion == 0
            ? ProjectPaths.InSource(project.Folder)
            : new(project.Folder, Path.Combine(Workspace(project.Id), ".torveto"), project.CoreProjectId);

    private string Workspace(string id) => Path.Combine(directory, "projects", id);

    public WebProject[] List()
    {
        // The three listings split all records: active ones here, archived ones in ListArchived,
        // detached or half-deleted ones in ListDetached, so every project appears exactly once.
        // The collection expression returns a new array, not the live list.
        lock (gate) return [.. projects.Where(p => !p.Archived && !p.Detached && !p.Deleting)];
    }

    public WebProject[] ListArchived()
    {
        lock (gate) return [.. projects.Where(p => p.Archived && !p.Detached && !p.Deleting)];
    }

    public WebProject[] ListDetached()
    {
        lock (gate) return [.. projects.Where(p => p.Detached || p.Deleting)];
    }

    /// <summary>
    /// Returns an active record after proving the folder still holds the same memory. It matches
    /// the id case-sensitively among non-archived, non-detached records, refuses a half-deleted
    /// one, then reads projectId from memory.json. A record without a stored core id adopts the one
    /// read, which writes the register; a different id throws. Each call therefore reads a file and
    /// may write one.
    /// </summary>
    public WebProject Get(string id)
    {
        lock (gate)
        {
            var project = projects.SingleOrDefault(p => p.Id == id && !p.Archived && !p.Detached) ??
                          throw new KeyNotFoundException();
            if (project.Deleting)
                throw new InvalidOperationException("Odstraňovanie projektu nebolo dokončené. Zopakuj vymazanie v odpojených projektoch.");
            var core = ReadCoreProjectId(project);
            if (project.CoreProjectId is null) return Update(project with { CoreProjectId = core });
            if (!StringComparer.OrdinalIgnoreCase.Equals(project.CoreProjectId, core))
                throw new InvalidOperationException("Identita priečinka nezodpovedá projektu. Obnovenie staršej histórie nie je bezpečné.");
            return project;
        }
    }

    /// <summary>
    /// Starts a project in local mode 2 unless another mode is given. Mode 3 is refused here and
    /// must be reached through ChangeMode with consent.
    /// </summary>
    public WebProject Add(string folder, string? name = null, int mode = 2) =>
        AddCore(folder, name, mode, null);

    /// <summary>
    /// ESS projects always start in mode 1 and carry their origin from the start.
    /// </summary>
    internal WebProject AddEssProject(string folder, string name, ProjectEssOrigin origin) =>
        AddCore(folder, name, 1, origin);

    /// <summary>
    /// Registers a folder or returns the record that already owns it. Mode, origin, folder and name
    /// are checked before taking the lock. Inside it, an existing record is sought by origin, then
    /// by folder. An archived, detached or half-deleted match throws. An active match is returned
    /// through Get and, for ESS, bound to the origin. Only when nothing matches is a workspace
    /// created and the register written.
    /// </summary>
    private WebProject AddCore(
        string folder,
        string? name,
        int mode,
        ProjectEssOrigin? origin)
    {
        ValidateInitialMode(mode);
        if (origin is not null && !origin.Valid())
            throw new ArgumentException("Neplatný pôvod projektu ESS.");
        // ValidateRoot's full name with any trailing separator removed, so the same folder typed
        // with or without a final slash compares equal to the stored Folder.
        var root = Path.TrimEndingDirectorySeparator(TxtProject.ValidateRoot(folder).FullName);
        if (name is not null) name = ValidateProjectName(name);
        lock (gate)
        {
            // Origins are unique in the register, so this SingleOrDefault cannot find two.
            var existing = origin is null
                ? null
                : projects.SingleOrDefault(project => project.EssOrigin == origin);
            // Folder matching ignores case only on Windows.
            existing ??= projects.FirstOrDefault(project =>
                project.Folder.Equals(root, OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal));
            if (existing?.Deleting == true)
                throw new InvalidOperationException("Odstraňovanie projektu nebolo dokončené. Zopakuj vymazanie v odpojených projektoch.");
            if (existing?.Detached == true)
                throw new InvalidOperationException("Tento priečinok patrí odpojenému projektu. Pripoj ho v zozname odpojených projektov.");
            if (existing?.Archived == true)
                throw new InvalidOperationException("Tento priečinok patrí archivovanému projektu. Obnov projekt z archívu.");
            if (existing is not null)
            {
                // Returning through Get rather than returning existing directly also verifies the
                // folder's memory identity, so re-adding a folder whose memory was swapped fails.
                var registered = Get(existing.Id);
                return origin is null
                    ? registered
                    : BindVerifiedEssOrigin(registered, origin);
            }
            // The source may neither lie inside the data directory nor contain it. Purge deletes
            // trees under the data directory, and an overlap would put source files among them.
            if (IsInside(root, directory) || IsInside(directory, root))
                throw new InvalidOperationException("Zdrojový priečinok sa nesmie prekrývať s úložiskom Torveto.");
            // The id is a fresh Guid in N format, the form the constructor demands. Without a
            // name, the folder's own name is used; for example C:\Cases\Lease gives Lease.
            var project = new WebProject(Guid.NewGuid().ToString("N"), name ?? new DirectoryInfo(root).Name, root, false, null,
                mode, false, false, 1, null, null, null, origin, 0);
            var workspace = Workspace(project.Id);
            // PathExists counts any entry, so even a stray file at the workspace path blocks
            // creation instead of being overwritten.
            if (PathExists(workspace)) throw new IOException("Pracovný priečinok projektu už existuje.");
            try
            {
                // Opening the prepared memory creates the project's state and yields the core id
                // that Get later compares with memory.json.
                var memory = ProjectMemory.OpenPrepared(PathsFor(project), out _);
                project = project with { CoreProjectId = memory.ProjectId };
                // The register file is written with the new record before the in-memory list gets
                // it. A failed write therefore leaves the list unchanged and falls into the
                // cleanup below.
                Write(Path.Combine(directory, "projects.json"), projects.Append(project).ToArray());
            }
            catch
            {
                // Cleanup checks the new workspace for reparse points before the recursive delete.
                // Cleanup errors are swallowed, so the bare throw rethrows the original failure.
                try { ValidateDeleteTree(workspace); if (Directory.Exists(workspace)) Directory.Delete(workspace, true); }
                catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
                throw;
            }
            projects.Add(project);
            return project;
        }
    }

    /// <summary>
    /// Adds an ESS origin to a record the caller already verified, using optimistic concurrency:
    /// the stored record must still equal expected by record value, so any change since the check
    /// throws. An origin, once set, cannot change; the same origin returns the record untouched. A
    /// half-deleted project is refused. So is an origin already held by another project, which
    /// keeps origins unique as the constructor requires. Only the id is matched, so archived and
    /// detached records are found too.
    /// </summary>
    internal WebProject BindVerifiedEssOrigin(
        WebProject expected,
        ProjectEssOrigin origin)
    {
        if (!origin.Valid()) throw new ArgumentException("Neplatný pôvod projektu ESS.");
        lock (gate)
        {
            var project = projects.SingleOrDefault(candidate => candidate.Id == expected.Id) ??
                          throw new KeyNotFoundException();
            if (project != expected)
                throw new InvalidOperationException("Projekt sa počas overenia pôvodu zmenil.");
            if (project.EssOrigin is not null)
            {
                if (project.EssOrigin != origin)
                    throw new InvalidOperationException("Pôvod projektu ESS nemožno prepísať na iný účet alebo spis.");
                return project;
            }
            if (project.Deleting)
                throw new InvalidOperationException("Pôvod odstraňovaného projektu nemožno dopĺňať.");
            if (projects.Any(candidate => candidate.Id != project.Id && candidate.EssOrigin == origin))
                throw new InvalidOperationException("Tento spis ESS už má registrovaný projekt.");
            return Update(project with { EssOrigin = origin });
        }
    }

    /// <summary>
    /// Finds the project for a verified ESS case folder, first by origin, otherwise by folder
    /// through ProjectEssProvenance.SameFolder. A folder match that is not being deleted gets the
    /// origin bound, which throws if it already carries a different origin. A half-deleted match is
    /// returned as is so the caller sees its state. No match returns null.
    /// </summary>
    internal WebProject? FindEssProject(
        ProjectEssOrigin origin,
        string verifiedCaseFolder)
    {
        if (!origin.Valid())
            throw new ArgumentException("Neplatný pôvod projektu ESS.");
        // Made absolute and stripped of a trailing separator, the same form the stored Folder
        // values have.
        var folder = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(verifiedCaseFolder));
        lock (gate)
        {
            var existing = projects.SingleOrDefault(project =>
                project.EssOrigin == origin);
            if (existing is not null) return existing;
            var byPath = projects.SingleOrDefault(project =>
                ProjectEssProvenance.SameFolder(project.Folder, folder));
            return byPath is null || byPath.Deleting
                ? byPath
                : BindVerifiedEssOrigin(byPath, origin);
        }
    }

    /// <summary>
    /// Moves an unpacked staging folder into place and registers it. Everything runs under the
    /// lock, so no other registration can take the destination between the checks and the move.
    /// Mode and name are checked before anything moves, and cancellation is honoured only up to the
    /// move. If registration fails, the folder is moved back to staging. If that move also fails,
    /// the error tells the user the files remain at the destination.
    /// </summary>
    internal WebProject PublishImportedProject(
        string staging,
        string destination,
        string name,
        int mode,
        CancellationToken cancellationToken)
    {
        lock (gate)
        {
            ValidateInitialMode(mode);
            name = ValidateProjectName(name);
            TxtProject.ValidateRoot(Path.GetDirectoryName(destination));
            // Refuses a destination that exists in any form, or one that equals or contains a
            // registered project folder, because IsInside takes the destination as the parent.
            if (PathExists(destination) || projects.Any(project => IsInside(destination, project.Folder)))
                throw new InvalidOperationException("Cieľový priečinok už existuje alebo je evidovaný v registri projektov.");
            cancellationToken.ThrowIfCancellationRequested();
            Directory.Move(staging, destination);
            // Add runs inside the held lock, which is reentrant, and repeats the folder, overlap
            // and name checks on the moved folder.
            try { return Add(destination, name, mode); }
            catch
            {
                try { Directory.Move(destination, staging); }
                catch (Exception rollback) when (rollback is IOException or UnauthorizedAccessException)
                {
                    // The rollback failure becomes the inner exception; the original registration
                    // error is not carried along.
                    throw new InvalidOperationException($"Registrácia zlyhala. Rozbalené súbory zostali v priečinku {destination}. Môžeš ho pridať ako existujúci priečinok.", rollback);
                }
                throw;
            }
        }
    }

    /// <summary>
    /// Same operation as ChangeMode under another name, so it accepts lowering the mode as well.
    /// </summary>
    public WebProject RaiseMode(string id, int mode, bool cloudConsent = false, Guid? confirmedBy = null) =>
        ChangeMode(id, mode, cloudConsent, confirmedBy);

    /// <summary>
    /// Changes how AI may process a project and counts each real change in ModeRevision. Mode 3 is
    /// one-way. Reaching mode 3, or staying there with consent under an older policy version, needs
    /// cloudConsent and a confirmer other than Guid.Empty, and records fresh consent. For example,
    /// a mode 3 project with previous-version consent, called with mode 3 and consent, gets the
    /// current version and its revision goes from 4 to 5. Asking for the current mode returns the
    /// record without writing.
    /// </summary>
    public WebProject ChangeMode(string id, int mode, bool cloudConsent = false, Guid? confirmedBy = null)
    {
        lock (gate)
        {
            var project = Get(id);
            ValidateNewMode(mode);
            if (project.Mode == 3 && mode != 3)
                throw new InvalidOperationException("Projekt s cloudovou AI nemožno prepnúť späť na lokálny režim.");
            if (mode == 3 && project.CloudConsent?.PolicyVersion != CloudConsentPolicyVersion)
            {
                if (!cloudConsent)
                    throw new InvalidOperationException("Potvrď trvalý prechod na cloudovú AI a odosielanie otázok a potrebných podkladov cez Torveto do OpenAI.");
                if (confirmedBy == Guid.Empty)
                    throw new ArgumentException("Neplatná identita potvrdenia.");
                // checked makes a revision at int.MaxValue throw OverflowException instead of
                // wrapping to a negative value, which the constructor would then reject.
                return Update(project with
                {
                    Mode = 3,
                    ModeRevision = checked(project.ModeRevision + 1),
                    CloudConsent = new(DateTimeOffset.UtcNow, confirmedBy, CloudConsentPolicyVersion)
                });
            }
            return mode == project.Mode
                ? project
                : Update(project with { Mode = mode, ModeRevision = checked(project.ModeRevision + 1) });
        }
    }

    public WebProject SetCloudHistoryProject(string id, string code)
    {
        throw new InvalidOperationException("Voľné zadávanie kódu projektu už nie je podporované. Vyber a potvrď existujúci projekt svojho účtu.");
    }

    /// <summary>
    /// Links a mode 3 project with cloud consent to a verified cloud project. The binding is
    /// validated before locking, and the stored record must still equal the preview the caller
    /// verified. A present binding is never replaced: the same project, owner and origin return the
    /// record unchanged, anything else throws. A legacy history link must point at the same cloud
    /// project. No other local record may hold the same project, owner and origin.
    /// </summary>
    internal WebProject BindVerifiedCloudProject(
        WebProject expected,
        ProjectCloudBinding binding)
    {
        if (!ValidCloudBinding(binding))
            throw new ArgumentException("Neplatná overená identita projektu.");
        lock (gate)
        {
            var project = Get(expected.Id);
            RequireCloudHistory(project);
            if (project != expected)
                throw new InvalidOperationException("Projekt sa od náhľadu zmenil. Zopakuj overenie pripojenia.");
            if (project.CloudBinding is { } existing)
            {
                if (existing.ProjectId != binding.ProjectId || existing.OwnerId != binding.OwnerId ||
                    existing.BackendOrigin != binding.BackendOrigin)
                    throw new InvalidOperationException("Identitu pripojeného projektu nemožno zmeniť. Pre iný spis vytvor nový projekt.");
                return project;
            }
            if (project.CloudHistoryProjectId is not null &&
                project.HistoryProjectId != binding.ProjectId)
                throw new InvalidOperationException("Staršia väzba histórie sa nesmie prepísať na iný projekt.");
            if (projects.Any(other => other.Id != project.Id && other.CloudBinding is { } used &&
                    used.ProjectId == binding.ProjectId &&
                    used.OwnerId == binding.OwnerId &&
                    used.BackendOrigin == binding.BackendOrigin))
                throw new InvalidOperationException("Tento spoločný projekt je už na tomto PC pripojený. Otvor alebo obnov jeho existujúcu registráciu.");
            // The history id is stored only when the cloud project id differs from the local id.
            // When both are the same Guid, the binding alone identifies it and the field stays
            // null.
            return Update(project with
            {
                CloudBinding = binding,
                CloudHistoryProjectId = binding.ProjectId.ToString("N") == project.Id
                    ? null : binding.ProjectId.ToString("N")
            });
        }
    }

    /// <summary>
    /// Static check before cloud calls: consent must satisfy RequireCloudHistory, and a binding
    /// must exist. When owner or origin are given, they must match the binding. The origin is
    /// compared through AbsoluteUri, so a host-only Uri, which normalises with a trailing slash,
    /// matches the canonical string ValidCloudBinding requires. A mismatch throws
    /// UnauthorizedAccessException, unlike the other failures.
    /// </summary>
    public static ProjectCloudBinding RequireCloudBinding(
        WebProject project,
        Guid? owner = null,
        Uri? origin = null)
    {
        RequireCloudHistory(project);
        var binding = project.CloudBinding
            ?? throw new InvalidOperationException("Cloudové spojenie projektu sa ešte nepripravilo. Obnov históriu projektu.");
        // && binds tighter than ||, so each pair is tested only when its argument is given.
        if (owner is not null && binding.OwnerId != owner ||
            origin is not null && binding.BackendOrigin != origin.AbsoluteUri)
            throw new UnauthorizedAccessException("Projekt patrí inému cloudovému účtu alebo serveru.");
        return binding;
    }

    /// <summary>
    /// Accepts only complete bindings whose origin is an https address with a host and nothing
    /// else: no user info, no path other than /, no query and no fragment. The final comparison
    /// also requires the stored string to be in canonical AbsoluteUri form. For example, an origin
    /// stored without the trailing slash, with an upper-case host or with an explicit :443 parses,
    /// but differs from its AbsoluteUri and fails.
    /// </summary>
    private static bool ValidCloudBinding(ProjectCloudBinding binding)
    {
        if (binding.ProjectId == Guid.Empty || binding.OwnerId == Guid.Empty ||
            binding.VerifiedAtUtc == default || string.IsNullOrWhiteSpace(binding.Name) ||
            binding.Name.Length > 200 || binding.Name.Any(char.IsControl) ||
            !Uri.TryCreate(binding.BackendOrigin, UriKind.Absolute, out var origin) ||
            origin.Scheme != "https" || origin.Host.Length == 0 ||
            origin.UserInfo.Length != 0 || origin.PathAndQuery != "/" || origin.Fragment.Length != 0)
            return false;
        return origin.AbsoluteUri == binding.BackendOrigin;
    }

    /// <summary>
    /// A canonical lowercase 32-hex Guid other than Guid.Empty. The round trip rejects forms
    /// TryParseExact accepts, such as upper-case hex, because ToString("N") always writes
    /// lowercase.
    /// </summary>
    private static bool IsProjectCode(string code) =>
        Guid.TryParseExact(code, "N", out var id) && id != Guid.Empty &&
        id.ToString("N") == code;

    private static void ValidateNewMode(int mode)
    {
        if (mode is < 1 or > 3) throw new ArgumentException("Neplatný režim projektu.");
    }

    /// <summary>
    /// New projects may start only in mode 1 or 2, so cloud processing always begins with the
    /// consent step in ChangeMode.
    /// </summary>
    private static void ValidateInitialMode(int mode)
    {
        ValidateNewMode(mode);
        if (mode == 3)
            throw new InvalidOperationException("Najprv vytvor projekt a potom v jeho nastaveniach potvrď prechod na cloudovú AI.");
    }

    /// <summary>
    /// Allows cloud history for mode 3 projects consented under either policy version;
    /// RequireCloudModel narrows this to the current version.
    /// </summary>
    internal static void RequireCloudHistory(WebProject project)
    {
        if (project.Mode != 3)
            throw new InvalidOperationException("Obsah tohto projektu sa nesmie odoslať do cloudu. Najprv potvrď prechod na režim 3 · Cloudová AI.");
        if (project.CloudConsent?.PolicyVersion is not
            (PreviousCloudConsentPolicyVersion or CloudConsentPolicyVersion))
            throw new InvalidOperationException("Pred pripojením ku cloudovej histórii potvrď cloudové spracovanie projektu.");
    }

    /// <summary>
    /// Stricter than RequireCloudHistory: a project consented under the previous version passes
    /// history checks but fails here until ChangeMode records current consent.
    /// </summary>
    public static void RequireCloudModel(WebProject project)
    {
        RequireCloudHistory(project);
        if (project.CloudConsent?.PolicyVersion != CloudConsentPolicyVersion)
            throw new InvalidOperationException("Pred novou cloudovou otázkou alebo pokračovaním úlohy potvrď rozšírený rozsah odosielaných podkladov.");
    }

    /// <summary>
    /// Only mode 2 may use the local model; the message differs for mode 1 and mode 3.
    /// </summary>
    public static void RequireLocalModel(WebProject project)
    {
        if (project.Mode != 2)
            throw new InvalidOperationException(project.Mode == 1
                ? "Tento projekt používa vyhľadávanie bez modelu. Najprv povoľ lokálnu AI."
                : "Cloudový režim nepovoľuje lokálny model.");
    }

    /// <summary>
    /// Unlike Get, renaming does not read memory.json, so it works while the source folder is
    /// unreachable. Archived, detached and half-deleted records are refused. The name is validated
    /// and trimmed before the lock.
    /// </summary>
    public WebProject Rename(string id, string name)
    {
        name = ValidateProjectName(name);
        lock (gate)
        {
            var project = projects.SingleOrDefault(p => p.Id == id && !p.Archived && !p.Detached)
                          ?? throw new KeyNotFoundException();
            if (project.Deleting)
                throw new InvalidOperationException("Odstraňovanie projektu nebolo dokončené. Zopakuj vymazanie v odpojených projektoch.");
            return Update(project with { Name = name });
        }
    }

    /// <summary>
    /// Archiving reads the folder's core id and refuses a mismatch with the stored one. It then
    /// stores the id read, so a record that had none gains the value Restore will later require.
    /// </summary>
    public WebProject Archive(string id)
    {
        lock (gate)
        {
            var project = projects.SingleOrDefault(p => p.Id == id && !p.Archived && !p.Detached)
                          ?? throw new KeyNotFoundException();
            if (project.Deleting)
                throw new InvalidOperationException("Odstraňovanie projektu nebolo dokončené. Zopakuj vymazanie v odpojených projektoch.");
            var core = ReadCoreProjectId(project);
            if (project.CoreProjectId is not null && !StringComparer.OrdinalIgnoreCase.Equals(project.CoreProjectId, core))
                throw new InvalidOperationException("Identita priečinka sa zmenila. Projekt nemožno bezpečne archivovať.");
            return Update(project with { Archived = true, CoreProjectId = core });
        }
    }

    /// <summary>
    /// Restore demands a stored core id equal to the one in memory.json now; the id saved by
    /// Archive is what makes that possible.
    /// </summary>
    public WebProject Restore(string id)
    {
        lock (gate)
        {
            var project = projects.SingleOrDefault(p => p.Id == id && p.Archived && !p.Detached)
                          ?? throw new KeyNotFoundException();
            if (project.Deleting)
                throw new InvalidOperationException("Odstraňovanie projektu nebolo dokončené. Zopakuj vymazanie v odpojených projektoch.");
            if (project.CoreProjectId is null || !StringComparer.OrdinalIgnoreCase.Equals(ReadCoreProjectId(project), project.CoreProjectId))
                throw new InvalidOperationException("Identita priečinka nezodpovedá archivovanému projektu. Obnovenie nie je možné.");
            return Update(project with { Archived = false });
        }
    }

    /// <summary>
    /// Detaching needs no folder access and works from the active or archived state. An already
    /// detached record is left as is, without writing. The Archived flag is kept; Reattach clears
    /// it.
    /// </summary>
    public void Detach(string id)
    {
        lock (gate)
        {
            var project = projects.SingleOrDefault(p => p.Id == id) ?? throw new KeyNotFoundException();
            if (project.Deleting)
                throw new InvalidOperationException("Odstraňovanie projektu nebolo dokončené. Zopakuj vymazanie v odpojených projektoch.");
            if (!project.Detached) Update(project with { Detached = true });
        }
    }

    /// <summary>
    /// Reattach first checks that the folder is reachable, turning IO, access and argument errors
    /// into one InvalidOperationException. It then verifies memory identity as Get does. It clears
    /// both Detached and Archived, so the project returns to the active list even if it had been
    /// archived.
    /// </summary>
    public WebProject Reattach(string id)
    {
        lock (gate)
        {
            var project = projects.SingleOrDefault(p => p.Id == id && p.Detached) ?? throw new KeyNotFoundException();
            if (project.Deleting) throw new InvalidOperationException("Odstraňovanie projektu nebolo dokončené. Zopakuj vymazanie.");
            try { TxtProject.ValidateRoot(project.Folder); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
            {
                throw new InvalidOperationException("Priečinok projektu nie je dostupný. Pripoj zdroj a skús to znova.", error);
            }
            var core = ReadCoreProjectId(project);
            if (project.CoreProjectId is not null && !StringComparer.OrdinalIgnoreCase.Equals(project.CoreProjectId, core))
                throw new InvalidOperationException("Identita pamäte nezodpovedá odpojenému projektu.");
            return Update(project with { Detached = false, Archived = false, CoreProjectId = core });
        }
    }

    /// <summary>
    /// Pairs the proposed folder with the project's existing state and returns ProjectMemory's
    /// comparison; its Fingerprint is what ChangeSource must be given. Reading the core id first
    /// makes the preview throw when the current memory cannot be verified.
    /// </summary>
    public SourceComparison PreviewSource(string id, string folder)
    {
        lock (gate)
        {
            var project = SourceChangeProject(id, folder, out var paths);
            _ = ReadCoreProjectId(project);
            return ProjectMemory.CompareSource(paths);
        }
    }

    /// <summary>
    /// Moves a version 1 project to another folder only when nothing changed since the preview. The
    /// fingerprint must be 64 lowercase hex characters, and the comparison is recomputed inside the
    /// lock. Any reported issue refuses, and the new fingerprint must equal the previewed one
    /// exactly. ReadCoreProjectId throws if memory cannot be verified. The record gets the new root
    /// and leaves the archived and detached states.
    /// </summary>
    public WebProject ChangeSource(string id, string folder, string fingerprint)
    {
        if (fingerprint is null || fingerprint.Length != 64 ||
            !fingerprint.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f')))
            throw new ArgumentException("Chýba platný náhľad zmeny priečinka.");
        lock (gate)
        {
            var project = SourceChangeProject(id, folder, out var paths);
            var core = ReadCoreProjectId(project);
            var comparison = ProjectMemory.CompareSource(paths);
            if (comparison.Issues.Length != 0)
                throw new InvalidOperationException("Priečinky alebo súbory sa nepodarilo úplne skontrolovať. Skontroluj prístup a zopakuj náhľad.");
            if (!string.Equals(comparison.Fingerprint, fingerprint, StringComparison.Ordinal))
                throw new InvalidOperationException("Projekt alebo cieľový priečinok sa od náhľadu zmenil. Zopakuj porovnanie.");
            return Update(project with { Folder = paths.SourceRoot, Detached = false, Archived = false });
        }
    }

    /// <summary>
    /// Shared checks for PreviewSource and ChangeSource, run under their lock. Only storage version
    /// 1 qualifies, because its state lives in the data directory rather than in the source folder.
    /// The new root must be fully qualified, valid, apart from the data directory and not owned by
    /// another project; the project's own current folder is allowed. The returned paths join the
    /// new root with the unchanged state directory and the expected core id.
    /// </summary>
    private WebProject SourceChangeProject(string id, string folder, out ProjectPaths paths)
    {
        var project = projects.SingleOrDefault(p => p.Id == id) ?? throw new KeyNotFoundException();
        if (project.Deleting) throw new InvalidOperationException("Projekt sa odstraňuje.");
        if (project.StorageVersion != 1)
            throw new InvalidOperationException("Zmenu priečinka možno použiť pri projektoch s lokálnym pracovným úložiskom.");
        if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder))
            throw new ArgumentException("Zadaj úplnú cestu k priečinku projektu.");
        var root = Path.TrimEndingDirectorySeparator(TxtProject.ValidateRoot(folder).FullName);
        if (IsInside(root, directory) || IsInside(directory, root))
            throw new InvalidOperationException("Zdrojový priečinok sa nesmie prekrývať s úložiskom Torveto.");
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (projects.Any(other => other.Id != id && other.Folder.Equals(root, comparison)))
            throw new InvalidOperationException("Tento priečinok už patrí inému projektu.");
        paths = new(root, PathsFor(project).StateDirectory, project.CoreProjectId);
        return project;
    }

    /// <summary>
    /// Permanently removes a detached or half-deleted project's stored data and its register
    /// record. Three trees go: the workspace (for version 0, the state directory inside the
    /// source), &lt;data&gt;/&lt;id&gt; with legacy history, and conversations/&lt;id&gt; with
    /// chats, selections, filters and timeline snapshots. The record is marked Deleting before
    /// anything is deleted. An interruption therefore leaves it in ListDetached, blocks other
    /// operations on it, and lets Purge be called again to finish.
    /// </summary>
    public void Purge(string id)
    {
        lock (gate)
        {
            var project = projects.SingleOrDefault(p => p.Id == id) ?? throw new KeyNotFoundException();
            if (!project.Detached && !project.Deleting)
                throw new InvalidOperationException("Pred trvalým vymazaním pracovných dát projekt odpoj.");
            // The id becomes a directory name under the data directory, so it must be a 32-hex
            // Guid with no separators.
            if (!Guid.TryParseExact(project.Id, "N", out _))
                throw new InvalidOperationException("Neplatná identita projektu.");
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(project.Folder));
            var selectedPaths = PathsFor(project);
            var workspace = project.StorageVersion == 0
                ? selectedPaths.StateDirectory
                : Workspace(project.Id);
            var customAppData = Path.Combine(directory, project.Id);
            var customChats = Path.Combine(directory, "conversations", project.Id);
            string[] systemRoots =
            [
                workspace,
                customAppData,
                customChats
            ];
            // A version 0 workspace lies inside the source folder, so only the two data-directory
            // trees are tested for overlap with the source; for version 1 all three are.
            var legacySystemRoots = project.StorageVersion == 0
                ? new[] { customAppData, customChats }
                : systemRoots;
            foreach (var target in legacySystemRoots)
                if (IsInside(target, root) || IsInside(root, target))
                    throw new InvalidOperationException("Projekt a úložisko histórie sa prekrývajú. Vymazanie nie je bezpečné.");
            // No tree to be deleted may contain another registered project's folder, whatever that
            // project's state.
            foreach (var other in projects.Where(p => p.Id != id))
            {
                var otherRoot = Path.GetFullPath(other.Folder);
                foreach (var target in systemRoots)
                    if (IsInside(target, otherRoot))
                        throw new InvalidOperationException("Systémový priečinok obsahuje iný registrovaný projekt.");
            }
            // All trees are checked for reparse points before anything is deleted, so a refusal
            // here leaves every tree intact.
            foreach (var target in systemRoots) ValidateDeleteTree(target);
            // Identity is checked whenever the state directory exists, except on a repeated
            // version 1 purge whose memory.json is already gone. For example, a first attempt that
            // removed memory.json and then failed can still be completed.
            if (PathExists(selectedPaths.StateDirectory) && (!project.Deleting || project.StorageVersion == 0 ||
                File.Exists(Path.Combine(selectedPaths.StateDirectory, "memory.json"))))
            {
                var core = ReadCoreProjectId(project);
                if (project.CoreProjectId is not null &&
                    !StringComparer.OrdinalIgnoreCase.Equals(project.CoreProjectId, core))
                    throw new InvalidOperationException("Identita priečinka sa zmenila. Systémové údaje nemožno bezpečne odstrániť.");
            }
            // Writing Deleting and Detached first records the intent in the register; from here on
            // Get, Add and the mode changes refuse the project.
            if (!project.Deleting) project = Update(project with { Deleting = true, Detached = true });
            try
            {
                foreach (var target in systemRoots)
                {
                    // Checked again right before each deletion, since the tree may have changed
                    // while earlier trees were removed.
                    ValidateDeleteTree(target);
                    if (PathExists(target)) Directory.Delete(target, true);
                }
                // The register without the record is written before the in-memory removal, so
                // memory and file stay in step if the write fails.
                Write(Path.Combine(directory, "projects.json"), projects.Where(p => p.Id != id).ToArray());
                projects.Remove(project);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Any IO or access failure leaves the record marked Deleting, which is why the
                // wrapped error asks for a repeat.
                throw new InvalidOperationException("Vymazanie nebolo dokončené. Časť pracovných dát už mohla byť odstránená. Skontroluj prístup k priečinkom a zopakuj vymazanie.", error);
            }
        }
    }

    /// <summary>
    /// True when child equals parent or lies below it. GetRelativePath yields "." for equal paths,
    /// a rooted path across drives, and a leading .. segment for anything outside. For example,
    /// parent C:\a with child C:\a\b gives b (inside), but with child C:\ab gives ..\ab (outside).
    /// </summary>
    private static bool IsInside(string parent, string child)
    {
        var relative = Path.GetRelativePath(parent, child);
        return !Path.IsPathRooted(relative) && relative != ".." &&
               !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>
    /// Tells whether any file-system entry, file or directory, exists at the path. Only not-found
    /// errors mean false; others, such as denied access, propagate.
    /// </summary>
    internal static bool PathExists(string path)
    {
        try
        {
            File.GetAttributes(path);
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    /// <summary>
    /// Keeps a recursive delete within one real tree. The target and every ancestor up to the root
    /// must not be reparse points. A missing target is fine, but a file at the target throws. An
    /// explicit stack then walks every entry below and throws on the first reparse point. Only real
    /// directories are pushed, so the walk never follows a link and needs no recursion.
    /// </summary>
    internal static void ValidateDeleteTree(string target)
    {
        for (string? ancestor = target; ancestor is not null; ancestor = Path.GetDirectoryName(ancestor))
            RejectLink(ancestor);
        if (!PathExists(target)) return;
        if (!Directory.Exists(target)) throw new IOException("Systémová cesta projektu nie je priečinok.");
        var pending = new Stack<string>();
        pending.Push(target);
        while (pending.TryPop(out var directoryPath))
            foreach (var entry in Directory.EnumerateFileSystemEntries(directoryPath))
            {
                var attributes = File.GetAttributes(entry);
                if (attributes.HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("Systémové údaje obsahujú presmerovanie.");
                if (attributes.HasFlag(FileAttributes.Directory)) pending.Push(entry);
            }
    }

    /// <summary>
    /// Reads projectId from the project's memory.json; Get, Archive, Restore, Reattach and Purge
    /// compare this value with the stored core id. Version 0 first validates the source folder,
    /// because its state lives there. The file must be a JSON object with version exactly 2 and a
    /// projectId string in N format. The id is returned as written, and callers compare it ignoring
    /// case. IO, access, JSON and argument errors become one InvalidOperationException, while the
    /// format check's own exception passes through unwrapped.
    /// </summary>
    private string ReadCoreProjectId(WebProject project)
    {
        try
        {
            if (project.StorageVersion == 0) TxtProject.ValidateRoot(project.Folder);
            var paths = PathsFor(project);
            var databasePath = Path.Combine(paths.StateDirectory, "memory.json");
            RejectLink(databasePath);
            // Sharing read, write and delete lets the check run while other code has the memory
            // file open.
            using (var stream = new FileStream(databasePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (var document = JsonDocument.Parse(stream))
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object ||
                    !document.RootElement.TryGetProperty("version", out var version) ||
                    version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var number) ||
                    number != 2 ||
                    !document.RootElement.TryGetProperty("projectId", out var id) ||
                    id.ValueKind != JsonValueKind.String || !Guid.TryParseExact(id.GetString(), "N", out _))
                    throw new InvalidOperationException("Identitu pamäte projektu sa nepodarilo overiť.");
                return id.GetString()!;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                      or JsonException or ArgumentException)
        {
            throw new InvalidOperationException("Priečinok alebo pôvodná pamäť projektu nie sú dostupné na overenie.", error);
        }
    }

    /// <summary>
    /// Replaces one existing record. It writes a copied array first and touches the in-memory list
    /// only after the write succeeds. The caller must pass a record whose id is registered.
    /// </summary>
    private WebProject Update(WebProject updated)
    {
        var index = projects.FindIndex(p => p.Id == updated.Id);
        var next = projects.ToArray();
        next[index] = updated;
        Write(Path.Combine(directory, "projects.json"), next);
        projects[index] = updated;
        return updated;
    }

    /// <summary>
    /// Returns the trimmed name, which must be 1 to 120 characters after trimming and contain no
    /// control characters anywhere, so a tab even at the edge fails.
    /// </summary>
    private static string ValidateProjectName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 120 ||
            name.Any(char.IsControl))
            throw new ArgumentException("Názov projektu musí obsahovať 1 až 120 znakov bez riadiacich znakov.");
        return name.Trim();
    }

    /// <summary>
    /// Stores one history item as &lt;data&gt;/&lt;projectId&gt;/&lt;item id&gt;.json after Get
    /// verifies the project. Writing an item with an existing id replaces its file.
    /// </summary>
    public void Save(string projectId, HistoryItem item)
    {
        lock (gate)
        {
            Get(projectId);
            var folder = Path.Combine(directory, projectId);
            SafeDirectory(folder);
            Write(Path.Combine(folder, item.Id + ".json"), item);
        }
    }

    /// <summary>
    /// Reads every history file of an active, verified project, oldest first by CreatedUtc. A
    /// missing folder gives an empty array. A file holding null or invalid JSON makes the whole
    /// call fail.
    /// </summary>
    public HistoryItem[] History(string projectId)
    {
        lock (gate)
        {
            Get(projectId);
            var folder = Path.Combine(directory, projectId);
            if (!Directory.Exists(folder)) return Array.Empty<HistoryItem>();
            SafeDirectory(folder);
            return Directory.GetFiles(folder, "*.json").Select(file =>
            {
                RejectLink(file);
                return JsonSerializer.Deserialize<HistoryItem>(File.ReadAllText(file), Json)
                       ?? throw new IOException("História sa nedá načítať.");
            }).OrderBy(h => h.CreatedUtc).ToArray();
        }
    }

    /// <summary>
    /// Returns null when no scope was saved for the chat, which is distinct from an empty saved
    /// array. Each entry needs a non-blank Id and Sha256.
    /// </summary>
    internal SelectedDocument[]? ReadCloudChatDocuments(string projectId, Guid chatId)
    {
        lock (gate)
        {
            var path = CloudChatDocumentsPath(projectId, chatId);
            if (!File.Exists(path)) return null;
            var documents = JsonSerializer.Deserialize<SelectedDocument[]>(File.ReadAllText(path), Json);
            if (documents is null || documents.Any(item => item is null ||
                    string.IsNullOrWhiteSpace(item.Id) || string.IsNullOrWhiteSpace(item.Sha256)))
                throw new IOException("Výber dokumentov chatu je neplatný.");
            return documents;
        }
    }

    /// <summary>
    /// Null removes the saved scope for the chat; otherwise the folders are created and the array
    /// is written whole.
    /// </summary>
    internal void SaveCloudChatDocuments(string projectId, Guid chatId, SelectedDocument[]? documents)
    {
        lock (gate)
        {
            var path = CloudChatDocumentsPath(projectId, chatId);
            if (documents is null)
            {
                if (File.Exists(path)) File.Delete(path);
                return;
            }
            SafeDirectory(Path.GetDirectoryName(path)!);
            Write(path, documents);
        }
    }

    /// <summary>
    /// Builds conversations/&lt;id&gt;/cloud-scopes/&lt;chat&gt;.json for a verified project that
    /// already has a cloud binding. It refuses Guid.Empty as the chat id and any reparse point on
    /// the path or its ancestors.
    /// </summary>
    private string CloudChatDocumentsPath(string projectId, Guid chatId)
    {
        if (chatId == Guid.Empty) throw new ArgumentException("Chýba identita cloudového chatu.");
        var project = Get(projectId);
        RequireCloudBinding(project);
        var path = Path.Combine(directory, "conversations", project.Id, "cloud-scopes", $"{chatId:N}.json");
        for (string? ancestor = path; ancestor is not null; ancestor = Path.GetDirectoryName(ancestor))
            RejectLink(ancestor);
        return path;
    }

    /// <summary>
    /// Deletes the history files of the given turns. Ids not in 32-hex N format are skipped, so no
    /// id can name a path outside the folder. File.Delete does not throw for a file that is already
    /// gone.
    /// </summary>
    internal void DeleteLegacyHistory(string projectId,
        IEnumerable<string> turnIds)
    {
        lock (gate)
        {
            Get(projectId);
            var folder = Path.Combine(directory, projectId);
            if (!Directory.Exists(folder)) return;
            SafeDirectory(folder);
            foreach (var turnId in turnIds)
            {
                if (!Guid.TryParseExact(turnId, "N", out _)) continue;
                var file = Path.Combine(folder, turnId + ".json");
                RejectLink(file);
                File.Delete(file);
            }
        }
    }

    /// <summary>
    /// Writes JSON to a uniquely named temporary file beside the target, flushes it to disk, then
    /// renames it over the target, so readers find either the old or the new complete file.
    /// CreateNew refuses an existing temporary name. The finally block removes the temporary file
    /// whenever the move did not happen.
    /// </summary>
    private static void Write(string path, object value)
    {
        RejectLink(path);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew,
                       FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, value, Json);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Refuses a reparse point at the path or any existing ancestor, then creates the missing
    /// levels; RejectLink ignores levels that do not exist yet.
    /// </summary>
    private static void SafeDirectory(string path)
    {
        for (var current = new DirectoryInfo(path); current is not null; current = current.Parent)
            RejectLink(current.FullName);
        Directory.CreateDirectory(path);
    }

    /// <summary>
    /// Throws if the entry at the path is a reparse point, such as a symbolic link or junction. A
    /// missing path passes; other errors propagate.
    /// </summary>
    private static void RejectLink(string path)
    {
        try
        {
            if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Úložisko nesmie obsahovať presmerovanie.");
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }

    /// <summary>
    /// Reads without the .lock file; because Write replaces the file by rename, a concurrent save
    /// is seen either whole or not at all.
    /// </summary>
    internal NamedDocumentSelection[] DocumentSelections(string projectId)
    {
        lock (gate) return ReadSelections(SelectionsPath(Get(projectId)));
    }

    /// <summary>
    /// Saves a named document set with optimistic concurrency. Opening the source and validating
    /// the documents can take time, so that happens outside the lock. Inside, the project must
    /// still equal the record read earlier. Name matching ignores case. An existing name needs the
    /// caller's expected revision, and a new name needs null. Every save gets a new revision Guid,
    /// which the caller must send next time.
    /// </summary>
    internal NamedDocumentSelection SaveSelection(string projectId, string name,
        SelectedDocument[] documents, Guid? expectedRevision, CancellationToken ct)
    {
        name = SelectionName(name);
        if (documents is not { Length: > 0 })
            throw new ArgumentException("Označ listiny, ktoré chceš uložiť.");
        var project = Get(projectId);
        var source = TxtProject.OpenPrepared(PathsFor(project), ct);
        DocumentFiltering.ValidateSelection(source, documents);
        lock (gate)
        {
            if (Get(projectId) != project)
                throw new InvalidOperationException("Projekt sa zmenil. Obnov zoznam listín.");
            var path = SelectionsPath(project);
            using var fileLock = LockProjectFile(path,
                "Výbery práve upravuje iné okno. Skús uloženie znova.");
            var selections = ReadSelections(path).ToList();
            var index = selections.FindIndex(selection =>
                string.Equals(selection.Name, name, StringComparison.OrdinalIgnoreCase));
            // && binds before ||, so this covers two cases: an existing selection with a different
            // revision, or a new name sent with an expected revision.
            if (index >= 0 && selections[index].Revision != expectedRevision ||
                index < 0 && expectedRevision is not null)
                throw new InvalidOperationException("Výber s týmto názvom sa medzitým zmenil. Načítaj ho znova.");
            var saved = new NamedDocumentSelection(name, Guid.NewGuid(), documents);
            if (index < 0) selections.Add(saved);
            else selections[index] = saved;
            Write(path, selections);
            return saved;
        }
    }

    /// <summary>
    /// Removes the named selection only if its revision still matches, so a stale window cannot
    /// remove a newer save.
    /// </summary>
    internal void RemoveSelection(string projectId, string name, Guid revision)
    {
        name = SelectionName(name);
        lock (gate)
        {
            var path = SelectionsPath(Get(projectId));
            using var fileLock = LockProjectFile(path,
                "Výbery práve upravuje iné okno. Skús uloženie znova.");
            var selections = ReadSelections(path).ToList();
            var removed = selections.RemoveAll(selection =>
                string.Equals(selection.Name, name, StringComparison.OrdinalIgnoreCase) &&
                selection.Revision == revision);
            if (removed == 0)
                throw new InvalidOperationException("Výber sa medzitým zmenil. Načítaj ho znova.");
            Write(path, selections);
        }
    }

    /// <summary>
    /// Every ancestor of the selections file is tested for reparse points before use.
    /// </summary>
    private string SelectionsPath(WebProject project)
    {
        var path = Path.Combine(directory, "conversations", project.Id, "document-selections",
            "selections.json");
        for (string? item = path; item is not null; item = Path.GetDirectoryName(item))
            RejectLink(item);
        return path;
    }

    /// <summary>
    /// A missing file means no selections. A JSON null throws, and the entries are not checked
    /// further.
    /// </summary>
    private static NamedDocumentSelection[] ReadSelections(string path) =>
        File.Exists(path)
            ? JsonSerializer.Deserialize<NamedDocumentSelection[]>(File.ReadAllText(path), Json)
                ?? throw new IOException("Pomenované výbery sa nedajú načítať.")
            : [];

    private static FileStream LockProjectFile(string path, string conflictMessage)
    {
        SafeDirectory(Path.GetDirectoryName(path)!);
        var lockPath = path + ".lock";
        RejectLink(lockPath);
        try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None); }
        catch (IOException error) when ((error.HResult & 0xffff) is 32 or 33)
        { throw new InvalidOperationException(conflictMessage, error); }
    }

    /// <summary>
    /// Same trimming and control-character rules as project names, with a 100-character limit.
    /// </summary>
    private static string SelectionName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 100 ||
            name.Any(char.IsControl))
            throw new ArgumentException("Zadaj názov výberu do 100 znakov.");
        return name.Trim();
    }

    internal NamedKnowledgeFilter[] KnowledgeFilters(string projectId)
    {
        lock (gate) return ReadKnowledgeFilters(KnowledgeFiltersPath(Get(projectId)));
    }

    /// <summary>
    /// Saves a knowledge filter with the same revision protocol as document selections. A null
    /// query becomes empty, and queries share the 120-character limit of timeline filters. Type,
    /// state and scope must be whitelisted values. Replacing a filter keeps the count, while a new
    /// name is refused once 100 filters exist. The saved name takes the caller's casing.
    /// </summary>
    internal NamedKnowledgeFilter SaveNamedKnowledgeFilter(string projectId, SaveKnowledgeFilter input)
    {
        var name = KnowledgeFilterName(input.Name);
        var query = input.Query?.Trim() ?? "";
        if (!IsKnowledgeFilterQuery(query))
            throw new ArgumentException("Zadaj hľadaný text do 120 znakov.");
        if (!IsKnowledgeFilter(input.Type, input.State, input.Scope))
            throw new ArgumentException("Vyber platný typ, stav a rozsah filtra.");
        lock (gate)
        {
            var path = KnowledgeFiltersPath(Get(projectId));
            using var fileLock = LockProjectFile(path, KnowledgeFilterBusy);
            var filters = ReadKnowledgeFilters(path).ToList();
            var index = filters.FindIndex(filter => StringComparer.OrdinalIgnoreCase.Equals(filter.Name, name));
            // For an existing name, the expected revision must equal the stored one; for a new
            // name, no expected revision may be sent.
            if (index >= 0 ? filters[index].Revision != input.ExpectedRevision : input.ExpectedRevision is not null)
                throw new InvalidOperationException(KnowledgeFilterChanged);
            var saved = new NamedKnowledgeFilter(name, Guid.NewGuid(), input.Type, input.State, input.Scope, query);
            if (index < 0)
            {
                if (filters.Count >= MaxKnowledgeFilters)
                    throw new InvalidOperationException($"V projekte je už {MaxKnowledgeFilters} filtrov poznatkov.");
                filters.Add(saved);
            }
            else filters[index] = saved;
            Write(path, filters);
            return saved;
        }
    }

    internal void RemoveNamedKnowledgeFilter(string projectId, RemoveKnowledgeFilter input)
    {
        var name = KnowledgeFilterName(input.Name);
        lock (gate)
        {
            var path = KnowledgeFiltersPath(Get(projectId));
            using var fileLock = LockProjectFile(path, KnowledgeFilterBusy);
            var filters = ReadKnowledgeFilters(path).ToList();
            if (filters.RemoveAll(filter => StringComparer.OrdinalIgnoreCase.Equals(filter.Name, name) &&
                    filter.Revision == input.ExpectedRevision) == 0)
                throw new InvalidOperationException(KnowledgeFilterChanged);
            Write(path, filters);
        }
    }

    private string KnowledgeFiltersPath(WebProject project)
    {
        var path = Path.Combine(directory, "conversations", project.Id, "knowledge-filters", "filters.json");
        for (string? item = path; item is not null; item = Path.GetDirectoryName(item)) RejectLink(item);
        return path;
    }

    /// <summary>
    /// Reads straight from the file, so a missing file or folder yields an empty array. The file
    /// must be 1 to 262,144 bytes, so an empty file counts as corrupt, not empty. Every stored
    /// value must meet the save rules: already trimmed, a non-empty revision, and names unique
    /// ignoring case. JSON errors become IOException like the other failures.
    /// </summary>
    private static NamedKnowledgeFilter[] ReadKnowledgeFilters(string path)
    {
        try
        {
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            if (input.Length <= 0 || input.Length > 262_144) throw new IOException("Uložené filtre poznatkov sa nedajú načítať.");
            var filters = JsonSerializer.Deserialize<NamedKnowledgeFilter[]>(input, Json)
                ?? throw new IOException("Uložené filtre poznatkov sa nedajú načítať.");
            if (filters.Length > MaxKnowledgeFilters || filters.Any(filter => filter is null ||
                    !IsKnowledgeFilterName(filter.Name) || filter.Name.Trim() != filter.Name ||
                    filter.Revision == Guid.Empty || !IsKnowledgeFilter(filter.Type, filter.State, filter.Scope) ||
                    !IsKnowledgeFilterQuery(filter.Query) || filter.Query.Trim() != filter.Query) ||
                filters.Select(filter => filter.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != filters.Length)
                throw new IOException("Uložené filtre poznatkov sa nedajú načítať.");
            return filters;
        }
        catch (FileNotFoundException) { return Array.Empty<NamedKnowledgeFilter>(); }
        catch (DirectoryNotFoundException) { return Array.Empty<NamedKnowledgeFilter>(); }
        catch (JsonException error) { throw new IOException("Uložené filtre poznatkov sa nedajú načítať.", error); }
    }

    private static string KnowledgeFilterName(string name)
    {
        if (!IsKnowledgeFilterName(name)) throw new ArgumentException("Zadaj názov filtra do 100 znakov.");
        return name.Trim();
    }
    private static bool IsKnowledgeFilterName(string name) => !string.IsNullOrWhiteSpace(name) && name.Trim().Length <= 100 && !name.Any(char.IsControl);
    /// <summary>
    /// Shares MaxTimelineFilterQueryLength, 120 characters. The length counts the value as given,
    /// so callers trim first.
    /// </summary>
    private static bool IsKnowledgeFilterQuery(string? query) => query is not null && query.Length <= MaxTimelineFilterQueryLength && !query.Any(char.IsControl);
    private static bool IsKnowledgeFilter(string type, string state, string scope) =>
        (type is "all" or "facts" or "profiles" or "metadata" or "ess") &&
        (state is "all" or "current" or "review" or "stale" or "incomplete") &&
        (scope is "selection" or "all");

    internal NamedTimelineFilter[] TimelineFilters(string projectId)
    {
        lock (gate) return ReadTimelineFilters(TimelineFiltersPath(Get(projectId)));
    }

    /// <summary>
    /// Same protocol and limits as knowledge filters. In addition, when both dates are set, From
    /// may not be later than To; either date may be left empty.
    /// </summary>
    internal NamedTimelineFilter SaveNamedTimelineFilter(string projectId, SaveTimelineFilter input)
    {
        var name = TimelineFilterName(input.Name);
        var query = input.Query?.Trim() ?? "";
        if (!IsTimelineFilterType(input.Type))
            throw new ArgumentException("Vyber platný typ udalosti.");
        if (input.From is { } validatedFrom && input.To is { } validatedTo && validatedFrom > validatedTo)
            throw new ArgumentException("Dátum od musí byť najneskôr v deň dátumu do.");
        if (!IsTimelineFilterQuery(query))
            throw new ArgumentException("Zadaj hľadaný text do 120 znakov.");
        lock (gate)
        {
            var path = TimelineFiltersPath(Get(projectId));
            using var fileLock = LockProjectFile(path, TimelineFilterBusy);
            var filters = ReadTimelineFilters(path).ToList();
            var index = filters.FindIndex(filter => StringComparer.OrdinalIgnoreCase.Equals(filter.Name, name));
            if (index >= 0 ? filters[index].Revision != input.ExpectedRevision : input.ExpectedRevision is not null)
                throw new InvalidOperationException(TimelineFilterChanged);
            var saved = new NamedTimelineFilter(name, Guid.NewGuid(), input.Type, input.From, input.To, query, input.GroupByDeadline);
            if (index < 0)
            {
                if (filters.Count >= MaxTimelineFilters)
                    throw new InvalidOperationException($"V projekte už je {MaxTimelineFilters} filtrov. Pred uložením odstráň filter, ktorý nepotrebuješ.");
                filters.Add(saved);
            }
            else filters[index] = saved;
            Write(path, filters);
            return saved;
        }
    }

    internal void RemoveNamedTimelineFilter(string projectId, RemoveTimelineFilter input)
    {
        var name = TimelineFilterName(input.Name);
        lock (gate)
        {
            var path = TimelineFiltersPath(Get(projectId));
            using var fileLock = LockProjectFile(path, TimelineFilterBusy);
            var filters = ReadTimelineFilters(path).ToList();
            if (filters.RemoveAll(filter => StringComparer.OrdinalIgnoreCase.Equals(filter.Name, name) && filter.Revision == input.ExpectedRevision) == 0)
                throw new InvalidOperationException(TimelineFilterChanged);
            Write(path, filters);
        }
    }

    private string TimelineFiltersPath(WebProject project)
    {
        var path = Path.Combine(directory, "conversations", project.Id, "timeline-filters", "filters.json");
        for (string? item = path; item is not null; item = Path.GetDirectoryName(item)) RejectLink(item);
        return path;
    }

    /// <summary>
    /// Mirrors ReadKnowledgeFilters with the timeline rules, including the check that a stored From
    /// is not later than To.
    /// </summary>
    private static NamedTimelineFilter[] ReadTimelineFilters(string path)
    {
        try
        {
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            if (input.Length <= 0 || input.Length > 262_144) throw new IOException("Uložené filtre časovej osi sa nedajú načítať.");
            var filters = JsonSerializer.Deserialize<NamedTimelineFilter[]>(input, Json)
                ?? throw new IOException("Uložené filtre časovej osi sa nedajú načítať.");
            if (filters.Length > MaxTimelineFilters || filters.Any(filter => filter is null ||
                    !IsTimelineFilterName(filter.Name) || filter.Name.Trim() != filter.Name ||
                    filter.Revision == Guid.Empty || !IsTimelineFilterType(filter.Type) ||
                    filter.From is { } filterFrom && filter.To is { } filterTo && filterFrom > filterTo ||
                    !IsTimelineFilterQuery(filter.Query) || filter.Query.Trim() != filter.Query) ||
                filters.Select(filter => filter.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != filters.Length)
                throw new IOException("Uložené filtre časovej osi sa nedajú načítať.");
            return filters;
        }
        catch (FileNotFoundException) { return Array.Empty<NamedTimelineFilter>(); }
        catch (DirectoryNotFoundException) { return Array.Empty<NamedTimelineFilter>(); }
        catch (JsonException error) { throw new IOException("Uložené filtre časovej osi sa nedajú načítať.", error); }
    }

    private static string TimelineFilterName(string name)
    {
        if (!IsTimelineFilterName(name)) throw new ArgumentException("Zadaj názov filtra do 100 znakov.");
        return name.Trim();
    }

    private static bool IsTimelineFilterName(string name) =>
        !string.IsNullOrWhiteSpace(name) && name.Trim().Length <= MaxTimelineFilterNameLength && !name.Any(char.IsControl);

    private static bool IsTimelineFilterQuery(string? query) =>
        query is not null && query.Length <= MaxTimelineFilterQueryLength && !query.Any(char.IsControl);

    /// <summary>
    /// Whitelist of event types; matching is exact and case-sensitive.
    /// </summary>
    private static bool IsTimelineFilterType(string type) => type is
        "all" or "deadline" or "proposal" or "reported" or "deadline-retained" or "signature" or
        "effect" or "record" or "filing" or "manual" or "conditional" or "qualification";

    /// <summary>
    /// Lists summaries from the catalogue alone, without opening snapshot files, newest first.
    /// Equal export times are ordered by id, so the order is stable.
    /// </summary>
    internal NamedTimelineVersionItem[] TimelineVersions(string projectId)
    {
        lock (gate)
        {
            var catalogue = ReadTimelineVersionCatalogue(TimelineVersionCataloguePath(Get(projectId)));
            return catalogue.Select(entry => entry.Summary)
                .OrderByDescending(item => item.ExportedAt)
                .ThenBy(item => item.Id, StringComparer.Ordinal)
                .ToArray();
        }
    }

    /// <summary>
    /// Loads one snapshot after checking it against the catalogue. The id must be canonical and
    /// catalogued, and the file length must equal the catalogued byte count. The stored project id
    /// must equal the requested one, and the summary derived from the snapshot must equal the
    /// catalogued summary. The scope and every event key must be valid. Any mismatch or JSON error
    /// becomes the same IOException; a missing catalogue entry gives KeyNotFoundException.
    /// </summary>
    internal NamedTimelineVersion TimelineVersion(string projectId, string versionId)
    {
        if (!IsProjectCode(versionId))
            throw new ArgumentException("Neplatná identita verzie časovej osi.");
        lock (gate)
        {
            var cataloguePath = TimelineVersionCataloguePath(Get(projectId));
            var entry = ReadTimelineVersionCatalogue(cataloguePath)
                .SingleOrDefault(item => item.Summary.Id == versionId)
                ?? throw new KeyNotFoundException();
            var path = TimelineVersionPath(cataloguePath, entry.Summary.Id);
            try
            {
                using var input = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read);
                if (input.Length != entry.Bytes)
                    throw new IOException(TimelineVersionCorrupt);
                var snapshot = JsonSerializer.Deserialize<NamedTimelineVersion>(
                    input, Json);
                if (snapshot is null || snapshot.Events is null ||
                    snapshot.ProjectId != projectId ||
                    snapshot.Summary() != entry.Summary ||
                    !ValidTimelineVersionScope(snapshot.ScopeLabel, snapshot.ScopeKey, snapshot.FilterSummary) ||
                    snapshot.Events.Any(item => item is null ||
                        !ValidTimelineVersionKey(item.Key)))
                    throw new IOException(TimelineVersionCorrupt);
                return snapshot;
            }
            catch (JsonException error)
            {
                throw new IOException(TimelineVersionCorrupt, error);
            }
        }
    }

    /// <summary>
    /// Checks a save request without touching files and returns its event keys as an ordinal set.
    /// The name must be 1 to 100 characters, the revision 64 lowercase hex and the scope valid.
    /// There may be at most 20,000 keys, each 32 or 64 lowercase hex, with no repeats; for example,
    /// three keys of which two are equal give a set of two and are refused. A null key array fails
    /// the pattern too.
    /// </summary>
    internal static HashSet<string> ValidateTimelineVersionInput(SaveTimelineVersion input)
    {
        if (!ValidTimelineVersionName(input.Name))
            throw new ArgumentException("Zadaj názov verzie do 100 znakov.");
        if (!IsTimelineVersionHex(input.Revision, 64))
            throw new ArgumentException("Chýba platná revízia časovej osi.");
        if (!ValidTimelineVersionScope(input.ScopeLabel, input.ScopeKey, input.FilterSummary))
            throw new ArgumentException("Neplatný rozsah časovej osi.");
        if (input.Keys is not { Length: <= MaxTimelineVersionEvents } ||
            input.Keys.Any(key => !ValidTimelineVersionKey(key)))
            throw new ArgumentException("Vyber najviac 20 000 platných udalostí časovej osi.");
        var keys = input.Keys.ToHashSet(StringComparer.Ordinal);
        if (keys.Count != input.Keys.Length)
            throw new ArgumentException("Výber obsahuje opakované udalosti.");
        return keys;
    }

    /// <summary>
    /// Stores a snapshot and adds it to the catalogue. Serialisation and the 16 MiB check on the
    /// real UTF-8 bytes run before locking. Inside the lock, the project must still equal the given
    /// record, and the catalogue's .lock is held. Names never overwrite. The count must stay below
    /// 200 and the total at most 256 MiB: with 15 full versions (240 MiB), a 16 MiB one reaches
    /// exactly 256 and fits, but a seventeenth does not.
    /// </summary>
    internal NamedTimelineVersion SaveTimelineVersion(
        WebProject project,
        SaveTimelineVersion input,
        ResearchTimelineEvent[] events,
        CancellationToken ct)
    {
        var snapshot = new NamedTimelineVersion(
            Guid.NewGuid().ToString("N"), input.Name.Trim(), DateTimeOffset.UtcNow,
            project.Id, project.Name, input.ScopeLabel.Trim(), input.ScopeKey,
            input.FilterSummary, events);
        var data = JsonSerializer.SerializeToUtf8Bytes(snapshot, Json);
        if (data.Length > MaxTimelineVersionBytes)
            throw new InvalidOperationException("Verzia presahuje 16 MB. Zúž rozsah listín alebo udalostí.");
        lock (gate)
        {
            if (Get(project.Id) != project)
                throw new InvalidOperationException("Projekt sa zmenil. Obnov časovú os.");
            var cataloguePath = TimelineVersionCataloguePath(project);
            using var fileLock = LockProjectFile(cataloguePath, "Verzie práve upravuje iné okno. Skús uloženie znova.");
            var catalogue = ReadTimelineVersionCatalogue(cataloguePath);
            if (catalogue.Any(entry => StringComparer.OrdinalIgnoreCase.Equals(
                entry.Summary.Name, snapshot.Name)))
                throw new InvalidOperationException("Verzia s týmto názvom už existuje. Zadaj iný názov.");
            if (catalogue.Length >= MaxTimelineVersions ||
                catalogue.Sum(entry => (long)entry.Bytes) + data.Length > MaxProjectTimelineVersionBytes)
                throw new InvalidOperationException("Úložisko verzií časovej osi tohto projektu dosiahlo limit.");
            // Last point where cancellation is honoured; after it, the file and the catalogue are
            // written.
            ct.ThrowIfCancellationRequested();
            var path = TimelineVersionPath(cataloguePath, snapshot.Id);
            var fileCreated = false;
            try
            {
                // The snapshot file is fully written and flushed before the catalogue lists it, so
                // a listed version never points at a partial file.
                using (var stream = new FileStream(path, FileMode.CreateNew,
                           FileAccess.Write, FileShare.None))
                {
                    // Set only after CreateNew succeeded, so the cleanup deletes only a file this
                    // call made and never one that already existed.
                    fileCreated = true;
                    stream.Write(data);
                    stream.Flush(flushToDisk: true);
                }
                Write(cataloguePath, catalogue.Append(new TimelineVersionCatalogueEntry(
                    snapshot.Summary(), data.Length)).ToArray());
            }
            catch
            {
                try { if (fileCreated) File.Delete(path); }
                catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
                throw;
            }
            return snapshot;
        }
    }

    /// <summary>
    /// Snapshots sit beside the catalogue in conversations/&lt;id&gt;/timeline-versions, one
    /// &lt;versionId&gt;.json each.
    /// </summary>
    private string TimelineVersionCataloguePath(WebProject project)
    {
        var path = Path.Combine(directory, "conversations", project.Id,
            "timeline-versions", "index.json");
        for (string? item = path; item is not null; item = Path.GetDirectoryName(item))
            RejectLink(item);
        return path;
    }

    private static string TimelineVersionPath(string cataloguePath, string versionId)
    {
        var path = Path.Combine(Path.GetDirectoryName(cataloguePath)!, versionId + ".json");
        RejectLink(path);
        return path;
    }

    /// <summary>
    /// A missing catalogue means no versions. The file must be 1 byte to 2 MiB. Each entry needs a
    /// canonical id, a trimmed name, a valid label, 0 to 20,000 events, an export time and 1 byte
    /// to 16 MiB. Ids must be unique exactly, names ignoring case. The total is summed as long
    /// because 200 entries of 16,777,216 bytes reach 3,355,443,200, beyond int.MaxValue.
    /// </summary>
    private static TimelineVersionCatalogueEntry[] ReadTimelineVersionCatalogue(string path)
    {
        try
        {
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            if (input.Length <= 0 || input.Length > 2_097_152)
                throw new IOException(TimelineVersionCorrupt);
            var entries = JsonSerializer.Deserialize<TimelineVersionCatalogueEntry[]>(
                input, Json);
            if (entries is null || entries.Length > MaxTimelineVersions ||
                entries.Any(entry => entry?.Summary is null || !IsProjectCode(entry.Summary.Id) ||
                    !ValidTimelineVersionName(entry.Summary.Name) ||
                    entry.Summary.Name.Trim() != entry.Summary.Name ||
                    !ValidTimelineVersionLabel(entry.Summary.ScopeLabel) ||
                    entry.Summary.EventCount is < 0 or > MaxTimelineVersionEvents ||
                    entry.Summary.ExportedAt == default ||
                    entry.Bytes is <= 0 or > MaxTimelineVersionBytes) ||
                entries.Select(entry => entry.Summary.Id).Distinct(StringComparer.Ordinal).Count()
                    != entries.Length ||
                entries.Select(entry => entry.Summary.Name).Distinct(
                    StringComparer.OrdinalIgnoreCase).Count() != entries.Length ||
                entries.Sum(entry => (long)entry.Bytes) > MaxProjectTimelineVersionBytes)
                throw new IOException(TimelineVersionCorrupt);
            return entries;
        }
        catch (FileNotFoundException) { return []; }
        catch (DirectoryNotFoundException) { return []; }
        catch (JsonException error)
        {
            throw new IOException(TimelineVersionCorrupt, error);
        }
    }

    private static bool ValidTimelineVersionName(string name) =>
        ValidTimelineVersionText(name, 100);

    private static bool ValidTimelineVersionLabel(string label) =>
        ValidTimelineVersionText(label, 1024);

    /// <summary>
    /// A scope needs a label of up to 1,024 characters and a non-empty key of at most 1,048,576
    /// characters without control characters. Its summary may have up to 12 lines of at most 320
    /// characters each; a null summary fails.
    /// </summary>
    private static bool ValidTimelineVersionScope(
        string label, string key, string[] summary) =>
        ValidTimelineVersionLabel(label) && key is { Length: > 0 } &&
        key.Length <= TimelineVersionRequestBytes &&
        !key.Any(char.IsControl) &&
        summary is { Length: <= 12 } &&
        summary.All(value => ValidTimelineVersionText(value, 320));

    /// <summary>
    /// Length is tested after trimming, while control characters are tested on the whole value.
    /// Surrounding spaces therefore do not count toward the limit, but a tab anywhere fails.
    /// </summary>
    private static bool ValidTimelineVersionText(string value, int max) =>
        !string.IsNullOrWhiteSpace(value) && value.Trim().Length <= max &&
        !value.Any(char.IsControl);

    /// <summary>
    /// Event keys are 32 or 64 lowercase hex characters; upper-case hex fails.
    /// </summary>
    private static bool ValidTimelineVersionKey(string key) =>
        IsTimelineVersionHex(key, 32) || IsTimelineVersionHex(key, 64);

    private static bool IsTimelineVersionHex(string value, int length) =>
        value is not null && value.Length == length &&
        value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Catalogue row holding the snapshot's summary and the byte length of its file. The length
    /// detects a changed file on load and enforces the per-project total.
    /// </summary>
    private sealed record TimelineVersionCatalogueEntry(NamedTimelineVersionItem Summary,
        int Bytes);
}
