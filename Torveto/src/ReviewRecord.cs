/// <summary>
/// Records who reviewed a proposed fact and what they did, and ReviewRecord ties one proposal to
/// its source document and its list of actions.
/// </summary>
internal sealed record ReviewActor(string Kind, string? UserId);

internal sealed record ReviewAction(
    string Id,
    DateTime CreatedUtc,
    string Action,
    string? ReviewedText,
    ReviewActor Actor);

internal sealed record ReviewRecord(
    string ProposalId,
    string ProjectId,
    string DocumentId,
    string RelativePath,
    string SourceSha256,
    string Model,
    string Kind,
    KnowledgeFact Proposal,
    IReadOnlyList<ReviewAction> Actions);
