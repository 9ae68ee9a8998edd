using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace Torveto.Local.Pilot;

// Strict, persisted model response contract. Every source and constructed citation must verify again before an
// answer is displayed: model answers, never authority, and never an unverified source.
internal sealed record AskStatement(string Text, IReadOnlyList<string> SourceIds, IReadOnlyList<AskEvidence>? Evidence = null);

// Visible source entry. Content-addressed IDs keep repeated selections stable while remaining tied to an unchanged
// prepared source. The optional SHA-256 preserves an original document version in history without changing live verification.
internal sealed record AskSource(string Id, SourcePassage Passage, string Sha256, bool Cited, string? Warning = null, EssDocumentMetadata? EssMetadata = null, AskUserFact? UserFact = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PreparedTextSha256 = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? PreparedOffset = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? DocumentOnly = null);

// Bounded chronology of one conversation. Current-state retrieval deliberately does not rank old examples of a legal
// form above the present source; an explicit historical request can open the archive.
internal sealed record ConversationTurn(string User, string Assistant);

// Exact local review coverage that is never a model claim. Selection is deterministic over physical passages, while
// SelectionLimited marks a real cut rather than an automatic sampling tier.
internal sealed record AskCoverage(int RegisteredFiles, int PreparedDocuments, int PendingExtraction, int FailedFiles, bool ScanComplete, int TotalPassages, int CandidatePassages, int SuppliedPassages, int SuppliedDocuments, int PromptBytes, bool SelectionLimited);
