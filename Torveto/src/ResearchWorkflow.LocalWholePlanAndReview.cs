/*
 * Builds a research plan for a local model and checks the facts the model returns. LoadLocalWhole
 * sorts each selected document into one of four cases: a saved result to reuse, one whole-document
 * call, sections plus a synthesis step (reusing section checkpoints whose layout matches), or too
 * large. It then folds every case into a fingerprinted ResearchPlan with call and token estimates.
 * ReviewLocalWholeAsync keeps only facts that can be pinned to a unique span of the source text.
 * It sends them through AnswerSupportReview in grouped excerpts and stores the accepted quotes
 * with document-level line numbers and offsets. ReadChatEvidence collects verified findings for a
 * document selection and raises at most one warning.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using RtfPipe;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
internal static partial class ResearchWorkflow
{
    /// <summary>
    /// Returns the plan together with the working state that execution needs: the units to run, the
    /// section layout per document and the reusable section checkpoints. A document either lands in
    /// exactly one plan entry with no units (complete or too large), or in one entry with its
    /// pending units.
    /// </summary>
    private static LocalWholeSnapshot LoadLocalWhole(
        ProjectPaths paths, IReadOnlyList<SelectedDocument>? selection,
        OllamaResearchContext context, bool retry, CancellationToken ct)
    {
        ValidateModel(context.ModelName);
        var memory = ProjectMemory.OpenPreparedForValidation(paths, out var project, ct);
        var filesById = project.Files.ToDictionary(
            static value => value.Id, StringComparer.Ordinal);
        var documents = WholeDocuments(project, memory.ProjectId, selection,
            filesById, ct);
        var units = new List<LocalWholeUnit>();
        var plans = new List<ResearchPlanDocument>();
        var sectionsByDocument = new Dictionary<string, LocalResearchSection[]>(StringComparer.Ordinal);
        var sectionCheckpoints = new Dictionary<string, LocalSectionCheckpoint>(StringComparer.Ordinal);
        foreach (var document in documents)
        {
            ct.ThrowIfCancellationRequested();
            var existingWhole = IsLocalWholeSummary(document.Saved);
            var existingStatus = existingWhole
                ? SummaryStatus(document.Saved!) : "missing";
            // A complete saved result is reported as done without any new units. Its pass count is
            // its synthesized sections plus one, so 3 sections give 4 of 4 passes.
            if (IsLocalWholeComplete(document.Saved, retry))
            {
                var analysisUnits = LocalSynthesizedSectionCount(document.Saved);
                var savedPasses = analysisUnits + 1;
                plans.Add(new ResearchPlanDocument(
                    document.Document.Id,
                    document.Document.RelativePath,
                    existingStatus,
                    analysisUnits > 0 ? LocalSectionSynthesisMode : "whole_document",
                    savedPasses, savedPasses, null));
                continue;
            }
            // The revision hash changes whenever the prompt version, project, document, source
            // hash, prepared text or model context changes, so stale unit ids cannot collide with
            // new ones.
            var revision = Hash($"{LocalWholePromptVersion}\n{memory.ProjectId}\n" +
                                $"{document.Document.Id}\n{document.Document.Sha256}\n" +
                                $"{document.PreparedHash}\n{context.Fingerprint}");
            // A cheap byte check comes first, and only then is the full prompt, input and output
            // schema measured against the context.
            var input = context.FitsTextBytes(document.TextBytes)
                ? WholeInput([document]) : null;
            if (input is not null && context.Fits(LocalWholeInstructions, input,
                "{\"type\":\"object\",\"additionalProperties\":false,\"required\":[\"documents\"],\"properties\":{\n  \"documents\":{\"type\":\"array\",\"maxItems\":4,\"items\":{\"type\":\"object\",\"additionalProperties\":false,\n    \"required\":[\"id\",\"subject\",\"summary\",\"facts\"],\"properties\":{\n      \"id\":{\"type\":\"string\"},\"subject\":{\"type\":\"string\"},\"summary\":{\"type\":\"string\"},\n      \"facts\":{\"type\":\"array\",\"maxItems\":12,\"items\":{\"type\":\"object\",\"additionalProperties\":false,\n        \"required\":[\"text\",\"quote\"],\"properties\":{\"text\":{\"type\":\"string\"},\"quote\":{\"type\":\"string\"}}}}\n    }}}\n}}"))
            {
                // The unit id mixes in the saved summary's creation ticks, so each new save of the
                // document produces a different whole-document unit id.
                units.Add(new LocalWholeUnit(document, MakeLocalResearchUnit(
                    Hash($"{revision}\nwhole\n{document.Saved?.Summary.CreatedUtc.Ticks}"),
                    "whole_document", document, input, context, null), null));
                plans.Add(new ResearchPlanDocument(document.Document.Id,
                    document.Document.RelativePath, existingStatus,
                    "whole_document", 1, existingWhole ? 1 : 0, null));
                continue;
            }
            // Sectioning is attempted only when a synthesis pass itself fits the context. If it
            // does not fit, or no sections come back, the document is marked too large.
            var sections = FitsLocalSynthesis(context) ? PlanLocalSections(document, context, revision, ct)
                                : Array.Empty<LocalResearchSection>();
            if (sections.Length == 0)
            {
                plans.Add(new ResearchPlanDocument(
                    document.Document.Id,
                    document.Document.RelativePath,
                    "too_large", LocalSectionSynthesisMode, 0, 0,
                    "Kontext lokálneho modelu je príliš malý na spracovanie sekcií a vytvorenie súhrnu."));
                continue;
            }
            sectionsByDocument.Add(document.Document.Id, sections);
            var expectedLayoutId = LocalSectionLayoutId(
                LocalSectionRevision(memory.ProjectId, document.Document, document.PreparedHash),
                sections);
            var reusableForPlan = 0;
            foreach (var section in sections)
            {
                ct.ThrowIfCancellationRequested();
                var checkpoint = LoadLocalSectionCheckpoint(
                    paths, memory.ProjectId, document, section);
                // A stored checkpoint built for a different section layout is treated as an error,
                // not silently rerun, because its offsets would not match the current sections.
                if (checkpoint is not null && checkpoint.LayoutId != expectedLayoutId)
                    throw new IOException("Uložená sekcia nepatrí do plánu lokálneho rešeršu.");
                if (checkpoint is not null && ReuseLocalSection(checkpoint, retry))
                {
                    sectionCheckpoints.Add(section.Id, checkpoint);
                    reusableForPlan++;
                    continue;
                }
                var sectionInput = LocalSectionInput(document, section);
                units.Add(new LocalWholeUnit(document, MakeLocalResearchUnit(
                    section.Id, "section", document, sectionInput, context, section),
                    section));
            }
            // The synthesis id depends on the layout id, so any change to how the document was
            // split yields a new synthesis unit.
            var synthesisRevision = Hash($"{revision}\nsynthesis\n{expectedLayoutId}");
            // The synthesis unit carries 0 and the context size minus the output reserve as its
            // token figures.
            units.Add(new LocalWholeUnit(document, new ResearchPlanUnit(
                synthesisRevision, "synthesis", [document.Document.Id],
                0, context.ContextTokens - context.OutputTokens, null, null), null));
            // If any section was reused, the document reports partial. Total passes are the
            // section count plus one for synthesis.
            plans.Add(new ResearchPlanDocument(
                document.Document.Id,
                document.Document.RelativePath,
                reusableForPlan > 0 ? "partial" : existingStatus,
                LocalSectionSynthesisMode,
                sections.Length + 1, reusableForPlan, null));
        }
        var plannedUnits = units.Select(static value => value.Unit).ToArray();
        // The fingerprint covers versions, inputs, saved times, checkpoint save times and the
        // planned units. Checkpoints are sorted by id so that dictionary order cannot change the
        // hash.
        var planFingerprint = Hash(JsonSerializer.Serialize(new
        {
            version = LocalSectionLayoutVersion,
            reviewVersion = 3,
            memory.ProjectId,
            allDocuments = selection is null,
            retry,
            context.Fingerprint,
            documents = documents.Select(static value => new
            {
                id = value.Document.Id,
                sha = value.Document.Sha256,
                prepared = value.PreparedHash,
                saved = value.Saved?.Summary.CreatedUtc
            }),
            checkpoints = sectionCheckpoints
                .OrderBy(static value => value.Key, StringComparer.Ordinal)
                .Select(static value => new { unit = value.Key, saved = value.Value.SavedUtc }),
            planUnits = plannedUnits
        }, WholeWireJson));
        var wholeCount = plannedUnits.Count(static unit => unit.Kind == "whole_document");
        var sectionCount = plannedUnits.Count(static unit => unit.Kind == "section");
        // Example: 2 whole units and 3 section units give (2 + 3) × 12 × 2 = 120. The checked
        // context makes overflow throw instead of wrapping.
        var pendingSectionCount = checked((wholeCount + sectionCount) * 12 * 2);
        // Counts whole and pending section units plus every section of every sectioned document.
        // One whole document and a 4-section document with 1 reused section give 1 + 3 + 4 = 8.
        var realModelCalls = checked(wholeCount + sectionCount + sectionsByDocument.Values.Sum(static value => value.Length));
        // Chooses the per-call prompt reserve used in the output estimate: WholePromptReserve for
        // models named gpt-oss:, otherwise 2048.
        var promptReserve = context.ModelName.StartsWith("gpt-oss:", StringComparison.OrdinalIgnoreCase)
            ? WholePromptReserve : 2048;
        // Example for the output-token figure: 8 calls with OutputTokens 4096 and 120 pending at a
        // 2048 reserve give 32768 + 245760 = 278528.
        var plan = new ResearchPlan(
            planFingerprint, memory.ProjectId, context.ModelName, documents.Length,
            plans.Count(static item => item.Status == "ready"),
            units.Select(static value => value.Document.Document.Id).Distinct(StringComparer.Ordinal).Count(),
            documents.Count(value => IsInputSizeError(
                value.Saved?.Summary.ErrorMessage,
                context.ModelName.StartsWith("gpt-oss:", StringComparison.OrdinalIgnoreCase)
                    ? "whole_attempts"
                    : "prepared_chunk_size")), 0,
            wholeCount, sectionCount, units.Count, 0, pendingSectionCount,
            plannedUnits.Sum(static unit => unit.EstimatedInputTokens),
            0,
            (long)pendingSectionCount * Tokens(13800),
            (long)realModelCalls * context.OutputTokens + (long)pendingSectionCount * promptReserve,
            "Odhad zahŕňa spracovanie textu a kontrolu citácií. Pri nadlimitnom dokumente sa výsledky sekcií spoja do jedného profilu. Počet volaní syntézy závisí od počtu overených zistení.",
            plans,
            plannedUnits, realModelCalls,
            documents.Sum(static value => (long)value.TextBytes),
            documents.Sum(static value => (long)value.TextBytes),
            units.Where(static value => value.Unit.Kind == "section")
                 .Sum(static value => (long)value.Unit.EstimatedOutputTokens),
            null,
            new ResearchLocalContext(context.ContextTokens, context.OutputTokens),
            sectionsByDocument.Count);
        return new LocalWholeSnapshot(plan, documents, units, sectionsByDocument, sectionCheckpoints);
    }
    /// <summary>
    /// Accepts summaries from the current whole-document prompt version as well as section-based
    /// summaries.
    /// </summary>
    private static bool IsLocalWholeSummary(WholeStoredSummary? saved) =>
        saved?.Summary.PromptVersion == LocalWholePromptVersion
            || IsLocalSectionSummary(saved);
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this reads as: local summary AND (ready OR (not
    /// retrying AND review version 3)). A retry therefore reruns everything that is not ready.
    /// </summary>
    private static bool IsLocalWholeComplete(WholeStoredSummary? saved, bool retry) =>
        IsLocalWholeSummary(saved) && (SummaryStatus(saved!) == "ready"
        || !retry && (saved!.Summary.EvidenceReviewVersion ?? 0) == 3);
    /// <summary>
    /// When a section is given, matching runs on that section's substring. Results are shifted back
    /// by the section's offset and first line, so stored positions refer to the whole document.
    /// </summary>
    private static async Task<WholeResearchSummary> ReviewLocalWholeAsync(
        JsonElement output, WholeDocument document, ILocalModel model,
        OllamaResearchContext context, CancellationToken ct,
        LocalResearchSection? section = null)
    {
        var (subject, overview, facts) = ReadLocalWholeOutput(output);
        var baseOffset = section?.Offset ?? 0;
        // FirstLine is 1-based, so subtracting one lets section-relative line numbers from
        // PreparedLineAt be added directly.
        var baseLine = (section?.FirstLine ?? 1) - 1;
        var text = section is null
            ? document.Text
            : document.Text.Substring(section.Offset, section.Length);
        var candidates = new List<LocalReviewCandidate>();
        foreach (var (statement, quote) in facts)
        {
            ct.ThrowIfCancellationRequested();
            var matched = quote;
            // The quote must occur exactly once in the text, so a repeated phrase cannot be pinned
            // to one place.
            var offset = UniqueQuoteOffset(text, matched);
            if (offset < 0)
            {
                // As a fallback, the statement text itself is accepted only if it appears once and
                // fills whole lines, meaning it is bounded by line breaks or the text edges.
                offset = UniqueQuoteOffset(text, statement);
                if (offset < 0 || offset > 0 && text[offset - 1] is not '\n' and not '\r'
                    || offset + statement.Length < text.Length
                        && text[offset + statement.Length] is not '\n' and not '\r')
                {
                    continue;
                }
                matched = statement;
            }
            var end = offset + matched.Length;
            var windowStart = Math.Max(0, offset - ReviewSurroundingCharacters);
            var windowEnd = Math.Min(text.Length, end + ReviewSurroundingCharacters);
            // Widens the window by one character where its edge would land between a high and a
            // low surrogate, so the excerpt never splits a surrogate pair.
            if (windowStart > 0 && char.IsLowSurrogate(text[windowStart]))
                windowStart--;
            if (windowEnd < text.Length && char.IsLowSurrogate(text[windowEnd]))
                windowEnd++;
            candidates.Add(new LocalReviewCandidate(
                statement, offset, end, windowStart, windowEnd));
        }
        // Duplicate statements are dropped so that each group holds at most one candidate per
        // text, which the Single lookups below depend on.
        var ordered = candidates
            .DistinctBy(static candidate => candidate.Statement, StringComparer.Ordinal)
            .OrderBy(static candidate => candidate.WindowStart)
            .ToArray();
        var accepted = new List<WholeResearchFact>();
        for (var index = 0; index < ordered.Length;)
        {
            ct.ThrowIfCancellationRequested();
            var groupStart = index;
            var excerptStart = ordered[index].WindowStart;
            var excerptEnd = ordered[index++].WindowEnd;
            // Merges the following windows while they overlap the current excerpt and the combined
            // span stays at most 1680 characters. Windows [0,400) and [300,900) become one excerpt
            // [0,900).
            while (index < ordered.Length && ordered[index].WindowStart < excerptEnd
                                          && ordered[index].WindowEnd - excerptStart <= 1680)
            {
                excerptEnd = Math.Max(excerptEnd, ordered[index++].WindowEnd);
            }
            var group = ordered[groupStart..index];
            // Every group is reviewed against a single passage labelled S1. Its lines are taken
            // from the excerpt's first and last characters.
            var passage = new SourcePassage(
                "S1", document.Document.Id, document.Document.RelativePath,
                baseLine + PreparedLineAt(text.AsSpan(), excerptStart),
                baseLine + PreparedLineAt(text.AsSpan(), excerptEnd - 1),
                text[excerptStart..excerptEnd]);
            var answers = group.Select(static candidate => new AskStatement(
                candidate.Statement, ["S1"], null)).ToArray();
            foreach (var statement in await AnswerSupportReview.ReviewAsync(answers,
                new Dictionary<string, SourcePassage>(StringComparer.Ordinal) { ["S1"] = passage }, model,
                ct, null, null, null, null, false, statement =>
                {
                    var candidate = group.Single(value => value.Statement == statement.Text);
                    var sectionQuoteStart = baseOffset + candidate.QuoteStart;
                    var sectionQuoteEnd = baseOffset + candidate.QuoteEnd;
                    var fullText = document.Text;
                    if (!fullText.AsSpan(sectionQuoteStart, sectionQuoteEnd - sectionQuoteStart)
                        .SequenceEqual(statement.Text.AsSpan())
                        || sectionQuoteStart > 0
                        && fullText[sectionQuoteStart - 1] is not '\n' and not '\r'
                        || sectionQuoteEnd < fullText.Length
                        && fullText[sectionQuoteEnd] is not '\n' and not '\r'
                        || section is not null
                        && UniqueQuoteOffset(fullText, statement.Text) != sectionQuoteStart)
                    {
                        return null;
                    }
                    return new AskEvidence(
                        "S1", statement.Text, candidate.QuoteStart - excerptStart);
                }, null))
            {
                ct.ThrowIfCancellationRequested();
                var statementCandidate = group.Single(candidate => candidate.Statement == statement.Text);
                var evidence = statement.Evidence;
                // Evidence indexes are excerpt-relative, so adding excerptStart converts them. The
                // final quote is the union of the candidate quote and all evidence spans.
                var quoteStart = Math.Min(
                    statementCandidate.QuoteStart,
                    excerptStart + evidence.Min(static item => item.StartIndex));
                var quoteEnd = Math.Max(
                    statementCandidate.QuoteEnd,
                    excerptStart + evidence.Max(item => item.StartIndex + item.Text.Length));
                // A quote that leaves the candidate's own window, or grows beyond the quote limit,
                // is dropped and not truncated.
                if (quoteStart < statementCandidate.WindowStart
                    || quoteEnd > statementCandidate.WindowEnd
                    || quoteEnd - quoteStart > MaxWholeQuoteCharacters)
                    continue;
                var lineStart = quoteStart;
                var lineEnd = quoteEnd;
                // Tries to widen the quote to whole lines within the window. The widening is kept
                // only if both ends reach real line boundaries and the result still fits the
                // limit.
                while (lineStart > statementCandidate.WindowStart
                       && text[lineStart - 1] is not '\n' and not '\r')
                    lineStart--;
                while (lineEnd < statementCandidate.WindowEnd
                       && text[lineEnd] is not '\n' and not '\r')
                    lineEnd++;
                if ((lineStart == 0 || text[lineStart - 1] is '\n' or '\r')
                    && (lineEnd == text.Length || text[lineEnd] is '\n' or '\r')
                    && lineEnd - lineStart <= MaxWholeQuoteCharacters)
                {
                    quoteStart = lineStart;
                    quoteEnd = lineEnd;
                }
                var quote = text[quoteStart..quoteEnd];
                // The final quote must again be unique in the reviewed text, and HasQuotedNumbers
                // must accept the statement against it.
                if (UniqueQuoteOffset(text, quote) != quoteStart
                    || !LinkedDocumentAnswer.HasQuotedNumbers(
                        statement.Text, [new AskEvidence("S1", quote, quoteStart)]))
                    continue;
                accepted.Add(new WholeResearchFact(statement.Text, quote,
                    baseLine + PreparedLineAt(text.AsSpan(), quoteStart),
                    baseLine + PreparedLineAt(text.AsSpan(), quoteEnd - 1),
                    baseOffset + quoteStart));
            }
        }
        // The rejected count is the model's fact count minus accepted facts, so it also includes
        // duplicates and unmatched quotes. Review version 3 is the value IsLocalWholeComplete
        // accepts as final.
        return new WholeResearchSummary(
            subject, overview, accepted, model.ModelName,
            DateTime.UtcNow, LocalWholePromptVersion,
            facts.Length - accepted.Count, document.SourceWarning,
            context.ModelDigest, null, null, 3);
    }

    /// <summary>
    /// The second search starts one character later, so overlapping repeats also count. In "aaa",
    /// the quote "aa" is found at 0 and again at 1, giving -1.
    /// </summary>
    private static int UniqueQuoteOffset(string text, string quote)
    {
        var offset = text.IndexOf(quote, StringComparison.Ordinal);
        return offset >= 0 && text.IndexOf(quote, offset + 1, StringComparison.Ordinal) < 0
            ? offset
            : -1;
    }

    /// <summary>
    /// Counts line breaks before the offset, treating CRLF as one break. For "a\r\nb\nc" at offset
    /// 5 the result is 3. An offset that points at the LF of a CRLF stays on the CR's line.
    /// </summary>
    private static int PreparedLineAt(ReadOnlySpan<char> text, int offset)
    {
        var line = 1;
        for (var index = 0; index < offset; index++)
        {
            if (text[index] == '\r' && index + 1 < text.Length && text[index + 1] == '\n')
                index++;
            if (index < offset && text[index] is '\n' or '\r') line++;
        }
        return line;
    }
    /// <summary>
    /// Documents are visited in project order, filtered to the validated selection. Each document's
    /// full text is hashed and passed to ReadVerifiedDocumentFindings, which returns at most
    /// MaxChatFindingsPerDocument findings per document.
    /// </summary>
    internal static IReadOnlyList<ResearchChatFinding> ReadChatEvidence(
        TxtProject project, string projectId,
        IReadOnlyList<SelectedDocument> selection, CancellationToken cancellationToken,
        Action<string>? warning = null)
    {
        ArgumentNullException.ThrowIfNull(selection);
        cancellationToken.ThrowIfCancellationRequested();
        ValidateProfileProject(project.Paths, projectId);
        var included = DocumentFiltering.ValidateSelection(project, selection);
        var findings = new List<ResearchChatFinding>();
        // Shared by every per-document callback, so the partial-coverage warning fires at most
        // once per call.
        var warned = false;
        foreach (var document in project.Documents
                     .Where(item => included.Contains(item.Id)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var text = project.ReadFullText(document.Id);
            var hash = Hash(text);
            findings.AddRange(ReadVerifiedDocumentFindings(
                project, projectId, document, text, hash, MaxChatFindingsPerDocument,
                cancellationToken, () =>
                {
                    if (warned) return;
                    warned = true;
                    warning?.Invoke("Profil pokrýva iba časť obsahu. Znovu spustite analýzu novších dokumentov.");
                }));
        }
        return findings;
    }
}
