/*
 * Tests of ProjectAuthorization: project operations by role and archive state, membership checks,
 * private chat ownership and job initiator rules.
 */
using Torveto.Local.Identity;

namespace Torveto.Tests.Identity;

public sealed class ProjectAuthorizationTests
{
    /// <summary>
    /// A fixed active user and a project that is not archived; As builds this user's membership in
    /// this project with the given role.
    /// </summary>
    private static readonly Guid UserId = Guid.NewGuid(), ProjectId = Guid.NewGuid();
    private static readonly CurrentUser User = new(UserId, true);
    private static readonly ProjectResource Live = new(ProjectId, false);

    private static ProjectMembership As(ProjectRole role) => new(ProjectId, UserId, role);

    /// <summary>
    /// Traced cases: a Member may Read but not Initialize, a Manager may DecideKnowledge but not
    /// Rename, and an Owner may ManageMembership. Restore is allowed only on an archived project
    /// and only to an Owner, an archived project refuses Read even to its Owner, and operation 0 is
    /// refused.
    /// </summary>
    [Theory]
    [InlineData(ProjectRole.Member, ProjectOperation.Read, false, true)]
    [InlineData(ProjectRole.Member, ProjectOperation.Initialize, false, false)]
    [InlineData(ProjectRole.Manager, ProjectOperation.DecideKnowledge, false, true)]
    [InlineData(ProjectRole.Manager, ProjectOperation.Rename, false, false)]
    [InlineData(ProjectRole.Owner, ProjectOperation.ManageMembership, false, true)]
    [InlineData(ProjectRole.Owner, ProjectOperation.Restore, false, false)]
    [InlineData(ProjectRole.Owner, (ProjectOperation)0, false, false)]
    [InlineData(ProjectRole.Owner, ProjectOperation.Restore, true, true)]
    [InlineData(ProjectRole.Manager, ProjectOperation.Restore, true, false)]
    [InlineData(ProjectRole.Owner, ProjectOperation.Read, true, false)]
    public void Project_operations_follow_role_and_archive_state(ProjectRole role, ProjectOperation operation, bool archived, bool allowed)
        => Assert.Equal(allowed, ProjectAuthorization.AllowsProject(User, As(role), new ProjectResource(ProjectId, archived), operation));

    /// <summary>
    /// Each case breaks one tie: the user is inactive, the membership names another user or another
    /// project, the role is 0, or there is no membership at all.
    /// </summary>
    public static TheoryData<CurrentUser, ProjectMembership?> BrokenMemberships => new()
    {
        { new CurrentUser(UserId, false), As(ProjectRole.Owner) },
        { User, new ProjectMembership(ProjectId, Guid.NewGuid(), ProjectRole.Owner) },
        { User, new ProjectMembership(Guid.NewGuid(), UserId, ProjectRole.Owner) },
        { User, As((ProjectRole)0) },
        { User, null },
    };

    [Theory]
    [MemberData(nameof(BrokenMemberships))]
    public void Membership_must_tie_an_active_user_to_the_project(CurrentUser user, ProjectMembership? membership)
        => Assert.False(ProjectAuthorization.AllowsProject(user, membership!, Live, ProjectOperation.Read));

    [Fact]
    public void Private_chat_opens_to_its_owner_only()
    {
        // The chat belongs to UserId, who as a plain Member may append to it.
        var chat = new PrivateChat(Guid.NewGuid(), ProjectId, UserId);
        Assert.True(ProjectAuthorization.AllowsChat(User, As(ProjectRole.Member), Live, chat, ChatOperation.Append));
        var owner = new CurrentUser(Guid.NewGuid(), true);
        // A project Owner who does not own the chat may not read it. A chat from another project,
        // or a project that is archived, is refused even to the chat's owner.
        Assert.False(ProjectAuthorization.AllowsChat(owner, new ProjectMembership(ProjectId, owner.Id, ProjectRole.Owner), Live, chat, ChatOperation.Read));
        Assert.False(ProjectAuthorization.AllowsChat(User, As(ProjectRole.Owner), Live, chat with { ProjectId = Guid.NewGuid() }, ChatOperation.Read));
        Assert.False(ProjectAuthorization.AllowsChat(User, As(ProjectRole.Owner), Live with { Archived = true }, chat, ChatOperation.Read));
    }

    [Theory]
    [InlineData(ProjectRole.Member, JobKind.PrivateChat, true, true, true)]
    [InlineData(ProjectRole.Member, JobKind.PrivateChat, true, false, false)]
    [InlineData(ProjectRole.Member, JobKind.PrivateChat, false, true, false)]
    [InlineData(ProjectRole.Manager, JobKind.ProjectKnowledge, true, true, true)]
    [InlineData(ProjectRole.Member, JobKind.ProjectKnowledge, true, true, false)]
    public void Jobs_open_to_their_initiator_with_access_to_their_kind(ProjectRole role, JobKind kind, bool initiator, bool ownChat, bool allowed)
    {
        var chat = new PrivateChat(Guid.NewGuid(), ProjectId, UserId);
        // The job names its initiator and, for chat jobs, either the given chat's id or an
        // unrelated one. In the traced cases, only the initiator passes, a chat job also needs the
        // chat it names, and a knowledge job needs at least a Manager.
        var job = new ProtectedJob(Guid.NewGuid(), ProjectId, initiator ? UserId : Guid.NewGuid(), kind,
            kind == JobKind.PrivateChat ? (ownChat ? chat.Id : Guid.NewGuid()) : null);
        var given = kind == JobKind.PrivateChat ? chat : null;
        Assert.Equal(allowed, ProjectAuthorization.AllowsJob(User, As(role), Live, job, given!, JobOperation.Cancel));
    }

    [Fact]
    public void Knowledge_job_refuses_a_chat_and_unknown_operations()
    {
        var job = new ProtectedJob(Guid.NewGuid(), ProjectId, UserId, JobKind.ProjectKnowledge, null);
        var chat = new PrivateChat(Guid.NewGuid(), ProjectId, UserId);
        // A knowledge job refuses a chat passed along with it, and operation 0 is refused.
        Assert.False(ProjectAuthorization.AllowsJob(User, As(ProjectRole.Owner), Live, job, chat, JobOperation.Read));
        Assert.False(ProjectAuthorization.AllowsJob(User, As(ProjectRole.Owner), Live, job, null!, (JobOperation)0));
    }
}
