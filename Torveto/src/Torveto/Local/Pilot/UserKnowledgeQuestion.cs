/*
 * Checks a user's pick of saved notes against the current note list, turns each into a snapshot,
 * then collects the source passages those notes cite. Resolve produces the AskUserFact array that
 * RequireLinkedPassages consumes, so callers run them in that order.
 */
namespace Torveto.Local.Pilot;

internal sealed record UserKnowledgeAskFact(string Id, int Revision);

internal sealed record UserKnowledgeAskSelection(UserKnowledgeAskFact[] Facts);

internal static class UserKnowledgeQuestion
{
    internal const int MaxFacts = 8;

    internal static AskUserFact[] Resolve(IReadOnlyList<UserKnowledgeFactView> facts, UserKnowledgeAskSelection selection)
    {
        UserKnowledgeAskFact[] selected = selection.Facts;
        // The length check of 34 is the "u-" prefix plus 32 hex digits. Any null entry,
        // non-positive revision or repeated id (compared ordinally) rejects the whole pick.
        if (selected is not { Length: >= 2 and <= MaxFacts }
            || selected.Any(f => f is null || f.Revision <= 0 || f.Id?.Length != 34 || !IsFactId(f.Id))
            || selected.Select(f => f.Id).Distinct(StringComparer.Ordinal).Count() != selected.Length)
            throw new ArgumentException($"Označ 2 až {MaxFacts} rôznych vlastných poznatkov s platnou revíziou.");
        // ToDictionary throws if the project list holds two notes with the same id.
        var byId = facts.ToDictionary(f => f.Id, StringComparer.Ordinal);
        // The revision must match exactly, so a note edited after the user picked it fails the
        // whole selection.
        return [..selected.Select(fact => byId.TryGetValue(fact.Id, out var current) && !current.Archived && current.Revision == fact.Revision
            ? UserKnowledgeContext.Snapshot(current)
            : throw new InvalidOperationException("Označený poznatok sa zmenil, je archivovaný alebo mimo rozsahu. Obnov Poznatky projektu a označ ich znova."))];
    }

    internal static SourcePassage[] RequireLinkedPassages(TxtProject project, IReadOnlyList<AskUserFact> facts, HashSet<string>? included = null)
    {
        // A null scope skips this check entirely.
        if (included is not null && facts.Any(f => f.Link is { } l && !included.Contains(l.DocumentId)))
            throw new ArgumentException("Označený poznatok odkazuje na dokument mimo zvoleného rozsahu.");
        return [
            ..facts.Where(f => f.Link is not null && f.SourceCurrent)
                .SelectMany(f => UserKnowledgeContext.LinkedPassages(project, f)
                    ?? throw new InvalidOperationException("Citácia označeného poznatku sa zmenila. Obnov Poznatky projektu a zopakuj výber."))
                .DistinctBy(p => p.Id, StringComparer.Ordinal)
        ];
    }

    /// <summary>
    /// Format "N" accepts only 32 hex digits without hyphens.
    /// </summary>
    private static bool IsFactId(string id) => id.StartsWith("u-", StringComparison.Ordinal)
        && Guid.TryParseExact(id.AsSpan(2), "N", out var value) && value != Guid.Empty;
}
