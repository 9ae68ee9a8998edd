/*
 * Links local projects to ESS court-filing cases and exports, and reads document registration
 * dates for a project bound to a justice case. ReadTimelineRegistry first checks that the
 * project's origin is a justice case of the given account. It then checks that the case's document
 * page reports the project's own folder, and maps unique file names to parsed dates. The two
 * Backfill methods scan active, archived and detached projects that have no origin and are not
 * being deleted, bind each one that matches a case folder or an export link, and skip bindings the
 * store refuses.
 */
using System.Globalization;
using System.Text.Json;
using Torveto.Local.Identity.Sqlite;

internal static class ProjectEssProvenance
{
    /// <summary>
    /// Returns null instead of throwing on the wrong kind, another account, a non-numeric case id,
    /// a folder mismatch or one of the caught read errors.
    /// </summary>
    internal static IReadOnlyDictionary<string, DateOnly?>? ReadTimelineRegistry(
        WebProject project, EssLocalStore local, Guid owner, Guid account, bool firstPageOnly)
    {
        var origin = project.EssOrigin;
        // NumberStyles.None accepts digits only, so "42" parses but " 42" or "-42" fails and
        // yields null.
        if (origin is not { Kind: "justice", JusticeId: { } justiceId }
            || origin.AccountId != account
            || !long.TryParse(origin.CaseId, NumberStyles.None, CultureInfo.InvariantCulture,
                out var caseId))
            return null;
        try
        {
            // With a first-page-only listing, the case must appear on that page;
            // otherwise nothing is returned.
            if (firstPageOnly
                    && !local.CaseList(owner, justiceId, true).Cases.Any(c => c.Id == caseId))
                return null;
            var page = local.Documents(owner, justiceId, caseId, firstPageOnly);
            if (string.IsNullOrWhiteSpace(page.Folder)
                || !SameFolder(project.Folder, page.Folder))
                return null;
            // Names compare case-insensitively, so "A.pdf" and "a.pdf" count as duplicates and
            // both are dropped; documents with no file name are left out.
            return page.Documents.Where(d => d.FileName is not null)
                .GroupBy(d => d.FileName!, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() == 1)   // any duplicate name stays ambiguous
                .ToDictionary(g => g.Key, g => EssMetadata.ParseRegistryDate(g.Single().Registered),
                    StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                      or KeyNotFoundException or JsonException) { return null; }
    }

    /// <summary>
    /// Both paths are made absolute and lose any trailing separator, so "C:\x\" equals "C:\x";
    /// letter case is ignored only on Windows.
    /// </summary>
    internal static bool SameFolder(string left, string right)
        => string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    internal static void BackfillJustice(LocalStore projects, WindowsEssRootSettings.Storage storage,
        Guid localOwner, Guid account, bool firstPageOnly)
    {
        var unbound = projects.List().Concat(projects.ListArchived()).Concat(projects.ListDetached())
            .Where(p => p.EssOrigin is null && !p.Deleting).ToArray();
        if (unbound.Length == 0) return;
        foreach (var localAccount in storage.Local.Accounts(localOwner))
        foreach (var userCase in storage.Local.CaseList(localOwner, localAccount.Id,
                     firstPageOnly).Cases)
        {
            // Match only the complete expected case folder path.
            var expectedFolder = Path.Combine(storage.Folder, "ESS",
                localOwner.ToString("N"), "justice-" + localAccount.Id.ToString(CultureInfo.InvariantCulture),
                userCase.Folder);
            var match = unbound.SingleOrDefault(p => SameFolder(p.Folder, expectedFolder));
            if (match is null) continue;
            // The folder reported by the documents page must also equal the project folder, a
            // second check besides the computed path.
            var page = storage.Local.Documents(localOwner, localAccount.Id, userCase.Id, firstPageOnly);
            if (string.IsNullOrWhiteSpace(page.Folder) || !SameFolder(match.Folder, page.Folder))
                continue;
            // The origin keeps the caller's account together with the local account id and the
            // case id.
            var origin = ProjectEssOrigin.Justice(account, localAccount.Id, userCase.Id);
            try { projects.BindVerifiedEssOrigin(match, origin); }
            catch (InvalidOperationException) { }   // binding refused: leave it unbound
        }
    }

    internal static void BackfillExport(LocalStore projects, EssExportStore exports, Guid account,
        IReadOnlyList<EssProjectLink> links)
    {
        // Bind only links whose export case still exists.
        var unbound = projects.List().Concat(projects.ListArchived()).Concat(projects.ListDetached())
            .Where(p => p.EssOrigin is null && !p.Deleting)
            .ToDictionary(p => p.Id, StringComparer.Ordinal);
        foreach (var link in links)
            if (unbound.TryGetValue(link.ProjectId.ToString("N"), out var match))
            {
                try { exports.Case(account, link.CaseId); }   // skip links whose export is gone
                catch (KeyNotFoundException) { continue; }
                try { projects.BindVerifiedEssOrigin(match, new(account, "export", link.CaseId, null)); }
                catch (InvalidOperationException) { }          // binding refused: stays unbound
            }
    }
}
