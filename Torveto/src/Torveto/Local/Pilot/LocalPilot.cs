/*
 * Declares two immutable records: a history entry for a grouping change with its undo state, and a
 * requested timeline change.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Torveto.Local.Pilot;

/// <summary>
/// EventCount is stored separately from EventLabels, so nothing here keeps the two in step.
/// </summary>
internal sealed record TimelineGroupHistoryItem(string Id, string Operation, DateTimeOffset ChangedUtc, string GroupName, string? PreviousGroupName, int EventCount, IReadOnlyList<string> EventLabels, DateTimeOffset? UndoneUtc, bool CanUndo, string UndoBlockedReason);
/// <summary>
/// Only Operation and Revision are required; every other field defaults to null, so callers pass
/// just what their operation uses.
/// </summary>
internal sealed record TimelineChange(string Operation, string Revision, SelectedDocument[]? Documents = null, string? Key = null, DateOnly? Date = null, string? Finding = null, SelectedDocument? Document = null, string[]? Keys = null, string? GroupId = null, string? GroupName = null, string? HistoryId = null);
