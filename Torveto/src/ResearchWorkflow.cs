/*
 * Runs the local-model research pass over selected documents and merges the results into one
 * summary per document. BuildLocalWholeAsync reloads the plan snapshot, checks it against the
 * caller's fingerprint, and walks its units in order. Each section unit is generated, reviewed and
 * saved as a checkpoint. A synthesis unit later reads every checkpoint of its document. A whole
 * unit is generated, reviewed and saved in one step. Synthesis merges the checkpoint facts by
 * repeatedly asking the model to pick the best facts from groups that fit the context, until one
 * request fits.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using static ResearchIntegrity;

internal static partial class ResearchWorkflow
{
    /// <summary>
    /// Returns null when the file or its directory does not exist, so a caller can treat that as
    /// "no checkpoint yet". An empty file, a file over 64 MiB, JSON that deserializes to null, or
    /// malformed JSON all become IOException instead.
    /// </summary>
    private static T? ReadSectionFile<T>(string path)
        where T : class
    {
        // RejectLink is applied to the path before the file is opened.
        RejectLink(path);
        try
        {
            // FileShare.Delete lets another process delete or replace the file while it is being
            // read, without blocking.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            var length = stream.Length;
            if (length <= 0 || length > MaxStoredBytes)
            {
                throw new IOException("Uložené údaje o sekciách majú neplatnú veľkosť.");
            }
            return JsonSerializer.Deserialize<T>(stream, Json)
                ?? throw new IOException("Uložené údaje o sekciách sú prázdne.");
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
        catch (JsonException exception)
        {
            throw new IOException("Uložené údaje o sekciách majú neplatný formát.",
                exception);
        }
    }

    /// <summary>
    /// Probes the worst case for one synthesis request. Two facts are the smallest group
    /// FitSynthesisGroup accepts. Their IDs are longer than any "F"+nine-digit ID the code
    /// generates, their locations are int.MaxValue, and each text is 40 four-byte characters. If
    /// this request does not fit, no two-fact group can be expected to fit.
    /// </summary>
    private static bool FitsLocalSynthesis(OllamaResearchContext context)
    {
        var largestText = string.Concat(Enumerable.Repeat("📄", 40));
        var dummy = new[]
        {
            new LocalSynthesisFact("F2147483646", largestText, int.MaxValue, int.MaxValue),
            new LocalSynthesisFact("F2147483647", largestText, int.MaxValue, int.MaxValue)
        };
        return context.Fits(LocalSynthesisInstructions, LocalSynthesisInput(dummy, 1),
            LocalSynthesisSchema);
    }

    private static async Task<WholeResearchSummary> SynthesizeLocalSectionsAsync(
        WholeDocument document, IReadOnlyList<LocalSectionCheckpoint> checkpoints,
        ILocalModel model, OllamaResearchContext context, CancellationToken ct)
    {
        // The rejected count is captured by Finish and grows there, so the final count includes
        // checkpoint rejections plus every fact Finish drops.
        var rejected = checkpoints.Sum(checkpoint => checkpoint.RejectedItemCount);
        // Only final checkpoints count toward reviewedBytes.
        var reviewedBytes = checkpoints.Where(checkpoint => checkpoint.IsFinal)
            .Sum(checkpoint => checkpoint.Section.TextBytes);
        // Keeps a fact only if its quote is non-blank, at most MaximumQuoteCharacters long, and is
        // not a duplicate of an already kept fact with the same text and citation. Each kept fact
        // is stamped as accepted. If nothing survives and the summary is too long, it calls itself
        // again with the document path and a fixed notice, counting one more rejection.
        WholeResearchSummary Finish(string subject, string summary,
            IEnumerable<WholeResearchFact> selected)
        {
            var facts = new List<WholeResearchFact>();
            foreach (var fact in selected)
            {
                if (!string.IsNullOrWhiteSpace(fact.Quote) &&
                    fact.Quote.Length <= MaximumQuoteCharacters &&
                    !facts.Any(existing => existing.QualityReview.Outcome == "accepted" &&
                        existing.Text == fact.Text && SameCitation(existing, fact)))
                {
                    facts.Add(fact with
                    {
                        QualityReview = new DriverQualityReview(
                            "accepted", "Zistenie sa zhoduje s presnou citáciou.", [])
                    });
                }
                else
                {
                    rejected++;
                }
            }
            if (facts.Count == 0 && summary.Length > MaximumSummaryCharacters)
            {
                rejected++;
                return Finish(document.Document.RelativePath,
                    "Lokálny prehľad neprijala kontrola stabilnej citácie.", []);
            }
            // The rejected count is written as an invariant-culture string, so the digits do not
            // depend on the machine's locale.
            return new(subject, summary, facts, model.ModelName, DateTime.UtcNow,
                LocalSectionSynthesisVersion, rejected, document.SourceWarning,
                context.ModelDigest, null, facts, 3, checkpoints.Count, reviewedBytes);
        }
        // Facts repeated across overlapping checkpoints collapse when text, start location and
        // quote all match.
        var originals = checkpoints.SelectMany(checkpoint => checkpoint.Summary.KeyFacts)
            .DistinctBy(fact => (fact.Text, fact.LocationStart, fact.Quote)).ToArray();
        if (originals.Length == 0)
        {
            return Finish(document.Document.RelativePath,
                "V spracovaných sekciách sa nepodarilo overiť žiadne zistenie.", []);
        }
        // Gives each fact a stable ID from its position. For example, ordinal 7 becomes
        // "F000000007". A missing start becomes -1, and a missing end falls back to the start.
        var evidence = originals.Select((fact, ordinal) => new LocalSynthesisFact(
            "F" + ordinal.ToString("D9", CultureInfo.InvariantCulture), fact.Text,
            fact.LocationStart ?? -1, fact.LocationEnd ?? fact.LocationStart ?? -1)).ToArray();
        // Maps every synthetic ID back to the original fact, so model selections can be returned
        // with their real quotes and locations.
        var byId = evidence.Select((fact, ordinal) => (Fact: fact, original: originals[ordinal]))
            .ToDictionary(item => item.Fact.Id, item => item.original, StringComparer.Ordinal);
        // Holds the shortened texts used only in group-reduction prompts. The full evidence list
        // is still passed to RunLocalSynthesisAsync alongside them.
        var compact = evidence.ToDictionary(fact => fact.Id, fact => fact with
        {
            Text = CompactSynthesisText(fact.Text)
        }, StringComparer.Ordinal);
        // Each pass either finishes with one fitting request or reduces the evidence. A group of n
        // facts yields at most n/2 facts, so the list shrinks until one request fits or one fact
        // remains.
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var maximum = Math.Min(12, evidence.Length);
            var input = SynthesisRequest(evidence, maximum, context);
            if (input != null)
            {
                var result = await RunLocalSynthesisAsync(model, input, evidence, maximum, ct);
                return Finish(result.Subject, result.Summary,
                    result.Selected.Select(fact => byId[fact.Id]).ToArray());
            }
            // A single fact that still does not fit becomes the summary text as it stands.
            if (evidence.Length == 1)
            {
                return Finish(document.Document.RelativePath, evidence[0].Text,
                    [byId[evidence[0].Id]]);
            }
            var reduced = new List<LocalSynthesisFact>();
            for (var cursor = 0; cursor < evidence.Length;)
            {
                ct.ThrowIfCancellationRequested();
                // A lone leftover fact cannot form a two-fact group, so it moves to the next round
                // unchanged.
                if (evidence.Length - cursor == 1)
                {
                    reduced.Add(evidence[cursor]);
                    break;
                }
                var compactFit = FitSynthesisGroup(evidence, compact, cursor, context);
                // When even two compact facts do not fit, reduction cannot make progress, so the
                // method fails instead of looping.
                if (compactFit <= cursor + 1)
                {
                    throw new InvalidOperationException(
                        "Kontext lokálneho modelu nestačí na syntézu overených zistení.");
                }
                var group = evidence[cursor..compactFit];
                // Halving forces reduction. For example, a group of 20 facts may keep at most 10,
                // and a group of 30 may keep at most 12.
                var groupMaximum = Math.Min(12, group.Length / 2);
                var groupInput = LocalSynthesisInput(group.Select(fact => compact[fact.Id]).ToArray(),
                    groupMaximum);
                var result = await RunLocalSynthesisAsync(model, groupInput, group, groupMaximum, ct);
                reduced.AddRange(result.Selected);
                cursor = compactFit;
            }
            evidence = [.. reduced];
        }
    }

    private static string? SynthesisRequest(IReadOnlyList<LocalSynthesisFact> evidence,
        int maximumFacts, OllamaResearchContext context)
    {
        // This is a cheap size check before serializing: UTF-8 text bytes plus 24 bytes per fact.
        // Only when that passes is the full prompt built and measured.
        var evidenceBytes = evidence.Sum(fact => Encoding.UTF8.GetByteCount(fact.Text) + 24);
        if (!context.FitsTextBytes(evidenceBytes))
        {
            return null;
        }
        var input = LocalSynthesisInput(evidence, maximumFacts);
        return context.Fits(LocalSynthesisInstructions, input, LocalSynthesisSchema)
            ? input : null;
    }

    private static int FitSynthesisGroup(LocalSynthesisFact[] evidence,
        Dictionary<string, LocalSynthesisFact> compact, int cursor,
        OllamaResearchContext context)
    {
        // Binary-searches the largest exclusive end index whose compact group fits, starting from
        // two facts. The upper bound allows one fact per 32 context tokens. For example, with
        // cursor 0, 100 facts and 2048 tokens, the bound is 64 and the first candidate is 33. The
        // search assumes that if a group fits, every smaller group also fits. It returns cursor
        // when no candidate fits.
        var minimumCount = cursor + 2;
        var maximumCount = Math.Min(evidence.Length, cursor + context.ContextTokens / 32);
        var best = cursor;
        while (minimumCount <= maximumCount)
        {
            var candidateCount = minimumCount + (maximumCount - minimumCount) / 2;
            var maximumFacts = Math.Min(12, (candidateCount - cursor) / 2);
            var group = evidence[cursor..candidateCount].Select(fact => compact[fact.Id]).ToArray();
            if (context.Fits(LocalSynthesisInstructions, LocalSynthesisInput(group, maximumFacts),
                LocalSynthesisSchema))
            {
                best = candidateCount;
                minimumCount = candidateCount + 1;
            }
            else
            {
                maximumCount = candidateCount - 1;
            }
        }
        return best;
    }

    /// <summary>
    /// Property names and casing in the serialized prompt come from the WholeWireJson options.
    /// </summary>
    private static string LocalSynthesisInput(IReadOnlyList<LocalSynthesisFact> facts,
        int maximumFacts) => JsonSerializer.Serialize(new
        {
            maximumFacts,
            facts
        }, WholeWireJson);

    /// <summary>
    /// Text within SynthesisPreviewBytes and free of control characters is returned unchanged.
    /// Otherwise control characters become spaces. The text is cut once the next character would
    /// pass the limit minus 3, leaving room for the three-byte ellipsis. Working by rune keeps
    /// surrogate pairs whole.
    /// </summary>
    private static string CompactSynthesisText(string text)
    {
        if (Encoding.UTF8.GetByteCount(text) <= SynthesisPreviewBytes &&
            !text.Any(char.IsControl))
        {
            return text;
        }
        var builder = new StringBuilder();
        var bytes = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            if (bytes + rune.Utf8SequenceLength > SynthesisPreviewBytes - 3)
            {
                return builder.Append('…').ToString();
            }
            builder.Append(Rune.IsControl(rune) ? ' ' : rune.ToString());
            bytes += rune.Utf8SequenceLength;
        }
        return builder.ToString();
    }

    /// <summary>
    /// Planning and building share LoadLocalWhole, so the fingerprint in a plan shown earlier can
    /// be compared with a fresh load.
    /// </summary>
    internal static ResearchPlan PlanLocalWhole(ProjectPaths paths,
        IReadOnlyList<SelectedDocument> selection, OllamaResearchContext context, bool retryNeedsReview,
        CancellationToken ct = default)
    {
        return LoadLocalWhole(paths, selection, context, retryNeedsReview, ct).Plan;
    }

    internal static async Task<ResearchResult> BuildLocalWholeAsync(ProjectPaths paths,
        IReadOnlyList<SelectedDocument> selection, ILocalModel model, ILocalModel reviewModel,
        OllamaResearchContext context,
        string fingerprint, CancellationToken ct, Action<ResearchProgress> progress,
        bool retryNeedsReview)
    {
        // The plan's context limits were measured for one model name. Both the generating model
        // and the reviewing model must match it.
        if (model.ModelName != context.ModelName || reviewModel.ModelName != context.ModelName)
        {
            throw new ArgumentException("Model nezodpovedá plánu lokálneho rešeršu.");
        }
        // The snapshot is reloaded rather than reused. A changed selection, document or checkpoint
        // changes the fingerprint and stops the run.
        var snapshot = LoadLocalWhole(paths, selection, context, retryNeedsReview, ct);
        if (fingerprint != snapshot.Plan.Fingerprint)
        {
            throw new InvalidOperationException("Celé dokumenty alebo plán lokálneho rešeršu sa zmenili. Vyžiadaj nový odhad.");
        }
        var completed = snapshot.Documents
            .Where(document => document.Mode == "whole" && document.Outcome != null).ToArray();
        // Checkpoints loaded from disk are copied, then extended as sections finish in this run.
        // Synthesis units look them up here.
        var checkpoints = new Dictionary<string, LocalSectionCheckpoint>(snapshot.Checkpoints,
            StringComparer.Ordinal);
        var completedDocuments = completed.Length;
        // Bytes from earlier runs are counted up front, so progress resumes where it stopped.
        // finishedUnits counts only this run's units against LocalWholeCalls.
        var completedBytes = completed.Sum(document => document.TextBytes) +
            checkpoints.Values.Sum(checkpoint => checkpoint.Section.TextBytes);
        var totalBytes = snapshot.Plan.PreparedTextBytes;
        var projectId = snapshot.Plan.ProjectId;
        var finishedUnits = 0;
        // Every progress report first checks for cancellation, so cancellation also takes effect
        // at each stage change.
        void publish(string stage, string? label)
        {
            ct.ThrowIfCancellationRequested();
            progress(new ResearchProgress("whole", stage, finishedUnits,
                snapshot.Plan.LocalWholeCalls, completedDocuments,
                snapshot.Plan.IncludedDocuments, completedBytes, totalBytes, [], label));
        }

        publish("preparing", null);
        foreach (var unit in snapshot.Units)
        {
            ct.ThrowIfCancellationRequested();
            var document = unit.Document;
            var path = document.Document.RelativePath;
            if (unit.Section is { } section)
            {
                var label = $"{path} · riadky {section.FirstLine}–{section.LastLine}";
                publish("generating_section", label);
                var generated = await model.GenerateAsync<JsonElement>(
                    LocalSectionInstructions, LocalSectionInput(document, section), LocalWholeSchema, ct);
                publish("reviewing", label);
                var reviewed = await ReviewLocalWholeAsync(generated, document,
                    reviewModel, context, ct, section);
                publish("saving", label);
                // The checkpoint is stored under the section ID. A later synthesis unit for the
                // same document depends on finding it here.
                checkpoints[section.Id] = SaveLocalSectionCheckpoint(paths, projectId,
                    document, snapshot.SectionsByDocument[document.Document.Id], section, reviewed,
                    retryNeedsReview, ct);
                completedBytes += section.TextBytes;
            }
            else if (unit.Plan.Mode == "synthesis")
            {
                var sections = snapshot.SectionsByDocument[document.Document.Id];
                // Every section of the document must already have a checkpoint, loaded or saved
                // earlier in this loop. The unit order must therefore place sections before their
                // synthesis, or the dictionary lookup throws.
                var savedSections = sections.Select(section => checkpoints[section.Id]).ToArray();
                publish("synthesizing", path);
                var synthesized = await SynthesizeLocalSectionsAsync(document, savedSections, model,
                    context, ct);
                publish("saving", path);
                // No bytes are added for synthesis, because its sections were already counted.
                SaveLocalWholeSummary(paths, projectId, document, synthesized, ct, savedSections);
                completedDocuments++;
            }
            else
            {
                publish("generating", path);
                var generated = await model.GenerateAsync<JsonElement>(LocalWholeInstructions,
                    WholeInput([document]),
                    """
                    {"type":"object","additionalProperties":false,"required":["documents"],"properties":{
                      "documents":{"type":"array","maxItems":4,"items":{"type":"object","additionalProperties":false,
                        "required":["id","subject","summary","facts"],"properties":{
                          "id":{"type":"string"},"subject":{"type":"string"},"summary":{"type":"string"},
                          "facts":{"type":"array","maxItems":12,"items":{"type":"object","additionalProperties":false,
                            "required":["text","quote"],"properties":{"text":{"type":"string"},"quote":{"type":"string"}}}}
                        }}}
                    }}
                    """, ct);
                publish("reviewing", path);
                var reviewed = await ReviewLocalWholeAsync(generated, document, reviewModel, context, ct, null);
                publish("saving", path);
                SaveLocalWholeSummary(paths, projectId, document, reviewed, ct, null);
                completedDocuments++;
                completedBytes += document.TextBytes;
            }
            finishedUnits++;
            // The second "saving" report publishes the incremented unit count.
            publish("saving", path);
        }
        ct.ThrowIfCancellationRequested();
        publish("completed", null);
        // The result is read back from what was saved, not taken from the in-memory summaries.
        return ReadProfiles(paths, selection, ct);
    }
}
