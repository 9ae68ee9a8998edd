/*
 * Positional records holding the user, membership, project, chat and job values that
 * ProjectAuthorization compares by id, role and flag.
 */
using System;

namespace Torveto.Local.Identity;

public sealed record ExternalIdentity(string Issuer, string Subject);

public sealed record CurrentUser(Guid Id, bool Active);

public sealed record ProjectMembership(Guid ProjectId, Guid UserId, ProjectRole Role);

public sealed record ProjectResource(Guid Id, bool Archived);

public sealed record PrivateChat(Guid Id, Guid ProjectId, Guid OwnerId);

public sealed record ProtectedJob(Guid Id, Guid ProjectId, Guid InitiatorId, JobKind Kind, Guid? ChatId);
