/*
 * Narrows recorded facts to the chosen documents, ranks them against a question, and returns them
 * as fixed snapshots. Facts are scored by how many distinct terms they share with the question and
 * the user's earlier turns. ScopeKey hashes the document scope together with each fact's id,
 * revision and source-current flag, so changing any of those changes the key. LinkedPassages then
 * fetches source text only for facts whose link is still current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Torveto.Local.Pilot;

internal sealed record UserKnowledgeView(
    string ProjectId,
    IReadOnlyList<UserKnowledgeFactView> Facts)
{
    public IReadOnlyList<UserKnowledgeGroup> Groups { get; init; } = [];

    public string GroupsRevision { get; init; } = Guid.Empty.ToString("N");
}

internal sealed record UserKnowledgeRevisionView(
    string FactId,
    int CurrentRevision,
    UserKnowledgeRevision Revision,
    bool SourceCurrent);

internal sealed record UserKnowledgeGroup(string Id, string Name);

internal sealed record UserKnowledgeGroupChange(
    string Operation,
    string ExpectedRevision,
    string? GroupId = null,
    string? Name = null,
    string[]? FactIds = null);

internal sealed record AskUserFact(
    string Id,
    int Revision,
    string Text,
    UserKnowledgeActor Actor,
    UserKnowledgeLink? Link,
    bool SourceCurrent);

internal static class UserKnowledgeContext
{
    /// <summary>
    /// Common short words are dropped from both sides before matching, so they never add to a
    /// score.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "je", "sa", "na", "do", "od", "to", "ma", "su", "co", "ako", "pre", "pri", "ze",
        "podla", "bol", "bola", "boli", "som", "sme", "ake", "aky", "aka"
    };

    internal static IReadOnlyList<UserKnowledgeFactView> InScope(UserKnowledgeView view, IReadOnlyList<SelectedDocument>? selected)
    {
        // A null selection means no document filter. Archived facts are always dropped, and facts
        // without a link are always kept.
        var ids = selected?.Select(d => d.Id).ToHashSet(StringComparer.Ordinal);
        return view.Facts
            .Where(f => !f.Archived && (f.Link is null || ids is null || ids.Contains(f.Link.DocumentId)))
            .ToArray();
    }

    internal static IReadOnlyList<AskUserFact> Select(
        IReadOnlyList<UserKnowledgeFactView> facts,
        string question,
        IReadOnlyList<ConversationTurn> conversation)
    {
        // A null conversation is treated as empty, and only the user side of each turn joins the
        // query.
        var query = Terms(question + " " + string.Join(" ", (conversation ?? []).Select(t => t.User)));
        // The score counts the fact's distinct terms that also appear in the query, so a fact
        // sharing 3 words scores 3. Facts scoring 0 are left out. Ties go to the newer update and
        // then to the ordinal Id, which keeps the order stable.
        return facts
            .Select(f => new
            {
                Fact = f,
                Score = Terms(
                        f.CurrentText + " " + f.Link?.Quote + " " + f.Link?.RelativePath)
                    .Count(query.Contains)
            })
            .Where(item => item.Score > 0)
            .OrderByDescending(item => item.Score)
            .ThenByDescending(item => item.Fact.UpdatedUtc)
            .ThenBy(item => item.Fact.Id, StringComparer.Ordinal)
            .Select(item => Snapshot(item.Fact))
            .ToArray();
    }

    internal static AskUserFact Snapshot(UserKnowledgeFactView fact)
        => new(
            fact.Id,
            fact.Revision,
            fact.CurrentText,
            fact.Actor,
            fact.Link,
            fact.SourceCurrent);

    internal static string ScopeKey(string documentScope, IReadOnlyList<UserKnowledgeFactView> facts)
    {
        // With no facts the key is the plain scope, unhashed.
        if (facts.Count == 0) return documentScope;
        // Sorting by Id makes the key independent of input order. For example, fact a at revision
        // 2 with a current source contributes "a:2:True".
        var inputs = string.Join("|", facts
            .OrderBy(f => f.Id, StringComparer.Ordinal)
            .Select(f => $"{f.Id}:{f.Revision}:{f.SourceCurrent}"));
        var raw = Encoding.UTF8.GetBytes("user-facts-v1:" + documentScope + ":" + inputs);
        // The result is 64 lowercase hex characters.
        return Convert.ToHexStringLower(SHA256.HashData(raw));
    }

    internal static IEnumerable<SourcePassage> LinkedPassages(TxtProject project, IEnumerable<AskUserFact> facts)
        => facts.SelectMany(fact => LinkedPassages(project, fact) ?? []);

    internal static IReadOnlyList<SourcePassage>? LinkedPassages(TxtProject project, AskUserFact fact)
    {
        // Null means there are no passages, either because the fact has no link or because its
        // source is no longer current.
        if (!fact.SourceCurrent || fact.Link is null) return null;
        return UserKnowledge.CurrentLinkedPassages(fact.Link, project, true);
    }

    private static HashSet<string> Terms(string text)
        => TxtProject.Tokenize(text)
            .Where(word => word.Length >= 2 && !StopWords.Contains(word))
            .ToHashSet(StringComparer.Ordinal);
}
