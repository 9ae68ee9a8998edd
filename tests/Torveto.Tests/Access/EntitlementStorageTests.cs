/*
 * Where signed entitlements are kept: the SQLite cache with its refresh stamp and the per-user
 * files, both refusing paths that pass through a symbolic link.
 */
using Torveto.Local.Access;
using Torveto.Local.Licensing;

namespace Torveto.Tests.Access;

public sealed class EntitlementStorageTests : IDisposable
{
    /// <summary>
    /// xUnit gives each test its own class instance, so each test gets a fresh temporary directory
    /// here, which Dispose removes with all its contents.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("torveto-entitlements-").FullName;
    /// <summary>
    /// One envelope shared by every test; the Assert.Equal checks and the with-expression below
    /// rely on it being a record compared by value.
    /// </summary>
    private static readonly SignedEntitlement Envelope = new("key-1", "cGF5bG9hZA==", "c2lnbmF0dXJl");

    [Fact]
    public void CacheHidesARunningRefreshAndKeepsOnlyTheLatestAttempt()
    {
        var user = Guid.NewGuid();
        var cache = SqliteEntitlementCache.CreateNew(Path.Combine(root, "entitlements.sqlite"));

        // A refresh in progress hides the user's entry: Read returns null until a refresh
        // completes.
        var first = cache.BeginRefresh(user);
        Assert.Null(cache.Read(user));
        // Starting a second refresh makes the first token stale: completing with it returns false
        // and stores nothing, while the latest token succeeds.
        var second = cache.BeginRefresh(user);
        Assert.False(cache.CompleteRefresh(user, first, Envelope));
        Assert.True(cache.CompleteRefresh(user, second, Envelope));

        // Opening the same file again shows the envelope was written to disk, not only held in
        // memory.
        var reopened = SqliteEntitlementCache.OpenExisting(Path.Combine(root, "entitlements.sqlite"));
        Assert.True(EntitlementVerifier.TryParseEnvelope(reopened.Read(user)!, out var stored));
        Assert.Equal(Envelope, stored);
        // A failed refresh that keeps the previous envelope leaves it readable.
        var third = reopened.BeginRefresh(user);
        Assert.True(reopened.CompleteRefresh(user, third, null, keepPrevious: true));
        Assert.NotNull(reopened.Read(user));
        // CreateNew refuses a path that already holds a cache, throwing IOException instead of
        // replacing it.
        Assert.Throws<IOException>(() => SqliteEntitlementCache.CreateNew(Path.Combine(root, "entitlements.sqlite")));
    }

    [Fact]
    public void FilesSaveAndReadOneEnvelopePerUser()
    {
        var user = Guid.NewGuid();
        var files = new FileStoredEntitlements(root);

        Assert.Null(files.Read(user));
        files.Save(user, Envelope);

        Assert.True(EntitlementVerifier.TryParseEnvelope(files.Read(user)!, out var stored));
        Assert.Equal(Envelope, stored);
        // A user who never saved reads null, so entries are kept apart per user.
        Assert.Null(files.Read(Guid.NewGuid()));
        // Save checks the envelope before writing: a copy altered only in Signature is refused
        // with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => files.Save(user, Envelope with { Signature = "" }));
    }

    [Fact]
    public void BothRefuseRedirectedPaths()
    {
        var real = Directory.CreateDirectory(Path.Combine(root, "real")).FullName;
        var link = Path.Combine(root, "link");
        Directory.CreateSymbolicLink(link, real);
        var user = Guid.NewGuid();
        // The data is written through the real directory first, so each failure below comes from
        // the link alone, not from a missing file.
        new FileStoredEntitlements(real).Save(user, Envelope);
        SqliteEntitlementCache.CreateNew(Path.Combine(real, "cache.sqlite"));

        Assert.Throws<IOException>(() => new FileStoredEntitlements(link).Read(user));
        Assert.Throws<IOException>(() => new FileStoredEntitlements(link).Save(user, Envelope));
        // Opening an existing cache and creating a new one both throw IOException when the path
        // runs through the link.
        Assert.Throws<IOException>(() => SqliteEntitlementCache.OpenExisting(Path.Combine(link, "cache.sqlite")));
        Assert.Throws<IOException>(() => SqliteEntitlementCache.CreateNew(Path.Combine(link, "other.sqlite")));
    }

    public void Dispose() => Directory.Delete(root, true);
}
