/*
 * Positional record whose init-only values change only by creating a new instance; remaining
 * counts are recomputed on every read.
 */
using System;

namespace Torveto.LocalPilot.Core;

internal sealed record KnowledgeProgress(
    string Phase,
    string? DocumentPath,
    int DocumentsTotal,
    int DocumentsCompleted,
    int PassagesTotal,
    int PassagesCompleted,
    int DocumentPassagesTotal,
    int DocumentPassagesCompleted,
    DateTime PhaseStartedUtc,
    string? ProcessingMode = null)
{
    /// <summary>
    /// Clamped so over-counting, e.g. 12 done of 10, reads 0, not -2.
    /// </summary>
    public int DocumentsRemaining => Math.Max(0, DocumentsTotal - DocumentsCompleted);
    /// <summary>
    /// Per-document passage counts have no remaining value.
    /// </summary>
    public int PassagesRemaining => Math.Max(0, PassagesTotal - PassagesCompleted);
    /// <summary>
    /// The record itself, for callers that hold it as a nullable value.
    /// </summary>
    internal KnowledgeProgress Value => this;
}
