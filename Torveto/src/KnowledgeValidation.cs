/// <summary>
/// A passage carries a review status and facts, and each fact's citations quote passage text from a
/// start index.
/// </summary>
internal sealed record KnowledgeCitation(string PassageId, int StartIndex, string Quote);

internal sealed record KnowledgeFact(string Text, IReadOnlyList<KnowledgeCitation> Citations);

internal sealed record KnowledgePassage(
    string PassageId,
    string Status,
    IReadOnlyList<KnowledgeFact> Facts,
    IReadOnlyList<KnowledgeFact>? ReviewCandidates = null);
