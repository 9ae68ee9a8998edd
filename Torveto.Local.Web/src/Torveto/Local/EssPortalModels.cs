/*
 * Records returned by the export store; a document's Id is null when its original cannot be
 * opened.
 */
namespace Torveto.Local;

internal sealed record EssListDocument(string? Id,string Name,string? Author,string? Type,string? Format,string? Registered,string? FileName);
internal sealed record EssCaseDocuments(bool HasDocumentList,IReadOnlyList<EssListDocument>Documents);
internal sealed record EssProjectSource(EssCaseDocuments Export,TxtProject? Project);
