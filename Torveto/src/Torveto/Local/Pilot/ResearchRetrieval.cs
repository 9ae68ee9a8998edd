/*
 * Ranks source passages for a question by how many distinct question tokens each profiled fact
 * shares, keeping only facts whose quotes still match the source text exactly. Part-based profiles
 * reach passages through citations, while whole-document summaries give quotes in the raw full
 * text that are mapped onto passages by character overlap. Passages are located in
 * line-ending-normalized text, and NormalizedOffset converts raw offsets into that text, so both
 * sides of every overlap test use the same coordinates.
 */
namespace Torveto.Local.Pilot;

internal static class ResearchRetrieval
{
    internal static IReadOnlyList<SourcePassage> FindCandidatePassages(TxtProject project, string projectId,
        IReadOnlyList<SelectedDocument> selection, string question, int limit)
    {
        AskWorkflow.ValidateQuestion(question);
        if (limit is < 1 or > 20) throw new ArgumentOutOfRangeException(nameof(limit));
        var profiles = ResearchWorkflow.ReadProfiles(project, projectId, selection);
        var terms = TxtProject.Tokenize(question).ToHashSet(StringComparer.Ordinal);
        var candidates = new List<(SourcePassage passage, int score)>();
        foreach (var profile in profiles.Documents.Where(d => d.Status is "ready" or "partial" or "needs_review"))
        {
            // Skips profiles whose recorded hash matches no project document, so facts built from
            // a different version of a file are ignored.
            if (!project.Documents.Any(d => d.Id == profile.DocumentId && d.Sha256 == profile.SourceSha256)) continue;
            if (profile.Summary is not { } whole)
            {
                foreach (var fact in profile.Parts.SelectMany(part => part.Points))
                {
                    var score = Score(fact.Text);
                    if (score == 0) continue;
                    foreach (var citation in fact.Citations)
                    {
                        SourcePassage passage;
                        try { passage = project.GetPassage(citation.PassageId); }
                        catch (KeyNotFoundException) { continue; }
                        // The citation must belong to this document and its quote must appear
                        // verbatim at StartIndex; the length test keeps AsSpan in range, e.g. a
                        // 10-character passage and a 4-character quote allow StartIndex 0 to 6.
                        if (passage.DocumentId != profile.DocumentId || citation.StartIndex < 0 ||
                            citation.StartIndex > passage.Text.Length - citation.Quote.Length ||
                            !passage.Text.AsSpan(citation.StartIndex, citation.Quote.Length).SequenceEqual(citation.Quote.AsSpan())) continue;
                        candidates.Add((passage, score));
                    }
                }
                continue;
            }
            var matches = whole.Facts.Where(fact => fact is not null && !string.IsNullOrWhiteSpace(fact.Text))
                .Select(fact => (fact, score: Score(fact.Text))).Where(match => match.score > 0).ToArray();
            if (matches.Length != 0) AddWholeCandidates(project, profile.DocumentId, matches, candidates);
        }
        // Several facts can add the same passage, so ordering before DistinctBy keeps its highest
        // score, with path and start line breaking ties for a stable order.
        return candidates.OrderByDescending(item => item.score).ThenBy(item => item.passage.RelativePath, StringComparer.Ordinal)
            .ThenBy(item => item.passage.StartLine).Select(item => item.passage)
            .DistinctBy(passage => passage.Id).Take(limit).ToArray();

        // Each distinct token counts once, so repeating a word in a fact does not raise its score.
        int Score(string text) => TxtProject.Tokenize(text).Distinct(StringComparer.Ordinal).Count(terms.Contains);
    }

    private static void AddWholeCandidates(TxtProject project, string documentId,
        IReadOnlyList<(WholeResearchFact fact, int score)> matches, List<(SourcePassage, int)> candidates)
    {
        var text = project.ReadFullText(documentId);
        var normalizedText = NormalizeLineEndings(text);
        var passageLocations = LocatePassages(normalizedText, project.ReadDocument(documentId));
        foreach (var (fact, score) in matches)
        {
            if (string.IsNullOrWhiteSpace(fact.Quote)) continue;
            // Without a stored offset, the first exact occurrence of the quote is used.
            var start = fact.StartOffset ?? text.IndexOf(fact.Quote, StringComparison.Ordinal);
            if (start < 0 || start > text.Length - fact.Quote.Length || !text.AsSpan(start, fact.Quote.Length).SequenceEqual(fact.Quote.AsSpan())) continue;
            var end = start + fact.Quote.Length;
            var normalizedStart = NormalizedOffset(text, start);
            var normalizedEnd = NormalizedOffset(text, end);
            var firstLine = 1 + (fact.StartOffset is null ? text.AsSpan(0, start) : normalizedText.AsSpan(0, normalizedStart)).Count('\n');
            var lastLine = 1 + (fact.StartOffset is null ? text.AsSpan(0, end) : normalizedText.AsSpan(0, NormalizedOffset(text, end - 1))).Count('\n');
            // Facts whose recomputed line range differs from the recorded one are dropped.
            if (firstLine != fact.FirstLine || lastLine != fact.LastLine) continue;
            foreach (var passage in IntersectingPassages(passageLocations, normalizedStart, normalizedEnd))
                candidates.Add((passage, score));
        }
    }

    internal static string[] GetCitationPassageIds(string text, IReadOnlyList<SourcePassage> passages, int offset, int length)
        => GetCitationSpans(text, passages, offset, length).Select(s => s.PassageId).ToArray();

    internal static CitationSpan[] GetCitationSpans(string text, IReadOnlyList<SourcePassage> passages, int offset, int length)
    {
        // Length must be 1 to 1200 and the whole range must lie inside text; otherwise
        // ArgumentException is thrown.
        if (offset < 0 || length is < 1 or > 1200 || offset > text.Length - length) throw new ArgumentException("Neplatný rozsah citácie v pripravenom texte.");
        var normalizedText = NormalizeLineEndings(text);
        var positions = LocatePassages(normalizedText, passages);
        var start = NormalizedOffset(text, offset);
        var end = NormalizedOffset(text, offset + length);
        // The end > start test drops ranges that collapse after normalization, e.g. only the \r of
        // a \r\n pair; Start is relative to the passage, so a passage at 10–30 and a range 25–40
        // give Start 15, Length 5.
        return positions.Where(p => end > start && p.end > start && p.start < end)
            .Select(p => new CitationSpan(p.passage.Id, Math.Max(0, start - p.start), Math.Min(end, p.end) - Math.Max(start, p.start))).ToArray();
    }

    internal sealed record CitationSpan(string PassageId, int Start, int Length);

    private static List<(SourcePassage passage, int start, int end)> LocatePassages(string normalized,
        IReadOnlyList<SourcePassage> passages)
    {
        var locations = new List<(SourcePassage passage, int start, int end)>(passages.Count);
        var cursor = 0;
        foreach (var passage in passages)
        {
            // Each search starts after the previous match, so passages must appear in order and
            // without overlap; one passage not found returns an empty list, so no passage is
            // reported.
            var start = normalized.IndexOf(passage.Text, cursor, StringComparison.Ordinal);
            if (start < 0) return new List<(SourcePassage passage, int start, int end)>();
            cursor = start + passage.Text.Length;
            locations.Add((passage, start, cursor));
        }
        return locations;
    }

    private static IEnumerable<SourcePassage> IntersectingPassages(IEnumerable<(SourcePassage passage, int start, int end)> locations,
        int start, int end) => locations.Where(location => end > start && location.end > start && location.start < end)
            .Select(location => location.passage);

    /// <summary>
    /// CRLF is replaced before lone CR, otherwise each CRLF would become two newlines; the result
    /// is one character shorter per CRLF.
    /// </summary>
    private static string NormalizeLineEndings(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');

    private static int NormalizedOffset(string text, int offset)
    {
        var result = offset;
        // Subtracts one for each CRLF whose \r lies before offset, since that pair shrinks to one
        // \n; e.g. in "a\r\nb" offset 3 maps to 2.
        for (var index = text.IndexOf('\r'); index >= 0 && index < offset; index = text.IndexOf('\r', index + 1))
            if (index + 1 < text.Length && text[index + 1] == '\n') result--;
        return result;
    }
}
