/// <summary>
/// Picks up to limit documents whose metadata shares words with the question and returns one
/// passage from each. Only question tokens of four or more characters count. A metadata entry is
/// kept only if its id is among the project documents and, when included is non-null, in that set.
/// Its score is the number of distinct query tokens found in its name, author, document type and
/// kind joined by spaces; three query tokens with two found scores 2. Zero scores are dropped and
/// ties go to ordinal id order. Each pick takes its top Search hit, else its first ReadDocument
/// passage, else is skipped.
/// </summary>
internal static class EssMetadataRetrieval
{
    internal static IReadOnlyList<SourcePassage> Find(
        TxtProject project,
        string question,
        IReadOnlySet<string>? included,
        int limit)
    {
        if (limit <= 0 || project.Metadata.Documents.Count == 0)
        {
            return [];
        }

        var query = TxtProject.Tokenize(question)
            .Where(t => t.Length >= 4)
            .ToHashSet(StringComparer.Ordinal);
        if (query.Count == 0)
        {
            return [];
        }

        var prepared = project.Documents.Select(d => d.Id)
            .ToHashSet(StringComparer.Ordinal);
        var selected = project.Metadata.Documents.Values
            .Where(m => prepared.Contains(m.DocumentId)
                && (included is null || included.Contains(m.DocumentId)))
            .Select(m => (Metadata: m, Score: TxtProject.Tokenize(string.Join(
                    ' ',
                    m.Name,
                    m.Author,
                    m.DocumentType,
                    m.DocumentKind))
                .Where(query.Contains).Distinct(StringComparer.Ordinal).Count()))
            .Where(item => item.Score > 0)
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.Metadata.DocumentId, StringComparer.Ordinal)
            .Take(limit);
        var passages = new List<SourcePassage>();
        foreach (var item in selected)
        {
            var id = item.Metadata.DocumentId;
            var passage = project.Search(
                    question,
                    1,
                    null,
                    new HashSet<string>(StringComparer.Ordinal) { id },
                    false,
                    false)
                    .FirstOrDefault()
                ?? project.ReadDocument(id).FirstOrDefault();
            if (passage is not null)
            {
                passages.Add(passage);
            }
        }

        return passages;
    }
}
