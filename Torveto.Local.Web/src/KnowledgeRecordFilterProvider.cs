/*
 * Records for saving, listing and removing named knowledge filters built from Type, State, Scope
 * and query text.
 */
using Torveto.Local.Access;
using Torveto.Local.Identity;
using Torveto.Local.Identity.Sqlite;
using Torveto.Local.Pilot;

internal sealed record NamedKnowledgeFilter(
    string Name,
    Guid Revision,
    string Type,
    string State,
    string Scope,
    string Query);

/// <summary>
/// Unlike the stored record, a save request may leave Query out.
/// </summary>
internal sealed record SaveKnowledgeFilter(
    string Name,
    string Type,
    string State,
    string Scope,
    string? Query = null,
    Guid? ExpectedRevision = null);

internal sealed record RemoveKnowledgeFilter(
    string Name,
    Guid ExpectedRevision);
