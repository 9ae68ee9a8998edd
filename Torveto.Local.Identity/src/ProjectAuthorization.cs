/*
 * Answers permission questions with plain booleans. AllowsChat and AllowsJob both end in
 * AllowsProject, which starts from ValidMembership, so null inputs, empty or mismatched ids and
 * unlisted enum values all return false.
 */
using System;

namespace Torveto.Local.Identity;

public static class ProjectAuthorization
{
    public static bool AllowsProject(CurrentUser user, ProjectMembership membership, ProjectResource project, ProjectOperation operation)
    {
        if (!ValidMembership(user, membership, project))
        {
            return false;
        }

        var role = membership.Role;
        // Archiving blocks everything, Read included; only an Owner's Restore passes, so a Manager
        // asking to Restore gets false.
        if (project.Archived)
        {
            return operation == ProjectOperation.Restore && role == ProjectRole.Owner;
        }

        // Member may Read and CreateChat, Manager adds Initialize and knowledge work, and only
        // Owner may Rename, Archive or manage membership; Restore on a live project gets false.
        return operation switch
        {
            ProjectOperation.Read or ProjectOperation.CreateChat => true,
            ProjectOperation.Initialize or ProjectOperation.GenerateKnowledge or ProjectOperation.DecideKnowledge => role is ProjectRole.Owner or ProjectRole.Manager,
            ProjectOperation.Rename or ProjectOperation.Archive or ProjectOperation.ManageMembership => role == ProjectRole.Owner,
            _ => false
        };
    }

    /// <summary>
    /// Needs project Read, so an archived project hides its chats; after that only the chat's owner
    /// passes, whatever their project role.
    /// </summary>
    public static bool AllowsChat(CurrentUser user, ProjectMembership membership, ProjectResource project, PrivateChat chat, ChatOperation operation)
        => AllowsProject(user, membership, project, ProjectOperation.Read)
            && chat is not null
            && chat.Id != Guid.Empty
            && chat.ProjectId == project.Id
            && chat.OwnerId != Guid.Empty
            && chat.OwnerId == user.Id
            && operation is ChatOperation.Read or ChatOperation.Append or ChatOperation.Compact;

    /// <summary>
    /// Only the initiator may Read or Cancel; a chat job also needs access to its own chat, and a
    /// knowledge job needs no chat plus GenerateKnowledge, which refuses Member initiators.
    /// </summary>
    public static bool AllowsJob(
        CurrentUser user,
        ProjectMembership membership,
        ProjectResource project,
        ProtectedJob job,
        PrivateChat chat,
        JobOperation operation)
        => operation is JobOperation.Read or JobOperation.Cancel
            && user is not null
            && job is not null
            && job.Id != Guid.Empty
            && job.InitiatorId == user.Id
            && project is not null
            && job.ProjectId == project.Id
            && job.Kind switch
            {
                JobKind.PrivateChat => job.ChatId is { } chatId && chatId != Guid.Empty && chat is not null && chat.Id == chatId && AllowsChat(user, membership, project, chat, ChatOperation.Read),
                JobKind.ProjectKnowledge => job.ChatId is null && chat is null && AllowsProject(user, membership, project, ProjectOperation.GenerateKnowledge),
                _ => false
            };

    /// <summary>
    /// The user must be active with a non-empty id, and the membership must tie this user to this
    /// project with a known role.
    /// </summary>
    private static bool ValidMembership(CurrentUser user, ProjectMembership membership, ProjectResource project)
        => user is not null
            && user.Active
            && user.Id != Guid.Empty
            && project is not null
            && project.Id != Guid.Empty
            && membership is not null
            && membership.UserId == user.Id
            && membership.ProjectId == project.Id
            && membership.Role is ProjectRole.Owner or ProjectRole.Manager or ProjectRole.Member;
}
