/*
 * Checks a user's document selection against the prepared project and filters the project's files
 * by path and by the words of their prepared text. A selection names each document by id and the
 * file hash it was chosen at, so a selection made before a document changed is refused.
 */
namespace Torveto.Local.Pilot;

/// <summary>Both parts are optional; a blank part matches every file.</summary>
internal sealed record DocumentFilter(string? Text, string? Path);

internal static class DocumentFiltering
{
    /// <summary>
    /// Null or empty means no selection (the whole project) and gives null. Otherwise every entry
    /// must name a distinct prepared document with its current hash; the ids are returned.
    /// </summary>
    internal static HashSet<string>? ValidateSelection(TxtProject project, IReadOnlyList<SelectedDocument>? selection)
    {
        ArgumentNullException.ThrowIfNull(project);
        if (selection is null || selection.Count == 0) return null;
        var documents = project.Documents.ToDictionary(document => document.Id, StringComparer.Ordinal);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var selected in selection)
        {
            if (selected is null || string.IsNullOrWhiteSpace(selected.Id) || !ids.Add(selected.Id))
                throw new ArgumentException("Výber dokumentov je neplatný alebo obsahuje duplicitu.");
            if (!documents.TryGetValue(selected.Id, out var document) || !string.Equals(document.Sha256, selected.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Vybraný dokument sa zmenil alebo už nie je pripravený. Obnov výber dokumentov.");
        }
        return ids;
    }

    /// <summary>
    /// Keeps the files whose relative path contains Path and, when Text is given, whose prepared
    /// text contains every word of Text; both comparisons ignore case.
    /// </summary>
    internal static IReadOnlyList<ProjectFile> Apply(TxtProject project, DocumentFilter filter)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(filter);
        if (filter.Text?.Length > 500 || filter.Path?.Length > 500) throw new ArgumentException("Filter je príliš dlhý.");
        var prepared = project.Documents.Select(document => document.Id).ToHashSet(StringComparer.Ordinal);
        var words = (filter.Text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return project.Files.Where(file =>
            (string.IsNullOrWhiteSpace(filter.Path) || file.RelativePath.Replace('\\', '/').Contains(filter.Path.Trim().Replace('\\', '/'), StringComparison.OrdinalIgnoreCase))
            && (words.Length == 0 || prepared.Contains(file.Id) && ContainsAll(project.ReadFullText(file.Id), words))).ToArray();
    }

    private static bool ContainsAll(string text, string[] words) => words.All(word => text.Contains(word, StringComparison.OrdinalIgnoreCase));
}
