/*
 * Stores users and their external sign-in identities, projects, memberships, an access log,
 * private chats and their turns, case-to-project links, account profiles and default model
 * settings in one SQLite file. Each call opens its own unpooled connection. Every public operation
 * validates its arguments, opens a validated connection through Connect, and runs its checks and
 * writes in one transaction that is committed only at the end. Any thrown check is therefore
 * rolled back on dispose. CreateNew builds the core version 2 schema, and the Prepare methods then
 * add the remaining tables; they must run before the methods that use those tables.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Torveto.Local.Identity.Sqlite;

/// <summary>
/// Keeps only the absolute database path between calls, so an instance holds no open handle and no
/// cached state.
/// </summary>
public sealed class IdentityStore
{
    /// <summary>
    /// CreateNew writes this into the SQLite application_id header, and Connect, the upgrade and
    /// both backups compare against it, so a database with any other stamp is refused.
    /// </summary>
    private const int ApplicationId = 1_094_997_579;
    /// <summary>
    /// The user_version that validated connections require. The Prepare methods add tables with IF
    /// NOT EXISTS and leave this number unchanged, so a version 2 file may still lack those tables.
    /// </summary>
    private const int SchemaVersion = 2;
    /// <summary>
    /// Holds the absolute form of the constructor argument, so a later change of working directory
    /// doesn't move the database.
    /// </summary>
    private readonly string path;

    /// <summary>
    /// Creates account_profiles if absent, and adds updated_utc to a table created without it, so
    /// the save and read below can rely on that column. Running it again changes nothing.
    /// </summary>
    public void PrepareAccountProfiles()
    {
        using SqliteConnection connection = Connect();
        using SqliteTransaction transaction = connection.BeginTransaction();
        Execute(connection, transaction, """
            CREATE TABLE IF NOT EXISTS account_profiles (
                user_id TEXT PRIMARY KEY REFERENCES users(id), issuer TEXT NOT NULL, subject TEXT NOT NULL,
                display_name TEXT, email TEXT, plan TEXT, valid_until_utc TEXT, updated_utc TEXT);
            """);
        using var column = Command(connection, transaction, "SELECT COUNT(*) FROM pragma_table_info('account_profiles') WHERE name='updated_utc'");
        if (Convert.ToInt64(column.ExecuteScalar()) == 0)
            Execute(connection, transaction, "ALTER TABLE account_profiles ADD COLUMN updated_utc TEXT");
        transaction.Commit();
    }

    /// <summary>
    /// Upserts the user's single profile row, keyed by user_id, after proving the given identity
    /// belongs to that user. Issuer and subject are stored with the profile so that
    /// ReadAccountProfile can require the identity to still be linked.
    /// </summary>
    public void SaveVerifiedAccountProfile(Guid userId, string issuer, string subject, TorvetoAccountProfile profile)
    {
        RequireId(userId);
        ValidateExternal(issuer, nameof(issuer));
        ValidateExternal(subject, nameof(subject));
        ArgumentNullException.ThrowIfNull(profile);
        // Each optional text field may be null, but a present value must be at most 256 characters
        // and free of control characters; an empty string passes.
        foreach (var value in new[] { profile.DisplayName, profile.Email, profile.Plan })
            if (value is not null && (value.Length > 256 || value.Any(char.IsControl))) throw new ArgumentException("Invalid profile metadata.");
        using var connection = Connect();
        using var transaction = connection.BeginTransaction();
        RequireActiveUser(connection, transaction, userId);
        // The user must be active and hold exactly one subject under this issuer, equal to the one
        // given. Example: a user with subjects "a" and "b" under the issuer is refused even for
        // "a". On refusal nothing is written.
        if (!MatchesActiveTorvetoIdentity(connection, transaction, userId, new ExternalIdentity(issuer, subject)))
            throw new UnauthorizedAccessException();
        // ON CONFLICT(user_id) overwrites every field, so a null in the new profile clears the
        // stored value. ValidUntilUtc is converted to UTC and written in round-trip "O" format,
        // updated_utc is always the current UTC time, and null fields go in as DBNull.
        Execute(connection, transaction, """
            INSERT INTO account_profiles(user_id, issuer, subject, display_name, email, plan, valid_until_utc, updated_utc)
            VALUES($user, $issuer, $subject, $name, $email, $plan, $until, $updated)
            ON CONFLICT(user_id) DO UPDATE SET issuer=excluded.issuer, subject=excluded.subject,
                display_name=excluded.display_name, email=excluded.email, plan=excluded.plan, valid_until_utc=excluded.valid_until_utc, updated_utc=excluded.updated_utc;
            """, ("$user", Id(userId)), ("$issuer", issuer), ("$subject", subject), ("$name", profile.DisplayName ?? (object)DBNull.Value),
            ("$email", profile.Email ?? (object)DBNull.Value), ("$plan", profile.Plan ?? (object)DBNull.Value),
            ("$until", profile.ValidUntilUtc?.ToUniversalTime().ToString("O") ?? (object)DBNull.Value),
            ("$updated", DateTimeOffset.UtcNow.ToString("O")));
        transaction.Commit();
    }

    /// <summary>
    /// Returns null when the user is inactive or has no profile, when the profile was saved under
    /// another issuer, or when no external_identities row matches the profile's stored issuer and
    /// subject.
    /// </summary>
    public TorvetoAccountProfile? ReadAccountProfile(Guid userId, string issuer)
    {
        RequireId(userId);
        ValidateExternal(issuer, nameof(issuer));
        using var connection = Connect();
        using var command = Command(connection, null, """
            SELECT p.display_name, p.email, p.plan, p.valid_until_utc, p.updated_utc
            FROM account_profiles p JOIN users u ON u.id=p.user_id
            JOIN external_identities e ON e.user_id=p.user_id AND e.issuer=p.issuer AND e.subject=p.subject
            WHERE p.user_id=$user AND p.issuer=$issuer AND u.active=1;
            """, ("$user", Id(userId)), ("$issuer", issuer));
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        // NULL columns map to null. The dates are parsed with RoundtripKind, so the offset written
        // by the "O" format is kept.
        string? name = reader.IsDBNull(0) ? null : reader.GetString(0), email = reader.IsDBNull(1) ? null : reader.GetString(1), plan = reader.IsDBNull(2) ? null : reader.GetString(2);
        DateTimeOffset? until = reader.IsDBNull(3) ? null : DateTimeOffset.Parse(reader.GetString(3), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        DateTimeOffset? updated = reader.IsDBNull(4) ? null : DateTimeOffset.Parse(reader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        return new TorvetoAccountProfile(name, email, plan, until, updated);
    }

    /// <summary>
    /// Private: instances come only from CreateNew and OpenExisting, or are made internally by the
    /// static upgrade and backup methods.
    /// </summary>
    private IdentityStore(string path) { this.path = Path.GetFullPath(path); }

    /// <summary>Creates a new private identity database; unlike OpenExisting, this never adopts an existing file.</summary>
    public static IdentityStore CreateNew(string path)
    {
        var store = new IdentityStore(path);
        // FileMode.CreateNew throws if the path already exists, which is how an existing file is
        // never adopted. The empty file is needed because Connect opens in ReadWrite mode, which
        // does not create files; SQLite treats a zero-length file as an empty database.
        using (new FileStream(store.path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
        // Validation is skipped because the empty file has neither the application ID nor the
        // user_version yet.
        using var connection = store.Connect(validate: false);
        using var transaction = connection.BeginTransaction();
        using (var create = connection.CreateCommand())
        {
            create.Transaction = transaction;
            create.CommandText = $"""
                PRAGMA application_id = {ApplicationId};
                PRAGMA user_version = 2;
                CREATE TABLE users (id TEXT PRIMARY KEY, active INTEGER NOT NULL CHECK(active IN (0, 1)));
                CREATE TABLE external_identities (
                    issuer TEXT COLLATE BINARY NOT NULL, subject TEXT COLLATE BINARY NOT NULL,
                    user_id TEXT NOT NULL REFERENCES users(id), PRIMARY KEY (issuer, subject));
                CREATE TABLE projects (
                    id TEXT PRIMARY KEY, core_id TEXT COLLATE BINARY NOT NULL UNIQUE,
                    archived INTEGER NOT NULL CHECK(archived IN (0, 1)));
                CREATE TABLE memberships (
                    project_id TEXT NOT NULL REFERENCES projects(id), user_id TEXT NOT NULL REFERENCES users(id),
                    role INTEGER NOT NULL CHECK(role IN (1, 2, 3)), PRIMARY KEY(project_id, user_id));
                CREATE INDEX memberships_user ON memberships(user_id, project_id);
                CREATE TABLE access_events (
                    sequence INTEGER PRIMARY KEY, project_id TEXT NOT NULL REFERENCES projects(id),
                    actor_id TEXT NOT NULL REFERENCES users(id), subject_id TEXT NOT NULL REFERENCES users(id),
                    action TEXT NOT NULL CHECK(action IN ('set', 'remove')),
                    role INTEGER CHECK(role IS NULL OR role IN (1, 2, 3)),
                    created_utc TEXT NOT NULL);
                CREATE INDEX access_events_project ON access_events(project_id, sequence);
                CREATE TABLE private_chats (
                    id TEXT PRIMARY KEY, project_id TEXT NOT NULL REFERENCES projects(id),
                    owner_id TEXT NOT NULL REFERENCES users(id));
                CREATE INDEX private_chats_owner ON private_chats(project_id, owner_id, id);
                """;
            create.ExecuteNonQuery();
        }
        // Until this commit none of the schema is visible; if a statement fails, disposing the
        // transaction rolls the batch back.
        transaction.Commit();
        return store;
    }

    /// <summary>
    /// Opening once runs Connect's validation, then closes the connection. A missing file, a file
    /// of another application or one at another user_version therefore throws here rather than on
    /// first use.
    /// </summary>
    public static IdentityStore OpenExisting(string path)
    {
        var store = new IdentityStore(path);
        using var connection = store.Connect();
        return store;
    }

    /// <summary>
    /// Moves a version 1 file to version 2 by adding private_chats and its index. A file already at
    /// version 2 is committed unchanged, so the call can be repeated. Any other application ID or
    /// version throws before anything is written.
    /// </summary>
    public static void UpgradeV1ToV2(string path)
    {
        var store = new IdentityStore(path);
        // Validation is off because Connect would reject the version 1 file this method exists to
        // open.
        using var connection = store.Connect(validate: false);
        using var transaction = connection.BeginTransaction();
        long appId = ScalarInt(connection, "PRAGMA application_id", transaction), version = ScalarInt(connection, "PRAGMA user_version", transaction);
        if (appId != ApplicationId || version is not (1 or 2)) throw new InvalidDataException("Identity database is not eligible for this migration.");
        // The table, the index and the new user_version are written in one transaction, so a
        // failing statement leaves the file at version 1.
        if (version == 1)
            Execute(connection, transaction, """
                CREATE TABLE private_chats (
                    id TEXT PRIMARY KEY, project_id TEXT NOT NULL REFERENCES projects(id),
                    owner_id TEXT NOT NULL REFERENCES users(id));
                CREATE INDEX private_chats_owner ON private_chats(project_id, owner_id, id);
                PRAGMA user_version = 2;
                """);
        transaction.Commit();
    }

    /// <summary>
    /// Creates an active user together with its first, non-Windows identity. If the issuer and
    /// subject pair is already linked, the primary key on external_identities makes the second
    /// insert throw. The uncommitted user row is then rolled back with it.
    /// </summary>
    public Guid CreateUser(string issuer, string subject)
    {
        ValidateExternal(issuer, nameof(issuer)); ValidateExternal(subject, nameof(subject));
        // Windows identities enter only through the pairing methods, which attach them to a user
        // that already exists.
        if (string.Equals(issuer, ExternalIdentityKinds.WindowsSidIssuer, StringComparison.Ordinal))
            throw new ArgumentException("A Windows identity must be linked to an existing activated user.", nameof(issuer));
        Guid id = Guid.NewGuid();
        using var connection = Connect();
        using var transaction = connection.BeginTransaction();
        Execute(connection, transaction, "INSERT INTO users(id, active) VALUES($id, 1)", ("$id", Id(id)));
        Execute(connection, transaction, "INSERT INTO external_identities(issuer, subject, user_id) VALUES($issuer, $subject, $id)",
            ("$issuer", issuer), ("$subject", subject), ("$id", Id(id)));
        transaction.Commit();
        return id;
    }

    /// <summary>
    /// Unlike FindActiveUser, this returns the linked user whether active or not; null means the
    /// pair is not linked.
    /// </summary>
    public Guid? FindUser(string issuer, string subject)
    {
        ValidateExternal(issuer, nameof(issuer)); ValidateExternal(subject, nameof(subject));
        using var connection = Connect();
        using var command = Command(connection, null,
            "SELECT user_id FROM external_identities WHERE issuer=$issuer AND subject=$subject",
            ("$issuer", issuer), ("$subject", subject));
        // IDs are stored in the "N" format produced by Id, so ParseExact with "N" reads them back.
        return command.ExecuteScalar() is string value ? Guid.ParseExact(value, "N") : null;
    }

    /// <summary>
    /// First step of pairing a Windows identity with another identity. Returns the user the pair
    /// would belong to, creating that user and its non-Windows identity if the identity is unknown.
    /// The Windows identity is not linked yet; CommitVerifiedWindowsPairing does that with the
    /// returned ID. Null means the pair cannot be joined.
    /// </summary>
    public Guid? PrepareVerifiedWindowsPairing(ExternalIdentity torveto, ExternalIdentity windows)
    {
        ValidatePair(torveto, windows);
        using var connection = Connect();
        using var transaction = connection.BeginTransaction();
        Guid? linked = FindLinkedUser(connection, transaction, torveto);
        // A fresh ID has no identity rows, so for a new user CanPair fails only when the Windows
        // identity already belongs to someone.
        Guid user = linked ?? Guid.NewGuid();
        // Returning before Commit lets dispose roll the transaction back, so a refused pairing
        // writes nothing.
        if (!CanPair(connection, transaction, user, windows)) return null;
        // For a known identity nothing is written here. The user must be active and hold exactly
        // this one subject under that issuer, otherwise null is returned.
        if (linked is null)
        {
            Execute(connection, transaction, "INSERT INTO users(id, active) VALUES($id, 1)", ("$id", Id(user)));
            Execute(connection, transaction, "INSERT INTO external_identities(issuer, subject, user_id) VALUES($issuer, $subject, $id)",
                ("$issuer", torveto.Issuer), ("$subject", torveto.Subject), ("$id", Id(user)));
        }
        else if (!MatchesActiveTorvetoIdentity(connection, transaction, user, torveto)) return null;
        transaction.Commit();
        return user;
    }

    /// <summary>
    /// Second step of pairing. Every check is repeated in a new transaction, because the database
    /// may have changed since the first step, and then the Windows identity is linked. Returns
    /// false and writes nothing when either check fails.
    /// </summary>
    public bool CommitVerifiedWindowsPairing(Guid user, ExternalIdentity torveto, ExternalIdentity windows)
    {
        RequireId(user); ValidatePair(torveto, windows);
        using var connection = Connect();
        using var transaction = connection.BeginTransaction();
        if (!MatchesActiveTorvetoIdentity(connection, transaction, user, torveto) || !CanPair(connection, transaction, user, windows))
            return false;
        // CanPair has ensured the Windows identity is either unlinked or already linked to this
        // user. In the second case nothing is inserted and true is still returned, so a repeated
        // call gives the same result.
        if (FindLinkedUser(connection, transaction, windows) is null)
            Execute(connection, transaction, "INSERT INTO external_identities(issuer, subject, user_id) VALUES($issuer, $subject, $id)",
                ("$issuer", windows.Issuer), ("$subject", windows.Subject), ("$id", Id(user)));
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Attaches another identity to an active user. Returns true when a row was inserted and false
    /// when the identity was already linked to this same user. Throws when the identity is linked
    /// to someone else.
    /// </summary>
    public bool LinkVerifiedIdentity(Guid userId, string issuer, string subject)
    {
        RequireId(userId); ValidateExternal(issuer, nameof(issuer)); ValidateExternal(subject, nameof(subject));
        using var connection = Connect();
        using var transaction = connection.BeginTransaction();
        RequireActiveUser(connection, transaction, userId);
        // DO NOTHING turns a duplicate into zero changed rows instead of an error; the SELECT
        // below then shows which user owns the existing row.
        bool inserted = Execute(connection, transaction,
            """
            INSERT INTO external_identities(issuer, subject, user_id) VALUES($issuer, $subject, $user)
                   ON CONFLICT(issuer, subject) DO NOTHING
            """,
            ("$issuer", issuer), ("$subject", subject), ("$user", Id(userId))) == 1;
        using var command = Command(connection, transaction,
            "SELECT user_id FROM external_identities WHERE issuer=$issuer AND subject=$subject",
            ("$issuer", issuer), ("$subject", subject));
        // After the insert attempt the row always exists, so only a different owner makes this
        // throw, and the transaction is then left uncommitted.
        if (command.ExecuteScalar() as string != Id(userId))
            throw new InvalidOperationException("External identity is already linked to another user.");
        transaction.Commit();
        return inserted;
    }

    /// <summary>
    /// Returns null both for an unknown identity and for one whose user is deactivated.
    /// </summary>
    public Guid? FindActiveUser(string issuer, string subject)
    {
        ValidateExternal(issuer, nameof(issuer)); ValidateExternal(subject, nameof(subject));
        using var connection = Connect();
        using var command = Command(connection, null,
            """
            SELECT e.user_id FROM external_identities e JOIN users u ON u.id=e.user_id
               WHERE e.issuer=$issuer AND e.subject=$subject AND u.active=1
            """,
            ("$issuer", issuer), ("$subject", subject));
        return command.ExecuteScalar() as string is { } value ? Guid.ParseExact(value, "N") : null;
    }

    /// <summary>
    /// Returns the subject only when an active user holds exactly one under the issuer; none or
    /// several give null.
    /// </summary>
    public string? FindUniqueActiveSubject(Guid userId, string issuer)
    {
        RequireId(userId); ValidateExternal(issuer, nameof(issuer));
        using var connection = Connect();
        using var command = Command(connection, null,
            """
            SELECT e.subject FROM external_identities e JOIN users u ON u.id=e.user_id
               WHERE e.user_id=$user AND e.issuer=$issuer AND u.active=1 LIMIT 2
            """,
            ("$user", Id(userId)), ("$issuer", issuer));
        // LIMIT 2 is enough: one row is the answer, and a second row proves the subject is not
        // unique. Example: subjects "a" and "b" both come back, the second Read succeeds, and the
        // result is null.
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        string value = reader.GetString(0);
        return reader.Read() ? null : value;
    }

    /// <summary>
    /// Registers a project and makes the owner its first member with role 3, the value every owner
    /// check tests for. Both inserts share one transaction, so a duplicate project ID or core ID
    /// (UNIQUE) throws without leaving a half-made project.
    /// </summary>
    public void RegisterProject(Guid projectId, Guid coreProjectId, Guid ownerId)
    {
        RequireId(projectId); RequireId(coreProjectId); RequireId(ownerId);
        using var connection = Connect();
        using var transaction = connection.BeginTransaction();
        RequireActiveUser(connection, transaction, ownerId);
        Execute(connection, transaction, "INSERT INTO projects(id, core_id, archived) VALUES($id, $core, 0)",
            ("$id", Id(projectId)), ("$core", Id(coreProjectId)));
        Execute(connection, transaction, "INSERT INTO memberships(project_id, user_id, role) VALUES($project, $user, 3)",
            ("$project", Id(projectId)), ("$user", Id(ownerId)));
        transaction.Commit();
    }

    /// <summary>
    /// Adds or changes a membership. The actor must be an active owner of the unarchived project
    /// and the target user must be active. Every change is logged in access_events in the same
    /// transaction.
    /// </summary>
    public void SetMembershipAs(Guid actorId, Guid projectId, Guid userId, ProjectRole role)
    {
        RequireId(actorId); RequireId(projectId); RequireId(userId);
        // Rejects any enum value outside the three named roles before it reaches the role CHECK
        // constraint.
        if (role is not (ProjectRole.Member or ProjectRole.Manager or ProjectRole.Owner))
            throw new ArgumentOutOfRangeException(nameof(role));
        using var connection = Connect();
        using var transaction = connection.BeginTransaction();
        RequireProjectOwner(connection, transaction, projectId, actorId);
        RequireActiveUser(connection, transaction, userId);
        // Only a change to a non-owner role can take away an owner, so only then is the last-owner
        // rule checked. Example: A is an active owner and B an inactive one; setting A to Reader
        // throws, because B does not count.
        if (role is not ProjectRole.Owner) RequireOtherOwnerIfActiveOwner(connection, transaction, projectId, userId);
        // The upsert inserts a new member or overwrites an existing role. The access event is
        // written either way, even when the role is unchanged.
        Execute(connection, transaction, """
            INSERT INTO memberships(project_id, user_id, role) VALUES($project, $user, $role)
            ON CONFLICT(project_id, user_id) DO UPDATE SET role=excluded.role
            """, ("$project", Id(projectId)), ("$user", Id(userId)), ("$role", (int)role));
        WriteAccessEvent(connection, transaction, projectId, actorId, userId, "set", role);
        transaction.Commit();
    }

    /// <summary>
    /// Removes a membership and returns whether a row existed. The target need not be active, so
    /// memberships of deactivated users can still be removed.
    /// </summary>
    public bool RemoveMembershipAs(Guid actorId, Guid projectId, Guid userId)
    {
        RequireId(actorId); RequireId(projectId); RequireId(userId);
        using var connection = Connect();
        using var transaction = connection.BeginTransaction();
        RequireProjectOwner(connection, transaction, projectId, actorId);
        // Refuses to remove the last active owner; an owner removing itself passes only when
        // another active owner remains.
        RequireOtherOwnerIfActiveOwner(connection, transaction, projectId, userId);
        bool changed = Execute(connection, transaction,
            "DELETE FROM memberships WHERE project_id=$project AND user_id=$user",
            ("$project", Id(projectId)), ("$user", Id(userId))) == 1;
        // Only an actual deletion is logged, so removing a non-member returns false and leaves the
        // log unchanged.
        if (changed) WriteAccessEvent(connection, transaction, projectId, actorId, userId, "remove", null);
        transaction.Commit();
        return changed;
    }

    /// <summary>
    /// Returns a project's access log, oldest first, and only to an active owner of the unarchived
    /// project.
    /// </summary>
    public IReadOnlyList<AccessEvent> ReadAccessEventsAs(Guid actorId, Guid projectId)
    {
        RequireId(actorId); RequireId(projectId);
        using var connection = Connect();
        // A deferred transaction takes no write lock up front, and the owner check and the log
        // read see the same database state.
        using var transaction = connection.BeginTransaction(true);
        RequireProjectOwner(connection, transaction, projectId, actorId);
        using var command = Command(connection, transaction, """
            SELECT sequence, actor_id, subject_id, action, role, created_utc FROM access_events
            WHERE project_id=$project ORDER BY sequence
            """, ("$project", Id(projectId)));
        using var reader = command.ExecuteReader();
        var events = new List<AccessEvent>();
        // The role is nullable because 'remove' events store NULL. Timestamps are parsed with the
        // same "O" format WriteAccessEvent writes, and the ID columns with "N".
        while (reader.Read())
            events.Add(new AccessEvent(reader.GetInt64(0), Guid.ParseExact(reader.GetString(1), "N"),
                Guid.ParseExact(reader.GetString(2), "N"), reader.GetString(3),
                reader.IsDBNull(4) ? null : (ProjectRole)reader.GetInt32(4),
                DateTimeOffset.ParseExact(reader.GetString(5), "O", CultureInfo.InvariantCulture)));
        return events;
    }

    /// <summary>
    /// Activates or deactivates a user. Deactivation is refused when the user is the only active
    /// owner of any project; activation is not checked.
    /// </summary>
    public void SetUserActive(Guid userId, bool active)
    {
        RequireId(userId);
        using var connection = Connect();
        using var transaction = connection.BeginTransaction();
        if (!active)
        {
            // Looks for any project where this user is an active owner and no other active owner
            // exists; one row is enough to refuse. Archived projects count too.
            using var command = Command(connection, transaction, """
                SELECT 1 FROM memberships m JOIN users u ON u.id=m.user_id
                WHERE m.user_id=$user AND m.role=3 AND u.active=1 AND NOT EXISTS (
                    SELECT 1 FROM memberships o JOIN users ou ON ou.id=o.user_id
                    WHERE o.project_id=m.project_id AND o.role=3 AND ou.active=1 AND o.user_id<>m.user_id)
                LIMIT 1
                """, ("$user", Id(userId)));
            if (command.ExecuteScalar() is not null) throw new InvalidOperationException("A project would lose its last active owner.");
        }
        // The UPDATE touches exactly one row whenever the user exists, even if the flag is already
        // set. Zero rows means an unknown ID, and the transaction is left uncommitted.
        if (Execute(connection, transaction, "UPDATE users SET active=$active WHERE id=$user", ("$active", active ? 1 : 0), ("$user", Id(userId))) != 1)
            throw new KeyNotFoundException("User not found.");
        transaction.Commit();
    }

    /// <summary>
    /// Reads the raw facts for an authorization decision without deciding anything. User,
    /// membership and project are each null when their row is missing. Inactive users and archived
    /// projects are still returned, with their flags.
    /// </summary>
    public AuthorizationSnapshot ReadSnapshot(Guid userId, Guid projectId)
    {
        RequireId(userId); RequireId(projectId);
        using var connection = Connect();
        // Three scalar subqueries in a SELECT without FROM always yield exactly one row, with NULL
        // for each missing value, so absent data never reaches the throw below.
        using var command = Command(connection, null, """
            SELECT (SELECT active FROM users WHERE id=$user),
                   (SELECT role FROM memberships WHERE project_id=$project AND user_id=$user),
                   (SELECT archived FROM projects WHERE id=$project)
            """, ("$user", Id(userId)), ("$project", Id(projectId)));
        using var reader = command.ExecuteReader();
        if (!reader.Read()) throw new InvalidOperationException("Unable to read authorization snapshot.");
        return new AuthorizationSnapshot(reader.IsDBNull(0) ? null : new CurrentUser(userId, reader.GetInt64(0) == 1),
            reader.IsDBNull(1) ? null : new ProjectMembership(projectId, userId, (ProjectRole)reader.GetInt32(1)),
            reader.IsDBNull(2) ? null : new ProjectResource(projectId, reader.GetInt64(2) == 1L));
    }

    /// <summary>
    /// Lists projects where the actor is an active member, ordered by the "N" string of the ID.
    /// Unarchived projects appear for any role, archived ones only for owners. Example: with
    /// archived true, a project where the actor has role 2 is left out.
    /// </summary>
    public IReadOnlyList<ProjectResource> ListProjectsAs(Guid actorId, bool archived)
    {
        RequireId(actorId);
        using var connection = Connect();
        using var command = Command(connection, null, """
            SELECT p.id FROM projects p JOIN memberships m ON m.project_id=p.id
            JOIN users u ON u.id=m.user_id
            WHERE u.id=$actor AND u.active=1 AND p.archived=$archived AND m.role IN (1,2,3)
              AND ($archived=0 OR m.role=3) ORDER BY p.id
            """, ("$actor", Id(actorId)), ("$archived", archived ? 1 : 0));
        using var reader = command.ExecuteReader();
        var resources = new List<ProjectResource>();
        while (reader.Read()) resources.Add(new ProjectResource(Guid.ParseExact(reader.GetString(0), "N"), archived));
        return resources;
    }

    /// <summary>
    /// Creates an empty private chat owned by the actor, who must be an active member, in any role,
    /// of the unarchived project.
    /// </summary>
    public PrivateChat CreatePrivateChatMetadataAs(Guid actorId, Guid projectId)
    {
        RequireId(actorId); RequireId(projectId);
        using var connection = Connect();
        using var transaction = connection.BeginTransaction();
        using (var check = Command(connection, transaction, """
            SELECT 1 FROM memberships m JOIN users u ON u.id=m.user_id JOIN projects p ON p.id=m.project_id
            WHERE m.user_id=$actor AND m.project_id=$project AND u.active=1 AND p.archived=0
              AND m.role IN (1,2,3)
            """, ("$actor", Id(actorId)), ("$project", Id(projectId))))
            if (check.ExecuteScalar() is null) throw new UnauthorizedAccessException("Project not available.");
        // Only chat metadata is stored here; turns live in private_chat_turns, which
        // PreparePrivateChatTurns must have created.
        var chat = new PrivateChat(Guid.NewGuid(), projectId, actorId);
        Execute(connection, transaction, "INSERT INTO private_chats(id, project_id, owner_id) VALUES($id,$project,$owner)",
            ("$id", Id(chat.Id)), ("$project", Id(projectId)), ("$owner", Id(actorId)));
        transaction.Commit();
        return chat;
    }

    /// <summary>
    /// Returns the chat only when it belongs to the actor in that project and is still readable.
    /// The result is built from the arguments the query has just matched, and the ID checks run
    /// inside CanReadPrivateChat.
    /// </summary>
    public PrivateChat? FindPrivateChatAs(Guid actorId, Guid projectId, Guid chatId)
    {
        using var connection = Connect();
        return CanReadPrivateChat(connection, null, actorId, projectId, chatId)
            ? new PrivateChat(chatId, projectId, actorId) : null;
    }

    /// <summary>
    /// Lists the actor's own chats in the project, ordered by the "N" string of the chat ID, not by
    /// creation. Chats drop out of the list while the owner is inactive or no longer a member, or
    /// while the project is archived, though their rows remain.
    /// </summary>
    public IReadOnlyList<PrivateChat> ListPrivateChatsAs(Guid actorId, Guid projectId)
    {
        RequireId(actorId); RequireId(projectId);
        using var connection = Connect();
        using var command = Command(connection, null, """
            SELECT c.id FROM private_chats c
            JOIN memberships m ON m.project_id=c.project_id AND m.user_id=c.owner_id
            JOIN users u ON u.id=c.owner_id JOIN projects p ON p.id=c.project_id
            WHERE c.project_id=$project AND c.owner_id=$actor AND u.active=1 AND p.archived=0 AND m.role IN (1,2,3)
            ORDER BY c.id
            """, ("$project", Id(projectId)), ("$actor", Id(actorId)));
        using var reader = command.ExecuteReader();
        var values = new List<PrivateChat>();
        while (reader.Read()) values.Add(new PrivateChat(Guid.ParseExact(reader.GetString(0), "N"), projectId, actorId));
        return values;
    }
    /// <summary>
    /// Copies the validated database to a new file; the destination must not exist yet.
    /// </summary>
    public void BackupToNew(string destinationPath)
    {
        using var connection = Connect();
        BackupDatabaseToNew(connection, destinationPath, SchemaVersion);
    }

    /// <summary>
    /// Backs up a version 1 file before UpgradeV1ToV2. The header is checked here because Connect
    /// would reject version 1.
    /// </summary>
    public static void BackupV1ForUpgradeToNew(string path, string destinationPath)
    {
        var store = new IdentityStore(path);
        using var connection = store.Connect(validate: false);
        if (ScalarInt(connection, "PRAGMA application_id") != ApplicationId || ScalarInt(connection, "PRAGMA user_version") != 1)
            throw new InvalidDataException("Identity database is not version 1.");
        BackupDatabaseToNew(connection, destinationPath, 1);
    }

    /// <summary>
    /// Shared by both backups. The destination is first created empty with FileMode.CreateNew, so
    /// an existing file is never overwritten, and is opened in ReadWrite mode like Connect. It is
    /// then filled with SQLite's online backup of the source, and the header check confirms the
    /// expected application ID and version.
    /// </summary>
    private static void BackupDatabaseToNew(SqliteConnection source, string destinationPath, int expectedVersion)
    {
        string full = Path.GetFullPath(destinationPath);
        using (new FileStream(full, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
        using var destination = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = full, Mode = SqliteOpenMode.ReadWrite, ForeignKeys = true, Pooling = false, DefaultTimeout = 10
        }.ToString());
        destination.Open();
        source.BackupDatabase(destination);
        if (ScalarInt(destination, "PRAGMA application_id") != ApplicationId || ScalarInt(destination, "PRAGMA user_version") != expectedVersion)
            throw new InvalidDataException("The identity backup is not compatible.");
    }

    /// <summary>
    /// Opens a new connection for one operation. ReadWrite mode refuses to create a missing file,
    /// ForeignKeys enforces every REFERENCES clause, and DefaultTimeout gives commands 10 seconds.
    /// With Pooling off, disposing the connection closes the file. When validate is true, the
    /// header must carry this application's ID and SchemaVersion.
    /// </summary>
    private SqliteConnection Connect(bool validate = true)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path, Mode = SqliteOpenMode.ReadWrite, ForeignKeys = true,
            Pooling = false, DefaultTimeout = 10
        }.ToString());
        // If opening or validation throws, the connection is disposed before the rethrow, so a
        // failed call never leaves a connection open.
        try
        {
            connection.Open();
            if (validate && (ScalarInt(connection, "PRAGMA application_id") != ApplicationId ||
                             ScalarInt(connection, "PRAGMA user_version") != SchemaVersion))
                throw new InvalidDataException("Identity database has an unsupported schema or application ID.");
            return connection;
        }
        catch { connection.Dispose(); throw; }
    }

    /// <summary>
    /// Throws unless the user exists with active=1. It runs in the caller's transaction, so the
    /// writes that follow rely on the same state.
    /// </summary>
    private static void RequireActiveUser(SqliteConnection c, SqliteTransaction tx, Guid user)
    {
        using var command = Command(c, tx, "SELECT 1 FROM users WHERE id=$user AND active=1", ("$user", Id(user)));
        if (command.ExecuteScalar() is null) throw new InvalidOperationException("An active user is required.");
    }

    /// <summary>
    /// True only when the user is active, has exactly one identity under the issuer, and that
    /// identity's subject is the one given. With two subjects the second Read finds a row and the
    /// result is false.
    /// </summary>
    private static bool MatchesActiveTorvetoIdentity(SqliteConnection c, SqliteTransaction tx, Guid user, ExternalIdentity torveto)
    {
        using var command = Command(c, tx, """
            SELECT e.subject FROM external_identities e JOIN users u ON u.id=e.user_id
            WHERE e.user_id=$user AND e.issuer=$issuer AND u.active=1 LIMIT 2
            """, ("$user", Id(user)), ("$issuer", torveto.Issuer));
        using var reader = command.ExecuteReader();
        return reader.Read() && reader.GetString(0) == torveto.Subject && !reader.Read();
    }

    /// <summary>
    /// A user holds at most one Windows identity, and a Windows identity belongs to at most one
    /// user. Returns false when the identity is linked to another user, or when the user already
    /// has a different subject under the Windows issuer; the same identity already on this user
    /// passes.
    /// </summary>
    private static bool CanPair(SqliteConnection c, SqliteTransaction tx, Guid user, ExternalIdentity windows)
    {
        Guid? linked = FindLinkedUser(c, tx, windows);
        if (linked is not null && linked != user) return false;
        using var command = Command(c, tx, """
            SELECT 1 FROM external_identities
            WHERE user_id=$user AND issuer=$issuer AND subject<>$subject LIMIT 1
            """, ("$user", Id(user)), ("$issuer", windows.Issuer), ("$subject", windows.Subject));
        return command.ExecuteScalar() is null;
    }

    /// <summary>
    /// Returns the user linked to the issuer and subject pair, active or not, inside the caller's
    /// transaction.
    /// </summary>
    private static Guid? FindLinkedUser(SqliteConnection c, SqliteTransaction tx, ExternalIdentity identity)
    {
        using var command = Command(c, tx,
            "SELECT user_id FROM external_identities WHERE issuer=$issuer AND subject=$subject",
            ("$issuer", identity.Issuer), ("$subject", identity.Subject));
        return command.ExecuteScalar() as string is { } value ? Guid.ParseExact(value, "N") : null;
    }

    /// <summary>
    /// The first identity must not use the Windows issuer and the second must use exactly it. The
    /// Windows issuer is compared with the constant rather than validated as text.
    /// </summary>
    private static void ValidatePair(ExternalIdentity torveto, ExternalIdentity windows)
    {
        ArgumentNullException.ThrowIfNull(torveto); ArgumentNullException.ThrowIfNull(windows);
        ValidateExternal(torveto.Issuer, nameof(torveto)); ValidateExternal(torveto.Subject, nameof(torveto));
        ValidateExternal(windows.Subject, nameof(windows));
        if (torveto.Issuer == ExternalIdentityKinds.WindowsSidIssuer || windows.Issuer != ExternalIdentityKinds.WindowsSidIssuer)
            throw new ArgumentException("A verified Torveto and Windows identity are required.");
    }

    /// <summary>
    /// Passes only for an active user with role 3 on an existing, unarchived project. A missing
    /// project, an archived one and a missing role all give the same "not available" error.
    /// </summary>
    private static void RequireProjectOwner(SqliteConnection c, SqliteTransaction tx, Guid project, Guid actor)
    {
        using var command = Command(c, tx, """
            SELECT 1 FROM memberships m JOIN users u ON u.id=m.user_id JOIN projects p ON p.id=m.project_id
            WHERE m.project_id=$project AND m.user_id=$user AND m.role=3 AND u.active=1 AND p.archived=0
            """, ("$project", Id(project)), ("$user", Id(actor)));
        if (command.ExecuteScalar() is null) throw new UnauthorizedAccessException("Project not available.");
    }

    /// <summary>
    /// Appends one log row in the caller's transaction, so it commits or rolls back with the change
    /// it records. SQLite assigns the sequence, and the time is the current UTC time in "O" format,
    /// which ReadAccessEventsAs parses back exactly.
    /// </summary>
    private static void WriteAccessEvent(SqliteConnection c, SqliteTransaction tx, Guid project,
        Guid actor, Guid subject, string action, ProjectRole? role)
    {
        using var command = c.CreateCommand();
        command.Transaction = tx;
        command.CommandText = """
            INSERT INTO access_events(project_id, actor_id, subject_id, action, role, created_utc)
            VALUES($project, $actor, $subject, $action, $role, $time)
            """;
        command.Parameters.AddWithValue("$project", Id(project));
        command.Parameters.AddWithValue("$actor", Id(actor));
        command.Parameters.AddWithValue("$subject", Id(subject));
        command.Parameters.AddWithValue("$action", action);
        // Remove events pass null, stored as NULL; otherwise the role's integer value is stored.
        command.Parameters.AddWithValue("$role", role is null ? DBNull.Value : (int)role.Value);
        command.Parameters.AddWithValue("$time", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Throws when the user is an active owner and the project has no other active owner;
    /// non-owners and inactive owners always pass.
    /// </summary>
    private static void RequireOtherOwnerIfActiveOwner(SqliteConnection c, SqliteTransaction tx, Guid project, Guid user)
    {
        using var command = Command(c, tx, """
            SELECT 1 FROM memberships m JOIN users u ON u.id=m.user_id
            WHERE m.project_id=$project AND m.user_id=$user AND m.role=3 AND u.active=1
              AND NOT EXISTS (SELECT 1 FROM memberships o JOIN users ou ON ou.id=o.user_id
                WHERE o.project_id=m.project_id AND o.user_id<>m.user_id AND o.role=3 AND ou.active=1)
            """, ("$project", Id(project)), ("$user", Id(user)));
        if (command.ExecuteScalar() is not null) throw new InvalidOperationException("A project would lose its last active owner.");
    }

    private static long ScalarInt(SqliteConnection c, string sql, SqliteTransaction? transaction = null)
    {
        using var command = Command(c, transaction, sql);
        return Convert.ToInt64(command.ExecuteScalar());
    }
    /// <summary>
    /// Returns the count of changed rows, which callers compare with 1 to tell a real insert,
    /// update or delete from a no-op.
    /// </summary>
    private static int Execute(SqliteConnection c, SqliteTransaction tx, string sql, params (string Name, object Value)[] values)
    {
        using var command = Command(c, tx, sql, values);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds a command on the connection and the optional transaction; the caller owns and
    /// disposes it. Each value is bound as a named parameter, and each name must match a $
    /// placeholder in the SQL.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection c, SqliteTransaction? tx, string sql,
        params (string Name, object Value)[] values)
    {
        var command = c.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        return command;
    }
    /// <summary>
    /// Every stored ID uses the "N" format of 32 lowercase hex digits without hyphens. All reads
    /// parse with ParseExact "N", and all SQL string comparisons of IDs depend on this one form.
    /// </summary>
    private static string Id(Guid id) => id.ToString("N");
    /// <summary>
    /// Refuses Guid.Empty, so a default value never addresses or creates a row.
    /// </summary>
    private static void RequireId(Guid id) { if (id == Guid.Empty) throw new ArgumentException("An ID cannot be empty."); }
    /// <summary>
    /// Rejects null, empty or whitespace-only values, more than 256 characters, leading or trailing
    /// whitespace and control characters. Example: " abc" fails because Trim gives "abc", which
    /// differs from the input.
    /// </summary>
    private static void ValidateExternal(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 256 || value.Trim() != value || value.Any(char.IsControl))
            throw new ArgumentException("Invalid external identity component.", name);
    }

    /// <summary>Adds the ESS-to-project link table; additive, so no schema bump or backup.</summary>
    public void PrepareEssProjectLinks()
    {
        using var connection = Connect();
        using var transaction = connection.BeginTransaction();
        // The primary key allows one project per case within an account, and UNIQUE(project_id)
        // allows one case per project; LinkEssProjectAs checks both before inserting.
        Execute(connection, transaction, """
            CREATE TABLE IF NOT EXISTS ess_project_links (
                account_id TEXT NOT NULL,
                case_id TEXT COLLATE BINARY NOT NULL,
                project_id TEXT NOT NULL UNIQUE REFERENCES projects(id),
                label TEXT NOT NULL,
                PRIMARY KEY(account_id, case_id));
            """);
        transaction.Commit();
    }

    /// <summary>
    /// Lists an account's case links whose projects are unarchived and have the actor as an active
    /// member in any role. There is no ORDER BY, so the order is not fixed.
    /// </summary>
    public IReadOnlyList<EssProjectLink> ListEssProjectLinksAs(Guid actorId, Guid accountId)
    {
        RequireId(actorId);
        RequireId(accountId);
        using var connection = Connect();
        using var command = Command(connection, null, """
            SELECT e.project_id, e.case_id, e.label FROM ess_project_links e
            JOIN projects p ON p.id=e.project_id
            JOIN memberships m ON m.project_id=p.id
            JOIN users u ON u.id=m.user_id
            WHERE e.account_id=$account AND u.id=$actor AND u.active=1 AND p.archived=0 AND m.role IN (1,2,3)
            """, ("$actor", Id(actorId)), ("$account", Id(accountId)));
        using var reader = command.ExecuteReader();
        var links = new List<EssProjectLink>();
        while (reader.Read())
            links.Add(new EssProjectLink(Guid.ParseExact(reader.GetString(0), "N"), reader.GetString(1), reader.GetString(2)));
        return links;
    }

    /// <summary>Projects the actor owns and which have no ESS case linked: the link targets.</summary>
    public IReadOnlyList<Guid> ListEssLinkTargetsAs(Guid actorId)
    {
        RequireId(actorId);
        using var connection = Connect();
        // Only owner memberships count, and a project linked to a case under any account is
        // excluded.
        using var command = Command(connection, null, """
            SELECT p.id FROM projects p JOIN memberships m ON m.project_id=p.id JOIN users u ON u.id=m.user_id
            WHERE u.id=$actor AND u.active=1 AND p.archived=0 AND m.role=3
              AND NOT EXISTS (SELECT 1 FROM ess_project_links e WHERE e.project_id=p.id)
            ORDER BY p.id
            """, ("$actor", Id(actorId)));
        using var reader = command.ExecuteReader();
        var targets = new List<Guid>();
        while (reader.Read()) targets.Add(Guid.ParseExact(reader.GetString(0), "N"));
        return targets;
    }

    /// <summary>Links a case to one of the actor's projects — a new project (targetProjectId null) or an
    /// existing unlinked one — and returns the (possibly existing) link.</summary>
    public EssProjectLink LinkEssProjectAs(Guid actorId, Guid accountId, string caseId, string label, Guid? targetProjectId)
    {
        RequireId(actorId);
        RequireId(accountId);
        if (targetProjectId is { } aimed) RequireId(aimed);
        // A case ID must be exactly 64 characters from 0-9 and lowercase a-f; uppercase hex is
        // rejected.
        if (caseId.Length != 64 || caseId.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            throw new ArgumentException("Invalid ESS case identifier.", nameof(caseId));
        // The label must be non-blank, at most 200 characters and free of control characters;
        // unlike identity parts, surrounding spaces are allowed.
        if (string.IsNullOrWhiteSpace(label) || label.Length > 200 || label.Any(char.IsControl))
            throw new ArgumentException("Invalid ESS case label.", nameof(label));
        using var connection = Connect();
        using var transaction = connection.BeginTransaction();
        // Checked up front because the new-project path below never calls RequireProjectOwner.
        RequireActiveUser(connection, transaction, actorId);
        // An existing link for this account and case decides the result. The actor must own its
        // project, a different target is refused, and the stored label is returned while the new
        // label is ignored. The commit there only ends the transaction.
        using (var existing = Command(connection, transaction,
            "SELECT project_id, label FROM ess_project_links WHERE account_id=$account AND case_id=$case",
            ("$account", Id(accountId)), ("$case", caseId)))
        {
            Guid? linkedProject = null;
            string? storedLabel = null;
            using (var reader = existing.ExecuteReader())
                if (reader.Read())
                {
                    linkedProject = Guid.ParseExact(reader.GetString(0), "N");
                    storedLabel = reader.GetString(1);
                }
            if (linkedProject is { } owned)
            {
                RequireProjectOwner(connection, transaction, owned, actorId);
                if (targetProjectId is { } other && other != owned)
                    throw new InvalidOperationException("Spis už je prepojený s projektom.");
                transaction.Commit();
                return new EssProjectLink(owned, caseId, storedLabel!);
            }
        }
        // Without a target a new project ID is generated; with one, that ID is used once the
        // checks below pass.
        Guid project = targetProjectId ?? Guid.NewGuid();
        if (targetProjectId is { } target)
        {
            // The target must be owned by the actor and not yet linked to any case. The UNIQUE
            // constraint would also refuse a taken project, but this check throws its own error
            // first.
            RequireProjectOwner(connection, transaction, target, actorId);
            using var taken = Command(connection, transaction,
                "SELECT 1 FROM ess_project_links WHERE project_id=$project", ("$project", Id(target)));
            if (taken.ExecuteScalar() is not null)
                throw new InvalidOperationException("Tento projekt už má prepojený spis.");
        }
        else
        {
            // A new project gets a random core ID and the actor as its role 3 owner, the same rows
            // RegisterProject writes.
            Execute(connection, transaction, "INSERT INTO projects(id, core_id, archived) VALUES($id, $core, 0)",
                ("$id", Id(project)), ("$core", Id(Guid.NewGuid())));
            Execute(connection, transaction, "INSERT INTO memberships(project_id, user_id, role) VALUES($project, $actor, 3)",
                ("$project", Id(project)), ("$actor", Id(actorId)));
        }
        // All inserts share the transaction, so a failing link insert also discards a project
        // created just above.
        Execute(connection, transaction, """
            INSERT INTO ess_project_links(account_id, case_id, project_id, label) VALUES($account, $case, $project, $label)
            """, ("$account", Id(accountId)), ("$case", caseId), ("$project", Id(project)), ("$label", label));
        transaction.Commit();
        return new EssProjectLink(project, caseId, label);
    }

    /// <summary>
    /// Adds the turn table and its index; running it again changes nothing. sequence is an INTEGER
    /// PRIMARY KEY, so numbers rise across all chats rather than per chat. UNIQUE(chat_id, turn_id)
    /// lets a repeated append find its earlier turn.
    /// </summary>
    public void PreparePrivateChatTurns()
    {
        using var connection = Connect();
        using var transaction = connection.BeginTransaction();
        // Plain additive CREATEs only: the schema version stays unchanged.
        Execute(connection, transaction, """
            CREATE TABLE IF NOT EXISTS private_chat_turns (
                sequence INTEGER PRIMARY KEY,
                chat_id TEXT NOT NULL REFERENCES private_chats(id),
                turn_id TEXT NOT NULL,
                question TEXT NOT NULL,
                scope TEXT NOT NULL,
                payload TEXT NOT NULL,
                UNIQUE(chat_id, turn_id));
            CREATE INDEX IF NOT EXISTS private_chat_turns_history ON private_chat_turns(chat_id, sequence);
            """);
        transaction.Commit();
    }

    /// <summary>
    /// Lists the actor's readable chats with a title: the first 72 characters of the earliest
    /// turn's question, or null for a chat without turns.
    /// </summary>
    public IReadOnlyList<PrivateChatListEntry> ListPrivateChatEntriesAs(Guid actor, Guid project)
    {
        RequireId(actor); RequireId(project);
        using var connection = Connect();
        // Chats are ordered by their newest turn's sequence, most recent first, with rowid
        // descending as the tiebreak. A chat without turns has a NULL maximum, which SQLite sorts
        // last in descending order. Example: X's latest turn is 12, Y's is 30 and Z has none,
        // giving Y, X, Z.
        using var command = Command(connection, null, """
            SELECT c.id,
                   (SELECT substr(t.question, 1, 72) FROM private_chat_turns t
                    WHERE t.chat_id = c.id ORDER BY t.sequence LIMIT 1)
            FROM private_chats c
            JOIN memberships m ON m.project_id=c.project_id AND m.user_id=c.owner_id
            JOIN users u ON u.id=c.owner_id JOIN projects p ON p.id=c.project_id
            WHERE c.project_id=$project AND c.owner_id=$actor
              AND u.active=1 AND p.archived=0 AND m.role IN (1,2,3)
            ORDER BY (SELECT MAX(t.sequence) FROM private_chat_turns t WHERE t.chat_id=c.id) DESC, c.rowid DESC
            """, ("$actor", Id(actor)), ("$project", Id(project)));
        using var reader = command.ExecuteReader();
        var values = new List<PrivateChatListEntry>();
        while (reader.Read())
            values.Add(new PrivateChatListEntry(Guid.ParseExact(reader.GetString(0), "N"),
                reader.IsDBNull(1) ? null : reader.GetString(1)));
        return values;
    }

    /// <summary>
    /// Pages backwards through a chat: up to limit turns below the sequence `before`, or the newest
    /// when it is null, returned in ascending order. Example: for turns 3, 7, 9 and 12 with limit 2
    /// the result is [9, 12]; the next page with before 9 is [3, 7].
    /// </summary>
    public IReadOnlyList<PrivateChatRecord> ReadPrivateChatTurnsAs(Guid actor, Guid project, Guid chat, int limit, long? before = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(limit, 100);
        using var connection = Connect();
        // A deferred transaction, so the access check and the read see the same state without
        // taking a write lock.
        using var transaction = connection.BeginTransaction(true);
        RequirePrivateChat(connection, transaction, actor, project, chat);
        // Descending order lets LIMIT keep the newest rows, and Reverse below restores
        // chronological order.
        using var command = Command(connection, transaction, """
            SELECT sequence, turn_id, question, scope, payload FROM private_chat_turns
            WHERE chat_id=$chat AND ($before IS NULL OR sequence<$before)
            ORDER BY sequence DESC LIMIT $limit
            """, ("$chat", Id(chat)), ("$before", (object?)before ?? DBNull.Value), ("$limit", limit));
        using var reader = command.ExecuteReader();
        var values = new List<PrivateChatRecord>();
        while (reader.Read()) values.Add(ReadTurn(reader));
        values.Reverse();
        return values;
    }

    /// <summary>
    /// Returns one turn by its ID, or null when the chat has no such turn; an inaccessible chat
    /// throws KeyNotFoundException instead.
    /// </summary>
    public PrivateChatRecord? FindPrivateChatTurnAs(Guid actor, Guid project, Guid chat, Guid turn)
    {
        RequireId(turn);
        using var connection = Connect();
        using var transaction = connection.BeginTransaction(true);
        RequirePrivateChat(connection, transaction, actor, project, chat);
        return FindTurn(connection, transaction, chat, turn);
    }

    /// <summary>
    /// Appends a turn with optimistic concurrency. The caller passes the highest sequence it has
    /// seen, 0 for an empty chat, and PrivateChatChangedException is thrown if another turn came in
    /// since. A turn ID already present returns the stored turn without that check, so a retried
    /// append gets the same record.
    /// </summary>
    public PrivateChatRecord AppendPrivateChatTurnAs(Guid actor, Guid project, Guid chat, Guid turn,
        long expectedSequence, string question, string scope, string payload)
    {
        RequireId(turn);
        using var connection = Connect();
        // Not deferred, so SQLite's write lock is taken at the start and no other writer can add a
        // turn between the sequence check and the insert.
        using var transaction = connection.BeginTransaction();
        RequirePrivateChat(connection, transaction, actor, project, chat);
        // The idempotency check comes first, so a retry doesn't fail just because its own earlier
        // insert raised the latest sequence.
        var existing = FindTurn(connection, transaction, chat, turn);
        if (existing is not null) { transaction.Commit(); return existing; }
        // COALESCE turns the NULL maximum of an empty chat into 0.
        using var latest = Command(connection, transaction,
            "SELECT COALESCE(MAX(sequence),0) FROM private_chat_turns WHERE chat_id=$chat", ("$chat", Id(chat)));
        // Example: turns 4 and 8 exist; a caller expecting 8 may insert, while one still expecting
        // 4 is refused.
        if ((long)latest.ExecuteScalar()! != expectedSequence) throw new PrivateChatChangedException();
        using var insert = Command(connection, transaction, """
            INSERT INTO private_chat_turns(chat_id,turn_id,question,scope,payload) VALUES($chat,$turn,$question,$scope,$payload)
            RETURNING sequence
            """, ("$chat", Id(chat)), ("$turn", Id(turn)), ("$question", question), ("$scope", scope), ("$payload", payload));
        // RETURNING yields the sequence SQLite assigned. Because the key is shared by all chats,
        // it can be larger than this chat's previous maximum plus one.
        long sequence = (long)insert.ExecuteScalar()!;
        transaction.Commit();
        return new PrivateChatRecord(sequence, turn, question, scope, payload);
    }

    /// <summary>
    /// The column order must match the SELECTs in ReadPrivateChatTurnsAs and FindTurn: sequence,
    /// turn_id, question, scope, payload.
    /// </summary>
    private static PrivateChatRecord ReadTurn(SqliteDataReader reader) =>
        new(reader.GetInt64(0), Guid.ParseExact(reader.GetString(1), "N"), reader.GetString(2), reader.GetString(3), reader.GetString(4));
    /// <summary>
    /// Looks a turn up by chat and turn ID, the pair the table keeps UNIQUE.
    /// </summary>
    private static PrivateChatRecord? FindTurn(SqliteConnection connection, SqliteTransaction transaction, Guid chat, Guid turn)
    {
        using var command = Command(connection, transaction,
            "SELECT sequence,turn_id,question,scope,payload FROM private_chat_turns WHERE chat_id=$chat AND turn_id=$turn",
            ("$chat", Id(chat)), ("$turn", Id(turn)));
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadTurn(reader) : null;
    }
    /// <summary>
    /// Turns a failed access check into KeyNotFoundException, so a missing chat and a forbidden one
    /// look the same to the caller.
    /// </summary>
    private static void RequirePrivateChat(SqliteConnection connection, SqliteTransaction transaction, Guid actor, Guid project, Guid chat)
    { if (!CanReadPrivateChat(connection, transaction, actor, project, chat)) throw new KeyNotFoundException("Chat is unavailable."); }
    /// <summary>
    /// True only when the chat exists in the project and is owned by the actor, the actor is active
    /// and still a member in any role, and the project is unarchived. Other members of the project
    /// never pass.
    /// </summary>
    private static bool CanReadPrivateChat(SqliteConnection connection, SqliteTransaction? transaction, Guid actor, Guid project, Guid chat)
    {
        RequireId(actor); RequireId(project); RequireId(chat);
        using var command = Command(connection, transaction, """
            SELECT 1 FROM private_chats c
            JOIN memberships m ON m.project_id=c.project_id AND m.user_id=c.owner_id
            JOIN users u ON u.id=c.owner_id JOIN projects p ON p.id=c.project_id
            WHERE c.id=$chat AND c.project_id=$project AND c.owner_id=$actor
              AND u.active=1 AND p.archived=0 AND m.role IN (1,2,3)
            """, ("$chat", Id(chat)), ("$project", Id(project)), ("$actor", Id(actor)));
        return command.ExecuteScalar() is not null;
    }

    /// <summary>Adds the per-user settings table. Like PreparePrivateChatTurns this only runs
    /// additive plain CREATE TABLE IF NOT EXISTS, so the already-deployed schema version stays.</summary>
    public void PrepareUserSettings()
    {
        using var connection = Connect();
        using var transaction = connection.BeginTransaction();
        // One row per user; the user_id primary key lets SaveDefaultModel's upsert replace the
        // previous choice.
        Execute(connection, transaction, """
            CREATE TABLE IF NOT EXISTS local_user_settings (
                user_id TEXT PRIMARY KEY REFERENCES users(id), default_model TEXT NOT NULL);
            """);
        transaction.Commit();
    }

    /// <summary>
    /// Returns null when the user has no saved model or is inactive.
    /// </summary>
    public string? ReadDefaultModel(Guid userId)
    {
        RequireId(userId);
        using var connection = Connect();
        using var command = Command(connection, null, """
            SELECT s.default_model FROM local_user_settings s JOIN users u ON u.id=s.user_id
            WHERE s.user_id=$user AND u.active=1
            """, ("$user", Id(userId)));
        return command.ExecuteScalar() as string;
    }

    /// <summary>Every distinct default model currently set for an active user.</summary>
    public IReadOnlyList<string> ReadActiveDefaultModels()
    {
        using var connection = Connect();
        // Rows of deactivated users are excluded, and DISTINCT returns each model once, in no
        // fixed order.
        using var command = Command(connection, null,
            "SELECT DISTINCT s.default_model FROM local_user_settings s JOIN users u ON u.id=s.user_id WHERE u.active=1");
        using var reader = command.ExecuteReader();
        var models = new List<string>();
        while (reader.Read()) models.Add(reader.GetString(0));
        return models;
    }

    /// <summary>
    /// Requires an active user; deleting a row that doesn't exist is not an error, so clearing
    /// twice is allowed.
    /// </summary>
    public void ClearDefaultModel(Guid userId)
    {
        RequireId(userId);
        using var connection = Connect();
        using var transaction = connection.BeginTransaction();
        RequireActiveUser(connection, transaction, userId);
        Execute(connection, transaction, "DELETE FROM local_user_settings WHERE user_id=$user", ("$user", Id(userId)));
        transaction.Commit();
    }

    public void SaveDefaultModel(Guid userId, string model)
    {
        RequireId(userId);
        // The model name must be non-blank, at most 256 characters and free of control characters;
        // surrounding spaces are kept.
        if (string.IsNullOrWhiteSpace(model) || model.Length > 256 || model.Any(char.IsControl))
            throw new ArgumentException("Neplatný názov modelu.", nameof(model));
        using var connection = Connect();
        using var transaction = connection.BeginTransaction();
        RequireActiveUser(connection, transaction, userId);
        // Inserts the first choice or replaces the stored one.
        Execute(connection, transaction, """
            INSERT INTO local_user_settings(user_id, default_model) VALUES($user, $model)
            ON CONFLICT(user_id) DO UPDATE SET default_model=excluded.default_model
            """, ("$user", Id(userId)), ("$model", model));
        transaction.Commit();
    }
}
