/*
 * The document catalog a cloud question may carry: each prepared document with its reference,
 * display name, size, line count and an optional summary with a few quoted facts, together with
 * the user's own facts and the number of documents the catalog was chosen from.
 */
namespace Torveto.Local.Online;

/// <summary>
/// Documents are listed in priority order; TotalDocuments counts every document considered, so it
/// may exceed the number of catalog entries.
/// </summary>
public sealed record LocalCloudAnswerContext(
    LocalCloudAnswerDocument[] Documents,
    string[] UserFacts,
    int TotalDocuments);

/// <summary>
/// One catalog entry; the cloud may ask for the full text of an entry by its Reference.
/// </summary>
public sealed record LocalCloudAnswerDocument(
    LocalCloudAnswerDocumentRef Reference,
    string Name,
    int TextBytes,
    int LineCount,
    string? Summary,
    LocalCloudAnswerFact[] Facts);
