/*
 * Tests of IdentityStore on a throw-away SQLite file: creating the file, users and Windows links,
 * projects and memberships with their access log, private chats and turns, and the refusals.
 */
using Microsoft.Data.Sqlite;
using Torveto.Local.Identity;
using Torveto.Local.Identity.Sqlite;

namespace Torveto.Tests.Identity;

/// <summary>
/// xUnit creates a new instance for each test, so every test gets its own temporary folder and a
/// new database. Dispose deletes the folder and everything in it.
/// </summary>
public sealed class IdentityStoreTests : IDisposable
{
    private const string Issuer = "https://accounts.torveto.example";
    private static readonly ExternalIdentity Sid = new(ExternalIdentityKinds.WindowsSidIssuer, "S-1-5-21-1-2-3-1001");
    private readonly string folder = Directory.CreateTempSubdirectory("torveto-identity-").FullName;
    private readonly IdentityStore store;

    /// <summary>
    /// The store file is created before each test runs, so the first test can open the same path
    /// with OpenExisting.
    /// </summary>
    public IdentityStoreTests() => store = IdentityStore.CreateNew(Path.Combine(folder, "identity.db"));

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Creates an owner user and registers a new project with that user as owner; the second
    /// argument is just another new Guid.
    /// </summary>
    private (Guid Owner, Guid Project) OwnedProject()
    {
        var owner = store.CreateUser(Issuer, "owner");
        var project = Guid.NewGuid();
        store.RegisterProject(project, Guid.NewGuid(), owner);
        return (owner, project);
    }

    [Fact]
    public void CreateNew_makes_a_file_that_opens_and_is_never_adopted()
    {
        var path = Path.Combine(folder, "identity.db");
        // A second store opened on the same file creates a user that the constructor's store then
        // finds, so both see the same data. CreateNew then refuses the existing path.
        var user = IdentityStore.OpenExisting(path).CreateUser(Issuer, "alice");
        Assert.Equal(user, store.FindActiveUser(Issuer, "alice"));
        Assert.Throws<IOException>(() => IdentityStore.CreateNew(path));

        var foreign = Path.Combine(folder, "other.db");
        // Pooling=False lets SQLite release the file when the connection is disposed, so the
        // folder can still be deleted in Dispose.
        using (var connection = new SqliteConnection($"Data Source={foreign};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE users (id TEXT)";
            command.ExecuteNonQuery();
        }
        // A database with a users table but not the store's own layout is refused with
        // InvalidDataException, while a missing file fails inside SQLite instead of being created.
        Assert.Throws<InvalidDataException>(() => IdentityStore.OpenExisting(foreign));
        Assert.ThrowsAny<SqliteException>(() => IdentityStore.OpenExisting(Path.Combine(folder, "missing.db")));
    }

    [Fact]
    public void Windows_identity_is_paired_to_an_existing_user_once()
    {
        var torveto = new ExternalIdentity(Issuer, "alice");
        var user = store.CreateUser(Issuer, "alice");
        // The pairing is prepared for a known user, and committing the same pair twice returns
        // true both times; after that the Windows identity finds the user.
        Assert.Equal(user, store.PrepareVerifiedWindowsPairing(torveto, Sid));
        Assert.True(store.CommitVerifiedWindowsPairing(user, torveto, Sid));
        Assert.True(store.CommitVerifiedWindowsPairing(user, torveto, Sid));
        Assert.Equal(user, store.FindActiveUser(Sid.Issuer, Sid.Subject));

        var bob = new ExternalIdentity(Issuer, "bob");
        // For an unknown user, Prepare returns null and creates no user.
        Assert.Null(store.PrepareVerifiedWindowsPairing(bob, Sid));
        Assert.Null(store.FindUser(Issuer, "bob"));
        // A different identifier for the same already paired user returns false rather than
        // throwing.
        Assert.False(store.CommitVerifiedWindowsPairing(user, torveto, Sid with { Subject = "S-1-5-21-1-2-3-1002" }));
        // A Windows identity cannot be used to create a user, and passing the two identities in
        // swapped order is refused.
        Assert.Throws<ArgumentException>(() => store.CreateUser(Sid.Issuer, Sid.Subject));
        Assert.Throws<ArgumentException>(() => store.PrepareVerifiedWindowsPairing(Sid, torveto));
    }

    [Fact]
    public void Linking_an_identity_is_idempotent_and_refuses_another_owner()
    {
        var alice = store.CreateUser(Issuer, "alice");
        var bob = store.CreateUser(Issuer, "bob");
        // Linking returns true for a new link and false when the same link already exists. Linking
        // a subject already held by another user throws.
        Assert.True(store.LinkVerifiedIdentity(alice, "urn:mail", "alice@example.sk"));
        Assert.False(store.LinkVerifiedIdentity(alice, "urn:mail", "alice@example.sk"));
        Assert.Throws<InvalidOperationException>(() => store.LinkVerifiedIdentity(bob, "urn:mail", "alice@example.sk"));
        // The result is null both when the user has no subject under that issuer and when there
        // are two, as after "alice-2" is added beside "alice".
        Assert.Null(store.FindUniqueActiveSubject(alice, "urn:none"));
        store.LinkVerifiedIdentity(alice, Issuer, "alice-2");
        Assert.Null(store.FindUniqueActiveSubject(alice, Issuer));
        // A duplicate user surfaces as a raw SqliteException, not as an ArgumentException.
        Assert.Throws<SqliteException>(() => store.CreateUser(Issuer, "bob"));
    }

    /// <summary>
    /// Each subject breaks one rule: it is empty, has a leading space, contains a NUL character, or
    /// is 257 characters long.
    /// </summary>
    public static TheoryData<string> BadParts => new() { "", " alice", "ali\u0000ce", new string('a', 257) };

    [Theory]
    [MemberData(nameof(BadParts))]
    public void External_identity_parts_are_validated(string subject)
        => Assert.Throws<ArgumentException>(() => store.CreateUser(Issuer, subject));

    [Fact]
    public void Owner_manages_memberships_and_every_change_is_logged()
    {
        var (owner, project) = OwnedProject();
        var member = store.CreateUser(Issuer, "member");
        // Adding a member as Manager shows up in the member's snapshot and in their project list.
        // The first removal returns true, and a second removal of the same member returns false.
        store.SetMembershipAs(owner, project, member, ProjectRole.Manager);
        Assert.Equal(ProjectRole.Manager, store.ReadSnapshot(member, project).Membership!.Role);
        Assert.Equal([project], store.ListProjectsAs(member, false).Select(p => p.Id));
        Assert.True(store.RemoveMembershipAs(owner, project, member));
        Assert.False(store.RemoveMembershipAs(owner, project, member));
        Assert.Null(store.ReadSnapshot(member, project).Membership);

        var log = store.ReadAccessEventsAs(owner, project);
        // Only the two changes that took effect are logged, with the role for "set" and null for
        // "remove"; the repeated removal left no event.
        Assert.Equal([("set", (ProjectRole?)ProjectRole.Manager), ("remove", null)], log.Select(e => (e.Action, e.Role)));
        Assert.All(log, e => Assert.Equal((owner, member), (e.ActorId, e.SubjectId)));
    }

    [Fact]
    public void Membership_changes_are_refused_to_non_owners_and_never_strip_the_last_owner()
    {
        var (owner, project) = OwnedProject();
        var member = store.CreateUser(Issuer, "member");
        store.SetMembershipAs(owner, project, member, ProjectRole.Member);
        // A member can neither change roles nor read the log. While the owner is the only owner,
        // they cannot demote themselves, leave, or be deactivated. Role 0 is refused as out of
        // range.
        Assert.Throws<UnauthorizedAccessException>(() => store.SetMembershipAs(member, project, member, ProjectRole.Owner));
        Assert.Throws<UnauthorizedAccessException>(() => store.ReadAccessEventsAs(member, project));
        Assert.Throws<InvalidOperationException>(() => store.SetMembershipAs(owner, project, owner, ProjectRole.Member));
        Assert.Throws<InvalidOperationException>(() => store.RemoveMembershipAs(owner, project, owner));
        Assert.Throws<InvalidOperationException>(() => store.SetUserActive(owner, false));
        Assert.Throws<ArgumentOutOfRangeException>(() => store.SetMembershipAs(owner, project, member, (ProjectRole)0));
        // The one event is the initial Member grant, so every refused call left the log unchanged.
        Assert.Single(store.ReadAccessEventsAs(owner, project));

        // Once a second owner exists, the first owner can leave and be deactivated, in this order.
        store.SetMembershipAs(owner, project, member, ProjectRole.Owner);
        store.RemoveMembershipAs(owner, project, owner);
        store.SetUserActive(owner, false);
        Assert.Null(store.FindActiveUser(Issuer, "owner"));
        // Giving a membership to a deactivated user is refused, even by an owner.
        Assert.Throws<InvalidOperationException>(() => store.SetMembershipAs(member, project, owner, ProjectRole.Member));
        Assert.Throws<KeyNotFoundException>(() => store.SetUserActive(Guid.NewGuid(), true));
    }

    [Fact]
    public void Private_chat_keeps_its_turns_in_order_for_its_owner()
    {
        // Must be called on the store before any turn is appended or read.
        store.PreparePrivateChatTurns();
        var (owner, project) = OwnedProject();
        var chat = store.CreatePrivateChatMetadataAs(owner, project);
        // Each append passes the sequence of the turn it follows, 0 for an empty chat, and later
        // turns pass the previous turn's Sequence.
        var first = store.AppendPrivateChatTurnAs(owner, project, chat.Id, Guid.NewGuid(), 0, "Kedy bola podaná žaloba?", "all", "{}");
        var second = store.AppendPrivateChatTurnAs(owner, project, chat.Id, Guid.NewGuid(), first.Sequence, "A odpoveď?", "all", "{}");
        var third = store.AppendPrivateChatTurnAs(owner, project, chat.Id, Guid.NewGuid(), second.Sequence, "Lehota?", "all", "{}");

        // With a limit of 2, the read returns the newest two turns in ascending order. Passing
        // second.Sequence as a cursor returns the turns before it, here only the first.
        Assert.Equal([second, third], store.ReadPrivateChatTurnsAs(owner, project, chat.Id, 2));
        Assert.Equal([first], store.ReadPrivateChatTurnsAs(owner, project, chat.Id, 2, second.Sequence));
        Assert.Equal(second, store.FindPrivateChatTurnAs(owner, project, chat.Id, second.Id));
        // The list entry shows the chat's first question.
        Assert.Equal(new PrivateChatListEntry(chat.Id, "Kedy bola podaná žaloba?"), Assert.Single(store.ListPrivateChatEntriesAs(owner, project)));
        Assert.Equal(chat, store.FindPrivateChatAs(owner, project, chat.Id));
    }

    [Fact]
    public void Appending_a_turn_refuses_stale_writers_but_replays_a_retry()
    {
        store.PreparePrivateChatTurns();
        var (owner, project) = OwnedProject();
        var chat = store.CreatePrivateChatMetadataAs(owner, project);
        var turn = Guid.NewGuid();
        var first = store.AppendPrivateChatTurnAs(owner, project, chat.Id, turn, 0, "Otázka", "all", "{}");
        // A new turn that still expects sequence 0 after a turn exists is refused as stale.
        Assert.Throws<PrivateChatChangedException>(() => store.AppendPrivateChatTurnAs(owner, project, chat.Id, Guid.NewGuid(), 0, "Iná", "all", "{}"));
        // Repeating the same turn id with the same expected sequence returns the stored turn and
        // ignores the new text, so exactly one turn is kept.
        Assert.Equal(first, store.AppendPrivateChatTurnAs(owner, project, chat.Id, turn, 0, "Otázka znova", "all", "{}"));
        Assert.Single(store.ReadPrivateChatTurnsAs(owner, project, chat.Id, 10));
    }

    [Fact]
    public void Private_chat_is_hidden_from_other_members_and_from_a_removed_owner()
    {
        store.PreparePrivateChatTurns();
        var (owner, project) = OwnedProject();
        var member = store.CreateUser(Issuer, "member");
        var outsider = store.CreateUser(Issuer, "outsider");
        store.SetMembershipAs(owner, project, member, ProjectRole.Member);
        // The chat belongs to the member, and an outsider with no membership cannot create one.
        var chat = store.CreatePrivateChatMetadataAs(member, project);
        Assert.Throws<UnauthorizedAccessException>(() => store.CreatePrivateChatMetadataAs(outsider, project));
        // Even the project owner cannot see or append to another user's chat, and the append
        // reports the chat as not found rather than forbidden.
        Assert.Null(store.FindPrivateChatAs(owner, project, chat.Id));
        Assert.Throws<KeyNotFoundException>(() => store.AppendPrivateChatTurnAs(owner, project, chat.Id, Guid.NewGuid(), 0, "?", "all", "{}"));

        store.RemoveMembershipAs(owner, project, member);
        // Once the member is removed, their own chat is not found and their list is empty.
        Assert.Throws<KeyNotFoundException>(() => store.ReadPrivateChatTurnsAs(member, project, chat.Id, 10));
        Assert.Empty(store.ListPrivateChatsAs(member, project));
    }
}
