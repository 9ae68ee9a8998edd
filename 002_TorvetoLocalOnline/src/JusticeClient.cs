/*
 * Defines immutable records for a portal user, a court case with an optional document count, and a
 * case document with an optional size.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace Torveto.Local.Online;

public sealed record JusticeUser(long Id, string Name);
public sealed record JusticeCase(long Id, string Number, string Subject, string CourtCode, string CourtName, string Filed, long? DocumentCount = null);
public sealed record JusticeDocument(string DownloadId, long CaseId, string Name, string Author, string Registered, string Format, string Type, string Kind, long? Size);
