/*
 * Immutable records carry research runs, with passage ids, accepted points and a rejected count,
 * and findings whose quoted citations point into a document and are later resolved against a
 * project and its documents.
 */
using System.Security.Cryptography;
internal sealed partial record ResearchPart(string Id,string Mode,string Model,DateTime CreatedUtc,string Status,IReadOnlyList<string> PassageIds,IReadOnlyList<KnowledgeFact> Points,int RejectedPoints);
/// <summary>
/// Every position field defaults to null, so a citation can be built from its quote alone.
/// </summary>
internal sealed record ResearchFindingCitationReference(string Quote,int? StartOffset=null,string? PassageId=null,int? StartIndex=null);
internal sealed record ResearchFindingReference(string DocumentId,string SourceSha256,string PreparedTextSha256,string Text,ResearchFindingCitationReference Citation,string? PartId=null);
internal sealed record ResolvedResearchFinding(TxtProject Project,ProjectDocument Document,string Text,string PreparedTextSha256,ResearchChatCitation Citation,IReadOnlyList<ResearchChatCitation> Citations);
/// <summary>The reviewed points the model gave for one part, with the mode, model and passages they came from.</summary>
internal sealed record PartExtraction(string Model,string Mode,IReadOnlyList<string> PassageIds,IReadOnlyList<KnowledgeFact> Points,int Rejected);
/// <summary>
/// A part of the passage build: its document, id, span and extraction (null when the attempt gave none); the
/// part is ready only with points and no rejected point.
/// </summary>
internal sealed partial record ResearchPart
{
    internal ResearchPart(string documentId,string id,int startOffset,int endOffset,PartExtraction? extraction,int attemptCount,DateTimeOffset createdUtc)
        : this(id,extraction?.Mode??"",extraction?.Model??"",createdUtc.UtcDateTime,extraction is {Points.Count:>0,Rejected:0}?"ready":"needs_review",extraction?.PassageIds??[],extraction?.Points??[],Math.Min(3,extraction?.Rejected??0)) { }
}
