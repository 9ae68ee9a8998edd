/*
 * Immutable positional records describing saved timeline filters and versions, with value equality
 * and no logic or shared state.
 */
using Torveto.Local.Access;
using Torveto.Local.Identity;
using System.Text.Json;

namespace Torveto.Local.Web;

sealed record NamedTimelineFilter(
    string Name,
    Guid Revision,
    string Type,
    DateOnly? From,
    DateOnly? To,
    string Query,
    bool GroupByDeadline);

/// <summary>
/// Only Name and Type are required, and every other field has a default, so callers may omit them.
/// </summary>
sealed record SaveTimelineFilter(
    string Name,
    string Type,
    DateOnly? From = null,
    DateOnly? To = null,
    string? Query = null,
    bool GroupByDeadline = false,
    Guid? ExpectedRevision = null);

/// <summary>
/// Unlike saving, removal must always supply a revision.
/// </summary>
sealed record RemoveTimelineFilter(string Name, Guid ExpectedRevision);

sealed record SaveTimelineVersion(
    string Name,
    string Revision,
    SelectedDocument[] Documents,
    string[] Keys,
    string ScopeLabel,
    string ScopeKey,
    string[] FilterSummary);

sealed record NamedTimelineVersionItem(
    string Id,
    string Name,
    DateTimeOffset ExportedAt,
    string ScopeLabel,
    int EventCount);
