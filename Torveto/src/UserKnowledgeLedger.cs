/*
 * Immutable records describe user-entered facts: a link pins each fact to a quoted passage,
 * revisions record every change with its actor, and a view pairs the current state with the full
 * history; null offsets are left out of the JSON.
 */
using System.Text.Json.Serialization;

internal sealed record UserKnowledgeActor(string Kind, Guid? UserId);

internal sealed record UserKnowledgeLink(
    string DocumentId,
    string SourceSha256,
    string PassageId,
    int StartIndex,
    string Quote,
    string Relation,
    string? RelativePath = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? StartOffset = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PreparedTextSha256 = null);

internal sealed record UserKnowledgeRevision(
    int Revision,
    DateTime CreatedUtc,
    string Action,
    string Text,
    bool Archived,
    UserKnowledgeActor Actor,
    UserKnowledgeLink? Link);

internal sealed record UserKnowledgeFactView(
    string Id,
    int Revision,
    string CurrentText,
    bool Archived,
    DateTime CreatedUtc,
    DateTime UpdatedUtc,
    UserKnowledgeActor Actor,
    UserKnowledgeLink? Link,
    bool SourceCurrent,
    IReadOnlyList<UserKnowledgeRevision> History)
{
    /// <summary>
    /// GroupId sits outside the positional parameters, so it is set only through an object
    /// initializer or a with-expression.
    /// </summary>
    public string? GroupId { get; init; }
}
