/// <summary>
/// Quoted text taken from a source passage, along with its start index.
/// </summary>
internal sealed record ResponseCitation(SourcePassage Passage, string Quote, int StartIndex);
