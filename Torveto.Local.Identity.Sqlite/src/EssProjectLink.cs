/*
 * Pairs a project ID with an external case identifier and its label.
 */
namespace Torveto.Local.Identity.Sqlite;

using Microsoft.Data.Sqlite;

public sealed record EssProjectLink(
    Guid ProjectId,
    string CaseId,
    string Label);
