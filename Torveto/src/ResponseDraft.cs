/*
 * Holds a finished reply draft as an immutable record and derives its accepted and cited point
 * counts from the point list.
 */
#pragma warning disable CS0436

sealed record ResponseDraft(
    ProjectDocument Target,
    string Party,
    IReadOnlyList<ResponsePoint> Points,
    int RejectedPointCount,
    bool PointLimitReached,
    PublicResearch Research,
    int MemoryReusedCount = 0,
    int MemorySavedCount = 0)
{
    public int AcceptedPointCount => Points.Count;
    /// <summary>
    /// Counts only points with draft text, so it never exceeds AcceptedPointCount.
    /// </summary>
    public int CitedResponseCount => Points.Count(point => point.DraftText is not null);
}
