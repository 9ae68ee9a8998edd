/*
 * Turns chat findings about one Slovak document into dated timeline events. FromDocument keeps a
 * finding only when it and one of its citations resolve to the same single date through
 * SingleDate, and labels it with EventKinds. For amendments that are not drafts, it also adds
 * deadline-retained events dated by the amendment's one signing or effect date. Events are then
 * deduplicated, ordered by offset and given a 1-based line number. MatchesFinding and
 * MatchesFindingText later check an event against a finding, allowing for the appended sentence
 * and widened quote that retained-deadline events carry.
 */
using System.Globalization;
using System.Text.RegularExpressions;

internal static class ResearchEventDates
{
    /// <summary>
    /// Upper bound on the merged anchor-plus-citation span; a longer span is dropped instead of
    /// being stored as the event quote.
    /// </summary>
    private const int MaxRetainedDeadlineQuote = 1200;
    /// <summary>
    /// Sentence appended to retained-deadline findings; this one is used when no effect date
    /// exists, the next one when it does.
    /// </summary>
    private const string RetainedSignatureExplanation = "Dátum na osi je dátum podpisu dodatku.";
    private const string RetainedEffectiveExplanation = "Dátum na osi je dátum účinnosti dodatku.";
    private static readonly CultureInfo Slovak = CultureInfo.GetCultureInfo("sk-SK");
    /// <summary>
    /// Maps both nominative and genitive Slovak month names to 1..12, case-insensitively; Distinct
    /// avoids a duplicate-key exception when both forms are spelled the same.
    /// </summary>
    private static readonly Dictionary<string, int> Months = Enumerable.Range(1, 12)
        .SelectMany(i => Enumerable.Select(
            new[] { Slovak.DateTimeFormat.MonthNames[i - 1], Slovak.DateTimeFormat.MonthGenitiveNames[i - 1] }.Distinct(
                StringComparer.OrdinalIgnoreCase
            ), name => (Name: name, Month: i)))
        .ToDictionary(pair => pair.Name, pair => pair.Month, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Matches ISO yyyy-MM-dd, or day-dot-month-year where the month is a number with a dot or a
    /// word; the lookarounds reject dates glued to letters or digits, so 12.3.20245 gives no match.
    /// </summary>
    private static readonly Regex Date = Pattern(@"(?<![\p{L}\d])(?:[0-9]{4}-[0-9]{2}-[0-9]{2}|(?<day>[0-9]{1,2})\.\s*(?<month>[0-9]{1,2}\.|\p{L}+)\s*(?<year>[0-9]{4}))(?![\p{L}\d])");
    private static readonly Regex Draft = Pattern(@"\b(?:návrh(?:u|om|y|och|mi)?|navrhovan\p{L}*|navrhuj\p{L}*|navrhol|navrhla|koncept)\b");
    private static readonly Regex DraftHeading = Pattern(@"^\s*(?:(?:pracovný|nepodpísaný|predbežný)\s+)?(?:návrh|koncept)\b");
    private static readonly Regex Report = Pattern(@"\b(?:tvrd\p{L}*|namiet\p{L}*|popier\p{L}*|poprel\p{L}*|údajn\p{L}*|vyhlásil\p{L}*|uvied\p{L}*)\b");
    private static readonly Regex Conditional = Pattern(@"\b(?:ak|pokiaľ|podmienkou|mohol|mohla|mohlo|mal[ao]?\s+by|má\s+byť|má\s+nadobudnúť|bude\s+podpísan\p{L}*|pod\s+podmienkou)\b");
    private static readonly Regex Denied = Pattern(@"\b(?:nepodp\p{L}*|nenadob\p{L}*|neúčinn\p{L}*|neplatn\p{L}*|neuskutoč\p{L}*|nebolo|nebola|neboli|nebol|zrušen\p{L}*|odvolan\p{L}*)\b");
    private static readonly Regex Signed = Pattern(@"\b(?:podpísal\p{L}*|podpísan\p{L}*|podpis|podpisy)\b");
    private static readonly Regex Effective = Pattern(@"\búčinnos[ťt]\p{L}*\b");
    private static readonly Regex Deadline = Pattern(@"\b(?:termín\p{L}*|lehot\p{L}*|splatn\p{L}*|najneskôr)\b");
    private static readonly Regex SameDay = Pattern(@"\b(?:dňom\s+podpisu|týmto\s+dňom|v\s+deň\s+podpisu|v\s+ten\s+istý\s+deň)\b");
    private static readonly Regex AmendmentHeading = Pattern("^dodatok\\b");
    /// <summary>
    /// A deadline noun, then at most 14 more words on the same line (only spaces and tabs between
    /// them), then a phrase saying it stays unchanged; the lazy count takes the nearest such
    /// phrase.
    /// </summary>
    private static readonly Regex RetainedDeadline = Pattern(@"\b(?:termín|lehota|splatnosť)\b(?:[ \t]+(?:č\.|[\p{L}\d-]+)){0,14}?[ \t]+(?:zostáva[ \t]+(?:zachovan\p{L}*|nezmenen\p{L}*|v[ \t]+platnosti|bez[ \t]+zmeny)|sa[ \t]+nemení)\b");

    private static Regex Pattern(string pattern) => new(
        pattern,
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
    );

    /// <summary>
    /// For ordinary events the citation must sit at the same offset with the same quote; a
    /// retained-deadline quote is a merged range, so any qualifying citation lying wholly inside it
    /// counts.
    /// </summary>
    internal static bool MatchesFinding(ResearchTimelineEvent item, string text, IReadOnlyList<ResearchChatCitation> citations)
    {
        if (!MatchesFindingText(item, text))
        {
            return false;
        }
        if (!item.Kinds.SequenceEqual(new[] { "deadline-retained" }))
        {
            return citations.Any(citation => citation.StartOffset == item.StartOffset && citation.Quote == item.Quote);
        }
        return citations.Any(citation =>
        {
            if (!RetainedDeadline.IsMatch(citation.Quote)
                || !EventKinds(text, citation.Quote, false).SequenceEqual(new[] { "deadline" }))
            {
                return false;
            }
            // Position of the citation inside the merged quote; the bounds test keeps AsSpan in
            // range, e.g. an item at 100 with 250 chars and a citation at 300 with 50 chars give
            // offset 200, which fits exactly.
            var offset = citation.StartOffset - item.StartOffset;
            return offset >= 0
                && offset <= item.Quote.Length - citation.Quote.Length
                && item.Quote.AsSpan(offset, citation.Quote.Length).SequenceEqual(citation.Quote.AsSpan());
        });
    }

    internal static bool MatchesFindingText(ResearchTimelineEvent item, string text)
    {
        // Compares against Original's finding when it is present; retained-deadline findings were
        // stored with an explanation sentence appended, so both suffixed forms are tried.
        var finding = item.Original?.Finding ?? item.Finding;
        if (item.Kinds.SequenceEqual(new[] { "deadline-retained" }))
        {
            return finding == RetainedDescription(text, RetainedSignatureExplanation)
                || finding == RetainedDescription(text, RetainedEffectiveExplanation);
        }
        return finding == text;
    }

    internal static IEnumerable<ResearchTimelineEvent> FromDocument(
        ProjectDocument document,
        string text,
        string preparedHash,
        IReadOnlyList<ResearchChatFinding> findings,
        CancellationToken ct
    )
    {
        // The heading is the first non-blank line, capped at 300 characters; it decides draft
        // status and whether the document is an amendment.
        var first = text.AsSpan().TrimStart();
        var lineEnd = first.IndexOfAny('\r', '\n');
        var heading = first[..Math.Min(lineEnd < 0 ? first.Length : lineEnd, 300)];
        var draftDocument = DraftHeading.IsMatch(heading);
        var events = new List<ResearchTimelineEvent>();
        foreach (var finding in findings)
        {
            ct.ThrowIfCancellationRequested();
            // A finding is kept only if it names exactly one date and some citation names that
            // same single date; the first such citation supplies the offset and quote.
            if (SingleDate(finding.Text) is not { } date
                || finding.Citations.FirstOrDefault(c => SingleDate(c.Quote) == date) is not ResearchChatCitation citation)
            {
                continue;
            }
            var kinds = EventKinds(finding.Text, citation.Quote, draftDocument);
            events.Add(new(
                date,
                kinds,
                finding.Text,
                document.Id,
                document.RelativePath,
                document.Sha256,
                preparedHash,
                0,
                citation.StartOffset,
                citation.Quote
            ));
        }
        // Retained deadlines are added only for amendments that are not drafts, and they are
        // anchored on the signature and effect events collected just above.
        if (!draftDocument && AmendmentHeading.IsMatch(heading))
        {
            events.AddRange(RetainedDeadlineEvents(document, text, preparedHash, findings, events, ct));
        }

        var offset = 0;
        var line = 1;
        // Sorting by offset lets one forward scan count lines without restarting for each event.
        foreach (var item in events
            .DistinctBy(e => (e.Date, e.StartOffset, e.Quote, e.Finding))
            .OrderBy(e => e.StartOffset))
        {
            while (offset < item.StartOffset)
            {
                // CR, LF and CRLF each end one line: an LF right after a CR is not counted again,
                // so in a CR LF pair only the CR counts. The offset == 0 test keeps text[offset -
                // 1] in range.
                if (text[offset] == '\r' || (text[offset] == '\n' && (offset == 0 || text[offset - 1] != '\r')))
                {
                    line++;
                }
                offset++;
            }
            yield return item with { FirstLine = line };
        }
    }

    private static IReadOnlyList<ResearchTimelineEvent> RetainedDeadlineEvents(
        ProjectDocument document,
        string text,
        string preparedHash,
        IReadOnlyList<ResearchChatFinding> findings,
        IReadOnlyList<ResearchTimelineEvent> dated,
        CancellationToken ct
    )
    {
        // Exactly one distinct signing date is required; zero dates, or several different ones,
        // leave no single anchor, so nothing is produced.
        var signatures = dated.Where(item => item.Kinds.Contains("signature") && Signed.IsMatch(item.Quote)).ToArray();
        if (signatures.Select(item => item.Date).Distinct().Take(2).Count() != 1)
        {
            return Array.Empty<ResearchTimelineEvent>();
        }
        var effective = dated.Where(item => item.Kinds.Contains("effect") && Effective.IsMatch(item.Quote)).ToArray();
        // Effect dates may be absent or all equal; two different ones stop the search.
        if (effective.Select(item => item.Date).Distinct().Take(2).Count() > 1)
        {
            return Array.Empty<ResearchTimelineEvent>();
        }
        // Effect events are the anchors when present, otherwise signature events; either list is
        // non-empty here, so anchors[0] exists and all anchors share one date.
        var anchors = effective.Length == 0 ? signatures : effective;
        var dateExplanation = effective.Length == 0 ? RetainedSignatureExplanation : RetainedEffectiveExplanation;
        var seen = new HashSet<(int Offset, int Length)>();
        var results = new List<ResearchTimelineEvent>();
        foreach (var finding in findings)
        {
            ct.ThrowIfCancellationRequested();
            // Only undated findings that state a retained deadline qualify, and each citation must
            // also state it and classify as a plain deadline.
            if (Date.IsMatch(finding.Text) || !RetainedDeadline.IsMatch(finding.Text))
            {
                continue;
            }
            foreach (var citation in finding.Citations)
            {
                if (!RetainedDeadline.IsMatch(citation.Quote)
                    || !EventKinds(finding.Text, citation.Quote, false).SequenceEqual(new[] { "deadline" }))
                {
                    continue;
                }
                // Picks the anchor whose merged span with the citation is shortest, with ties
                // going to the earlier start; e.g. anchor 100..140 and citation 300..350 give
                // start 100, length 250.
                var chosen = anchors
                    .Select(anchor => CombinedRange(anchor, citation))
                    .OrderBy(item => item.Length)
                    .ThenBy(item => item.StartOffset)
                    .First();
                // The seen set keeps two findings that cite the same passage from producing
                // duplicate events.
                if (chosen.Length > MaxRetainedDeadlineQuote || !seen.Add((chosen.StartOffset, chosen.Length)))
                {
                    continue;
                }
                results.Add(new(
                    anchors[0].Date,
                    new[] { "deadline-retained" },
                    RetainedDescription(finding.Text, dateExplanation),
                    document.Id,
                    document.RelativePath,
                    document.Sha256,
                    preparedHash,
                    0,
                    chosen.StartOffset,
                    text.AsSpan(chosen.StartOffset, chosen.Length).ToString()
                ));
            }
        }
        return results;
    }

    private static string RetainedDescription(string text, string dateExplanation)
    {
        var trimmed = text.Trim();
        // Adds a period only when the text lacks closing punctuation, e.g. Lehota zostáva
        // zachovaná becomes Lehota zostáva zachovaná. followed by the explanation.
        return trimmed + (trimmed.EndsWith('.') || trimmed.EndsWith('!') || trimmed.EndsWith('?') ? " " : ". ") + dateExplanation;
    }

    internal static DateOnly? SingleDate(string text)
    {
        DateOnly? result = null;
        // Returns the date when every parsable match agrees, e.g. 1. 3. 2024 and 2024-03-01 give
        // 2024-03-01; two different dates, or no match at all, return null.
        foreach (Match match in Date.Matches(text))
        {
            DateOnly value;
            if (match.Groups["year"].Success)
            {
                var monthValue = match.Groups["month"].Value;
                // Word months are looked up in Months; otherwise the trailing dot is dropped and
                // the number parsed, so an unknown word skips the match.
                if (!Months.TryGetValue(monthValue, out var month)
                    && !int.TryParse(monthValue.TrimEnd('.'), CultureInfo.InvariantCulture, out month))
                {
                    continue;
                }
                var day = int.Parse(match.Groups["day"].Value, CultureInfo.InvariantCulture);
                var year = int.Parse(match.Groups["year"].Value, CultureInfo.InvariantCulture);
                // Validates before construction, so text like 31. 2. 2024 is skipped instead of
                // throwing.
                if (year < 1 || month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
                {
                    continue;
                }
                value = new(year, month, day);
            }
            else if (!DateOnly.TryParseExact(match.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
            {
                continue;
            }
            if (result is not null && result != value)
            {
                return null;
            }
            result = value;
        }
        return result;
    }

    private static string[] EventKinds(string finding, string quote, bool draft)
    {
        // Joining with a newline keeps the last word of the finding and the first word of the
        // quote apart for the word-boundary patterns.
        var combined = finding + "\n" + quote;
        var reported = Report.IsMatch(combined)
            || AnswerSupportReview.HasAttribution(finding)
            || AnswerSupportReview.HasAttribution(quote);
        // Checks run in priority order: proposal, reported, conditional, qualification; the first
        // hit decides, and reported is kept alongside proposal.
        if (draft || Draft.IsMatch(combined))
        {
            return reported ? new[] { "reported", "proposal" } : ["proposal"];
        }
        if (reported)
        {
            return ["reported"];
        }
        if (Conditional.IsMatch(combined))
        {
            return ["conditional"];
        }
        if (Denied.IsMatch(combined))
        {
            return ["qualification"];
        }
        // Signature, effect and deadline are read from the finding alone, not from the quote.
        var kinds = new List<string>();
        if (Signed.IsMatch(finding))
        {
            kinds.Add("signature");
        }
        if (Effective.IsMatch(finding))
        {
            kinds.Add("effect");
        }
        if (Deadline.IsMatch(finding))
        {
            kinds.Add("deadline");
        }
        // Several kinds collapse to record unless they are exactly signature plus effect and a
        // same-day phrase appears, e.g. signed and effective on the day of signing.
        if (kinds.Count > 1 && (!kinds.SequenceEqual(new[] { "signature", "effect" }) || !SameDay.IsMatch(combined)))
        {
            return ["record"];
        }
        return kinds.Count == 0 ? ["record"] : kinds.ToArray();
    }

    internal static (int StartOffset, int Length) CombinedRange(ResearchTimelineEvent anchor, ResearchChatCitation citation)
    {
        var start = Math.Min(anchor.StartOffset, citation.StartOffset);
        // End is exclusive; the result spans both ranges and any gap between them.
        var end = Math.Max(anchor.StartOffset + anchor.Quote.Length, citation.StartOffset + citation.Quote.Length);
        return (start, end - start);
    }
}
