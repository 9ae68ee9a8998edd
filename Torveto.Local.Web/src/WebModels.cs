/*
 * Maps project operation failures to HTTP results and summarizes how far a project's files are
 * prepared for search. The endpoint filter turns ArgumentException into 400 and
 * InvalidOperationException into 409, with the message as the error. From classifies every file
 * through Classify and counts only non-container files as documents. It derives pending as the
 * remainder, so each leaf falls in exactly one of ready, excluded, unsupported, failed or pending.
 */
using Microsoft.AspNetCore.Http;

internal sealed class ProjectOperationFilter : IEndpointFilter
{
    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        try { return await next(context); }
        catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
        catch (InvalidOperationException e) { return Results.Conflict(new { error = e.Message }); }
    }
}

internal sealed record ProjectReadiness(
    int TotalDocuments,
    int PreparedDocuments,
    int PreparedWithWarnings,
    int PendingDocuments,
    int UnsupportedDocuments,
    int FailedDocuments,
    int ExcludedDocuments,
    int ArchiveContainers,
    int ArchivesPending,
    int ArchivesFailed,
    bool InventoryComplete,
    bool InitializationComplete,
    bool CanFilterMetadata,
    bool CanSearchText,
    bool PreparationRequired,
    IReadOnlyDictionary<string, string> FileStates)
{
    /// <summary>
    /// Only files without a parent count, so a .zip inside an archive is an ordinary document; the
    /// extension check ignores case.
    /// </summary>
    internal static bool IsContainer(ProjectFile file)
        => file.ParentId is null && file.Extension.ToLowerInvariant() is ".zip" or ".asice";

    internal static ProjectReadiness From(TxtProject project, ProjectInitializationStatus initialization)
        => From(project.Files, project.ScanIssues, initialization);

    internal static ProjectReadiness From(
        IReadOnlyList<ProjectFile> files,
        IReadOnlyList<ProjectScanIssue> scanIssues,
        ProjectInitializationStatus initialization)
    {
        var leaves = files.Where(file => !IsContainer(file)).ToArray();
        var states = files.ToDictionary(file => file.Id, Classify, StringComparer.Ordinal);
        var prepared = leaves.Count(file => states[file.Id] == "Ready");
        // Warnings are ready documents with a non-blank reason, a subset of prepared rather than a
        // separate bucket.
        var warnings = leaves.Count(file => file.Status == ProjectFileStatus.Text
            && !string.IsNullOrWhiteSpace(file.Reason));
        var excluded = leaves.Count(file => states[file.Id] == "Excluded");
        var unsupported = leaves.Count(file => states[file.Id] == "Unsupported");
        var failed = leaves.Count(file => states[file.Id] == "Failed");
        // Example: 10 leaves with 4 ready, 1 excluded, 2 unsupported and 1 failed leave 2 pending.
        var pending = leaves.Length - prepared - excluded - unsupported - failed;
        // Complete when every scan issue starts with the fixed metadata prefix; no issues at all
        // also counts as complete.
        var inventoryComplete = !scanIssues.Any(issue => !issue.Reason.StartsWith(
            "Metadáta ESS:", StringComparison.Ordinal));

        return new(
            leaves.Length,
            prepared,
            warnings,
            pending,
            unsupported,
            failed,
            excluded,
            files.Count(IsContainer),
            initialization.ArchivesPending,
            initialization.ArchivesFailed,
            inventoryComplete,
            initialization.Initialized,
            true,
            prepared > 0,
            !initialization.Initialized || pending > 0,
            states);
    }

    /// <summary>
    /// Order matters: Text wins, then Excluded, then unsupported, so a queued file with an unknown
    /// extension is Unsupported before the failure checks run.
    /// </summary>
    internal static string Classify(ProjectFile file)
    {
        if (IsContainer(file))
            return file.TextStatus is "ArchiveReady" or "ArchiveFailed"
                ? file.TextStatus : "ArchivePending";
        if (file.Status is ProjectFileStatus.Text) return "Ready";
        if (file.Status is ProjectFileStatus.Excluded) return "Excluded";
        if (IsUnsupported(file)) return "Unsupported";
        // Ocr and Transcribing count as failed here, as do queued files whose text status is
        // Failed or Empty or whose size exceeds the fixed byte limit.
        if (file.Status is ProjectFileStatus.Failed or ProjectFileStatus.Ocr
            or ProjectFileStatus.Transcribing
            || (file.Status is ProjectFileStatus.Queued
                && (file.TextStatus is "Failed" or "Empty"
                    || file.SizeBytes > 52_428_800L)))
            return "Failed";
        return "Pending";
    }

    /// <summary>
    /// Only queued files qualify: either the text status says Unsupported, or the extension is
    /// neither plain text nor handled by the extractor.
    /// </summary>
    private static bool IsUnsupported(ProjectFile file)
        => file.Status == ProjectFileStatus.Queued
            && (file.TextStatus == "Unsupported"
                || !DocumentExtractor.IsPlainText(file.Extension)
                && !DocumentExtractor.Supports(file.Extension));
}
