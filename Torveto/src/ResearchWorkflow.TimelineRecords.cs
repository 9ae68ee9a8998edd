/*
 * Declares the private records the timeline code passes around: a snapshot of the documents and
 * events a timeline is built from, per-event entries with source and correction values, and group
 * edits that keep both the before and after states of assignments and definitions.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using ExcelNumberFormat;
using HtmlAgilityPack;
using MimeKit;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using RtfPipe;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Annotations;
using UglyToad.PdfPig.Content;
using Ws = DocumentFormat.OpenXml.Wordprocessing;

internal static partial class ResearchWorkflow
{
    private sealed record TimelineSources(
        string ProjectId,
        IReadOnlyList<ProjectDocument> Documents,
        bool WholeProject,
        int WithFindings,
        int WithErrors,
        int PendingPreparation,
        IReadOnlyList<ResearchTimelineEvent> Events,
        string Fingerprint);

    /// <summary>
    /// Before and After are nullable, so either side can record that the entry had no assignment.
    /// </summary>
    private sealed record TimelineAssignmentEdit(
        string Key,
        TimelineGroupAssignment? Before,
        TimelineGroupAssignment? After,
        TimelineEntry? Fallback);

    /// <summary>
    /// UndoneUtc defaults to null, so a newly created edit counts as not undone.
    /// </summary>
    private sealed record TimelineGroupEdit(
        string Id,
        string Operation,
        DateTimeOffset ChangedUtc,
        string GroupName,
        string? PreviousGroupName,
        IReadOnlyList<TimelineAssignmentEdit> Assignments,
        IReadOnlyList<string> EventLabels,
        TimelineTermGroup? DefinitionBefore,
        TimelineTermGroup? DefinitionAfter,
        DateTimeOffset? UndoneUtc = null);

    private sealed record TimelineGroupAssignment(string? GroupId);

    /// <summary>
    /// Group defaults to null, so an entry built without one has no group assignment.
    /// </summary>
    private sealed record TimelineEntry(
        string Key,
        string Origin,
        string DocumentId,
        string RelativePath,
        string SourceSha256,
        TimelineValue Source,
        TimelineValue? Correction,
        bool Hidden,
        string? EssSource = null,
        TimelineGroupAssignment? Group = null);
}
