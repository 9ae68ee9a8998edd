/// <summary>
/// Record types report archive counts found, initialized, entries and failures, with per-path
/// reasons.
/// </summary>
internal sealed record ProjectInitializationIssue(string RelativePath, string Reason);

internal sealed record ProjectInitializationResult(
    int ArchivesFound,
    int ArchivesInitialized,
    int ArchiveEntries,
    int FailedArchives,
    IReadOnlyList<ProjectInitializationIssue> Issues);
