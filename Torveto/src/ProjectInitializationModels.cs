/// <summary>
/// Setup status as archive counts by state; Issues defaults to null, not an empty list.
/// </summary>
internal sealed record ProjectInitializationStatus(
    bool Initialized,
    int ArchivesFound,
    int ArchivesCurrent,
    int ArchivesPending,
    int ArchivesFailed,
    IReadOnlyList<ProjectInitializationIssue>? Issues = null);

/// <summary>
/// Reports one archive's path alongside processed and total archive counts.
/// </summary>
internal sealed record ProjectInitializationProgress(string RelativePath, int ProcessedArchives, int TotalArchives);
