/// <summary>
/// Immutable records that nest: candidates go into point diagnostics, a gap plus two sets of
/// diagnostics form the retry record, and a ResponsePoint holds all of these.
/// </summary>
internal sealed record ResponseCandidate(string PassageId, string RelativePath, int StartLine, int EndLine, IReadOnlyList<string> ExcerptIds);

internal sealed record ResponsePointDiagnostics(ResponsePointOutcome Outcome, IReadOnlyList<ResponseCandidate> Candidates, IReadOnlyList<string> SelectedExcerptIds);

internal sealed record EvidenceGap(string MissingFact, string NeededEvidence, string SearchQuery);

/// <summary>
/// UsedSecond says which of First or Second applies; both are kept either way.
/// </summary>
internal sealed record ResponseRetryDiagnostics(EvidenceGap Gap, ResponsePointDiagnostics First, ResponsePointDiagnostics Second, bool UsedSecond);

/// <summary>
/// Only the first four parameters are required; the optional ones default to null.
/// </summary>
internal sealed record ResponsePoint(ResponseCitation Opponent, string DraftText, IReadOnlyList<ResponseCitation> Evidence, string FollowUp, string? Observation = null, ResponsePointDiagnostics? Diagnostics = null, EvidenceGap? Gap = null, ResponseRetryDiagnostics? Retry = null);
