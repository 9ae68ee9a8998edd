/*
 * Immutable positional records describe accounts, cases and documents, and the list records wrap
 * them with refresh metadata that defaults to null or false when omitted.
 */
namespace Torveto.Local.Web.Models;

internal sealed record EssLocalAccount(long Id, string Name);

internal sealed record EssLocalCase(long Id, string Number, string Subject, string CourtCode, string CourtName, string Filed, string Folder, long? DocumentCount = null);

internal sealed record EssLocalDocument(string Id, string Name, string Author, string Registered, string Format, string Type, long? Size, string FileName, bool Downloadable = true);

/// <summary>
/// Record equality compares Documents by list reference rather than by contents, so lists with
/// equal items still differ.
/// </summary>
internal sealed record EssLocalDocumentList(string Folder, IReadOnlyList<EssLocalDocument> Documents, DateTimeOffset? UpdatedUtc = null, bool HasDocumentList = false, bool FirstPageAvailable = false);

internal sealed record EssLocalCaseList(IReadOnlyList<EssLocalCase> Cases, DateTimeOffset? UpdatedUtc = null, bool FirstPageAvailable = false);
