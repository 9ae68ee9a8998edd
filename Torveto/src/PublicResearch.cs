/// <summary>
/// Research note on one topic, together with the URLs it draws from.
/// </summary>
internal sealed record PublicResearch(string TopicId, string Note, IReadOnlyList<string> SourceUrls);
