/*
 * Holds one immutable access-change audit entry; Role may be null.
 */
namespace Torveto.Local.Identity.Sqlite;

using Microsoft.Data.Sqlite;

public sealed record AccessEvent(
    long Sequence,
    Guid ActorId,
    Guid SubjectId,
    string Action,
    ProjectRole? Role,
    DateTimeOffset CreatedUtc);
