/*
 * Immutable records carry research runs, with passage ids, accepted points and a rejected count,
 * and findings whose quoted citations point into a document and are later resolved against a
 * project and its documents.
 */
using System.Security.Cryptography;
internal sealed record ResearchPart(string Id,string Mode,string Model,DateTime CreatedUtc,string Status,IReadOnlyList<string> PassageIds,IReadOnlyList<KnowledgeFact> Points,int RejectedPoints);
/// <summary>
/// Every position field defaults to null, so a citation can be built from its quote alone.
/// </summary>
internal sealed record ResearchFindingCitationReference(string Quote,int? StartOffset=null,string? PassageId=null,int? StartIndex=null);
internal sealed record ResearchFindingReference(string DocumentId,string SourceSha256,string PreparedTextSha256,string Text,ResearchFindingCitationReference Citation,string? PartId=null);
internal sealed record ResolvedResearchFinding(TxtProject Project,ProjectDocument Document,string Text,string PreparedTextSha256,ResearchChatCitation Citation,IReadOnlyList<ResearchChatCitation> Citations);
