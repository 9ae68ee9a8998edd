/*
 * Keeps at most one signed entitlement envelope per user in a SQLite file, marked by an
 * application_id and a user_version that normal connections check. CreateNew makes the file and
 * schema, OpenExisting only checks them, and UpgradeV1ToV2 replaces an older table. A refresh runs
 * as TryAcquireRefreshLock, then BeginRefresh, which stamps the row with a random attempt id, then
 * CompleteRefresh, which applies only while that id is still on the row; while a stamp is present,
 * Read returns null. Every path, including lock files, is first checked for reparse points.
 */
using System.Data.Common;
using System.IO;
using System.IO.Enumeration;
using System.Text.Json;
using Torveto.Local.Identity;
using Torveto.Local.Licensing;
using Microsoft.Data.Sqlite;

namespace Torveto.Local.Access;

/// <summary>
/// A local convenience cache, not an authority. Rows are keyed by the authenticated user;
/// NULL means no cached entitlement. Callers still verify every retrieved envelope.
/// </summary>
public sealed class SqliteEntitlementCache : IStoredEntitlements
{
    private const int ApplicationId = 0x4156_4C45; // "AVLE"
    private const int SchemaVersion = 2;
    /// <summary>
    /// User ids and attempt ids are stored in Guid N format, 32 hex digits, which the length check
    /// on refresh_attempt relies on; SQLite refuses an envelope outside 1 to 16384 bytes with an
    /// exception.
    /// </summary>
    private const string CreateEntitlements = """
CREATE TABLE entitlements (
  user_id TEXT PRIMARY KEY,
  envelope BLOB CHECK(envelope IS NULL OR length(envelope) BETWEEN 1 AND 16384),
  refresh_attempt TEXT CHECK(refresh_attempt IS NULL OR length(refresh_attempt) = 32));
PRAGMA user_version = 2;
""";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string path;

    private SqliteEntitlementCache(string path) => this.path = Path.GetFullPath(path);

    public static SqliteEntitlementCache CreateNew(string path)
    {
        var cache = new SqliteEntitlementCache(path);
        CheckPath(cache.path);
        // FileMode.CreateNew fails if the file exists, so an existing cache is never overwritten;
        // the empty file is needed because Connect opens in ReadWrite mode, which does not create
        // one.
        using (new FileStream(cache.path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
        // Validation is skipped because the new file has neither id nor version yet; both are
        // written with the table in one transaction.
        using var db = cache.Connect(false);
        using var tx = db.BeginTransaction(false);
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"PRAGMA application_id = {ApplicationId};{CreateEntitlements}";
        cmd.ExecuteNonQuery();
        tx.Commit();
        return cache;
    }

    public static SqliteEntitlementCache OpenExisting(string path)
    {
        var cache = new SqliteEntitlementCache(path);
        // Opening and disposing a validated connection is the whole check: a missing file, a
        // reparse point, or a wrong id or version throws here.
        using var connection = cache.Connect(true);
        return cache;
    }

    public static void UpgradeV1ToV2(string path)
    {
        var cache = new SqliteEntitlementCache(path);
        using var db = cache.Connect(false);
        using var tx = db.BeginTransaction(false);
        if (Scalar(db, "PRAGMA application_id", tx) != ApplicationId)
            throw new InvalidDataException("Unsupported entitlement cache.");
        long version = Scalar(db, "PRAGMA user_version", tx);
        if (version == SchemaVersion) return;
        if (version != 1) throw new InvalidDataException("Unsupported entitlement cache version.");
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // Version 1 rows are dropped, not migrated, so every user starts with no cached
        // entitlement.
        cmd.CommandText = "DROP TABLE entitlements;" + CreateEntitlements;
        cmd.ExecuteNonQuery();
        tx.Commit();
    }

    public void InvalidateForRecovery()
    {
        using var db = Connect();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "DELETE FROM entitlements";
        cmd.ExecuteNonQuery();
    }

    public byte[]? Read(Guid userId)
    {
        RequireUser(userId);
        using var db = Connect();
        using var cmd = db.CreateCommand();
        // A row with a refresh in progress reads as no entitlement, as do a missing row and a NULL
        // envelope.
        cmd.CommandText = "SELECT envelope FROM entitlements WHERE user_id=$user AND refresh_attempt IS NULL";
        cmd.Parameters.AddWithValue("$user", userId.ToString("N"));
        object? value = cmd.ExecuteScalar();
        if (value is null or DBNull) return null;
        // A stored blob that no longer parses is an error, not a miss.
        if (value is not byte[] envelope || !EntitlementVerifier.TryParseEnvelope(envelope, out _))
            throw new InvalidDataException("Invalid stored entitlement.");
        return envelope;
    }

    internal FileStream? TryAcquireRefreshLock(Guid userId)
    {
        RequireUser(userId);
        // One lock file per user sits beside the cache, named from the cache path, the user id in
        // N format and .refresh.lock, so refreshes of different users never block each other;
        // disposing the returned stream releases it.
        string lockPath = path + $".{userId:N}.refresh.lock";
        CheckPath(lockPath);
        // Only a Windows IOException whose low 16 bits equal 32 becomes null; any other
        // IOException, and any on other platforms, propagates.
        try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException ex) when (OperatingSystem.IsWindows() && (ex.HResult & 0xFFFF) == 32)
        { return null; } // another process is refreshing this user
    }

    internal Guid BeginRefresh(Guid userId)
    {
        RequireUser(userId);
        Guid attempt = Guid.NewGuid();
        using var db = Connect();
        using var cmd = db.CreateCommand();
        // A new row starts with a NULL envelope. On an existing row, a completed envelope is kept
        // but hidden by the new stamp, while an envelope under an unfinished stamp is cleared; the
        // newest attempt id always replaces an earlier one.
        cmd.CommandText = """
INSERT INTO entitlements(user_id,envelope,refresh_attempt) VALUES($user,NULL,$attempt)
ON CONFLICT(user_id) DO UPDATE SET
    envelope=CASE WHEN refresh_attempt IS NULL THEN envelope ELSE NULL END,
    refresh_attempt=excluded.refresh_attempt
""";
        cmd.Parameters.AddWithValue("$user", userId.ToString("N"));
        cmd.Parameters.AddWithValue("$attempt", attempt.ToString("N"));
        cmd.ExecuteNonQuery();
        return attempt;
    }

    internal bool CompleteRefresh(Guid userId, Guid attempt, SignedEntitlement? entitlement,
        bool keepPrevious = false)
    {
        RequireUser(userId);
        byte[]? envelope = null;
        if (entitlement is not null)
        {
            envelope = JsonSerializer.SerializeToUtf8Bytes(entitlement, Json);
            if (!EntitlementVerifier.TryParseEnvelope(envelope, out _))
                throw new InvalidDataException("Invalid entitlement.");
        }
        using var db = Connect();
        using var cmd = db.CreateCommand();
        // The attempt match makes a superseded or deleted attempt change nothing, and the call
        // returns false. With keepPrevious the prior envelope stays and becomes readable again;
        // otherwise the new envelope, or NULL, replaces it.
        cmd.CommandText = """
UPDATE entitlements SET refresh_attempt=NULL,
    envelope=CASE WHEN $keepPrevious THEN envelope ELSE $envelope END
WHERE user_id=$user AND refresh_attempt=$attempt
""";
        cmd.Parameters.AddWithValue("$user", userId.ToString("N"));
        cmd.Parameters.AddWithValue("$attempt", attempt.ToString("N"));
        cmd.Parameters.AddWithValue("$keepPrevious", keepPrevious);
        cmd.Parameters.AddWithValue("$envelope", envelope is null ? DBNull.Value : envelope);
        return cmd.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Pooling is off so that each disposed connection releases the file. synchronous FULL is set
    /// on every connection because SQLite does not store that setting in the file.
    /// </summary>
    private SqliteConnection Connect(bool validate = true)
    {
        CheckPath(path);
        var builder = new SqliteConnectionStringBuilder
        { DataSource = path, Mode = SqliteOpenMode.ReadWrite, Pooling = false, DefaultTimeout = 10 };
        var db = new SqliteConnection(builder.ToString());
        try
        {
            db.Open();
            if (validate && (Scalar(db, "PRAGMA application_id") != ApplicationId
                || Scalar(db, "PRAGMA user_version") != SchemaVersion))
                throw new InvalidDataException("Unsupported entitlement cache.");
            using var cmd = db.CreateCommand();
            cmd.CommandText = "PRAGMA synchronous = FULL";
            cmd.ExecuteNonQuery();
            return db;
        }
        catch { db.Dispose(); throw; }
    }

    private static long Scalar(SqliteConnection db, string sql, SqliteTransaction? transaction = null)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = sql;
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    private static void CheckPath(string path)
    {
        // Walks from the full path up to the root, for example C:\data\cache.db, then C:\data,
        // then C:\, where GetDirectoryName returns null; parts that do not exist yet are skipped.
        for (string? current = path; current is not null; current = Path.GetDirectoryName(current))
        {
            try
            {
                if (File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("Redirected cache path.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    private static void RequireUser(Guid userId)
    {
        if (userId == Guid.Empty) throw new ArgumentException("A user is required.", nameof(userId));
    }
}
