/*
 * Answers a question about one document's registry data (name, author, dates, type, format) from
 * the prepared project's metadata alone, without a model. The document must be named without
 * doubt: the only selected document, or a quoted file or document name that matches exactly one
 * prepared document. Anything less gives no answer, so the caller asks for a model instead.
 */
internal static class MetadataAnswerWorkflow
{
    private static readonly string[] AuthorWords = ["autor", "autora", "autorom", "author", "podal", "podala"];
    private static readonly string[] DateWords = ["kedy", "datum", "zaevidovany", "zaevidovane", "zaevidovana",
        "vytvoreny", "vytvorene", "vytvorena", "date", "registered", "created"];
    private static readonly string[] TypeWords = ["typ", "druh", "format", "type", "kind"];
    private static readonly string[] NameWords = ["nazov", "nazvom", "name", "title"];

    /// <summary>True when the question asks for at least one metadata field.</summary>
    internal static bool MightAnswer(string question) => Fields(question).Count > 0;

    /// <summary>
    /// The answer, or null when the document or every asked field stays unknown. Each statement
    /// cites the document's first passage and carries the metadata as its source.
    /// </summary>
    internal static AskResult? TryAnswer(TxtProject project, string projectId, string question,
        IReadOnlyList<SelectedDocument>? selection, double scanMilliseconds)
    {
        var fields = Fields(question);
        var ids = DocumentFiltering.ValidateSelection(project, selection);
        if (fields.Count == 0 || FindDocument(project, question, ids) is not { } document) return null;
        var metadata = project.Metadata.Documents.GetValueOrDefault(document.Id);
        var file = project.Files.FirstOrDefault(f => f.Id == document.Id);
        var lines = new List<string>();
        if (fields.Contains("name") && (metadata?.Name ?? Path.GetFileName(document.RelativePath)) is { Length: > 0 } name)
            lines.Add($"Názov dokumentu: {name}.");
        if (fields.Contains("author") && metadata?.Author is { Length: > 0 } author)
            lines.Add($"Autor dokumentu: {author}.");
        if (fields.Contains("date"))
        {
            if (metadata?.RegisteredRaw is { Length: > 0 } registered) lines.Add($"Dátum zaevidovania: {registered}.");
            if (metadata?.CreatedRaw is { Length: > 0 } created) lines.Add($"Dátum vytvorenia: {created}.");
        }
        if (fields.Contains("type"))
        {
            var type = string.Join(", ", new[] { metadata?.DocumentType, metadata?.DocumentKind,
                metadata?.Format ?? file?.Extension }.Where(v => !string.IsNullOrWhiteSpace(v)));
            if (type.Length > 0) lines.Add($"Typ dokumentu: {type}.");
        }
        var passage = project.ReadDocument(document.Id).FirstOrDefault();
        if (lines.Count == 0 || passage is null) return null;
        var statements = lines.Select(line => new AskStatement(line, ["M1"])).ToArray();
        var coverage = new AskCoverage(project.Files.Count, project.Documents.Count, 0, 0,
            project.ScanIssues.Count == 0, project.PassageCount, 1, 1, 1, 0, false);
        return new AskResult(projectId, DateTime.UtcNow, question, "", false, "answered", "metadata",
            coverage, statements,
            [new AskSource("M1", passage, document.Sha256, true, file?.Reason, metadata)], 0,
            new AskPerformance(scanMilliseconds, 0, 0, 0, scanMilliseconds, []),
            ids is null ? null : [document]);
    }

    private static HashSet<string> Fields(string question)
    {
        var tokens = TxtProject.Tokenize(question ?? "").ToHashSet(StringComparer.Ordinal);
        var fields = new HashSet<string>(StringComparer.Ordinal);
        if (AuthorWords.Any(tokens.Contains)) fields.Add("author");
        if (DateWords.Any(tokens.Contains)) fields.Add("date");
        if (TypeWords.Any(tokens.Contains)) fields.Add("type");
        if (NameWords.Any(tokens.Contains)) fields.Add("name");
        return fields;
    }

    /// <summary>The only selected document, else the one prepared document a quoted name matches.</summary>
    private static ProjectDocument? FindDocument(TxtProject project, string question, HashSet<string>? ids)
    {
        var candidates = project.Documents.Where(d => ids is null || ids.Contains(d.Id)).ToArray();
        if (ids is { Count: 1 }) return candidates.SingleOrDefault();
        var quoted = System.Text.RegularExpressions.Regex.Matches(question, "[\"„“”'‚‘’](.+?)[\"„“”'‚‘’]")
            .Select(m => m.Groups[1].Value.Trim()).Where(q => q.Length > 0).ToArray();
        if (quoted.Length != 1) return null;
        var matches = candidates.Where(d =>
            string.Equals(Path.GetFileName(d.RelativePath), quoted[0], StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetFileNameWithoutExtension(d.RelativePath), quoted[0], StringComparison.OrdinalIgnoreCase)
            || string.Equals(project.Metadata.Documents.GetValueOrDefault(d.Id)?.Name, quoted[0], StringComparison.OrdinalIgnoreCase))
            .ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }
}
