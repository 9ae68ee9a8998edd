/*
 * Bundles a user, their project membership and the project into one immutable value.
 */
namespace Torveto.Local.Identity.Sqlite;

using Microsoft.Data.Sqlite;

public sealed record AuthorizationSnapshot(
    CurrentUser User,
    ProjectMembership Membership,
    ProjectResource Project);
