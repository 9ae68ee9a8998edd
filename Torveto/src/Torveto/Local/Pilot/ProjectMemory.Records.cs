/*
 * Records that link a remembered finding to hashed source passages, and sort a project's sources
 * into comparison buckets with any scan issues.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Torveto.Local.Pilot;

/// <summary>
/// StartIndex and Length default to null, so a source can name a passage without giving offsets.
/// </summary>
internal sealed record MemorySource(
    string DocumentId,
    string Sha256,
    string PassageId,
    int? StartIndex = null,
    int? Length = null);

internal sealed record MemoryFinding(
    string Kind,
    string Text,
    IReadOnlyList<MemorySource> Sources);

internal sealed record SourceComparison(
    string Fingerprint,
    string[] Unchanged,
    string[] Changed,
    string[] Added,
    string[] Missing,
    string[] Unverified,
    ProjectScanIssue[] Issues);
