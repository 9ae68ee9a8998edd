/*
 * Links deadline events on a research timeline to deadline clauses in contract documents, and
 * through them to one clause of the signed original contract, then stamps each matched event with
 * a group id and title built from that original clause. Assign reads the first line of every
 * project document to recognise an original (number 0) or a numbered amendment. It parses each
 * document's deadline lines into clauses only when first needed and caches them. From an amendment
 * clause it follows references back toward the original; if any step finds zero or several
 * candidates, the event stays as it was.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

internal static class TimelineTermGrouping
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    /// <summary>
    /// Matches "zmluva"/"dohoda" in any case ending, an optional "č." or "číslo", then an
    /// identifier of letter/digit runs joined by -, /, . or _, which the lookahead caps at 64
    /// characters.
    /// </summary>
    private static readonly Regex Contract = new(
        "\\b(?<kind>zmluv[aeyu]|dohod[aeyu])\\s+(?:(?:č\\.|číslo)\\s*)?(?<number>(?=[\\p{L}\\d/._-]{1,64}\\b)[\\p{L}\\d]+(?:[-/._][\\p{L}\\d]+)*)\\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// An article reference counts only at the start of the line or after "v"/"podľa", so
    /// mid-sentence mentions are ignored; the number is Roman or Arabic.
    /// </summary>
    private static readonly Regex Article = new(
        "(?:^|\\b(?:v|podľa)\\s+)(?:čl\\.|člán(?:ok|ku))\\s+(?<number>[ivxlcdm]+|\\d+)(?![\\p{L}\\d])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// A line that is nothing but an article heading, optionally with a caption of up to 100
    /// characters that has no sentence-ending mark; such lines set the article for the lines after
    /// them.
    /// </summary>
    private static readonly Regex HeadingOnly = new(
        "^\\s*(?:čl\\.|článok)\\s+(?:[ivxlcdm]+|\\d+)\\s*(?:[-–:.)]\\s*[^.!?]{0,100})?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex DeadlineWord = new(
        "\\b(?:termin\\p{L}*|lehot\\p{L}*|splatn\\p{L}*|najneskor)\\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Signed = new(
        "\\b(?:podpisy oboch stran|podpisy vsetkych stran|strany podpisali|objednavatel a zhotovitel podpisali|bol[ao]? podpisan[yae])\\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Any match vetoes both signature evidence and deadline clauses on that line.
    /// </summary>
    private static readonly Regex Uncertain = new(
        "\\b(?:navrh\\p{L}*|koncept\\p{L}*|nepodpis\\p{L}*|nenadobud\\p{L}*|neucin\\p{L}*|tvrdi\\p{L}*|namiet\\p{L}*|podmienk\\p{L}*|ak|pokial|ma byt|moze byt|bude podpisan\\p{L}*|jednostrann\\p{L}*|zrus\\p{L}*|odvol\\p{L}*)\\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Delivery = new(
        "\\b(?:odovzd\\p{L}*|dodan\\p{L}*|dodat|dodaju|doda)\\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Payment = new(
        "\\b(?:uhrad\\p{L}*|zaplaten\\p{L}*|zaplatit|zaplati|splatn\\p{L}*)\\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Submission = new(
        "\\b(?:predloz\\p{L}*|priloz\\p{L}*)\\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Completion = new(
        "\\b(?:dokoncen\\p{L}*|ukoncen\\p{L}*|dokoncit|dokonci)\\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Retention = new(
        "\\b(?:zostava|ne(?:meni|zmenen)\\p{L}*|bez zmeny|ponech\\p{L}*)\\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Words, in normalized form, at which the subject phrase after a topic word stops being
    /// collected.
    /// </summary>
    private static readonly HashSet<string> ObjectBoundary = new(StringComparer.Ordinal)
    {
        "a","alebo","sa","je","su","podla","na","do","najneskor","dna","odo","od",
        "ku","ma","bol","bola","bude","zostava","zachovany","nemeni","meni","plynie",
        "uplynie","urcuje","nastava","posuva","stanovuje","pripada","konci","lehotu","lehota","termin","termine"
    };
    /// <summary>
    /// The order decides nothing: a line must match exactly one topic, and the key is also used to
    /// look up the title.
    /// </summary>
    private static readonly (Regex Regex, string Key, string Title)[] Topics =
    {
        (Delivery, "delivery", "Odovzdanie a dodanie"),
        (Payment, "payment", "Úhrada a splatnosť"),
        (Submission, "submission", "Predloženie podkladov"),
        (Completion, "completion", "Dokončenie")
    };
    /// <summary>
    /// Rewrites matching entries of events in place with a TermGroup; it returns early without
    /// reading any document when no entry is a deadline.
    /// </summary>
    internal static void Assign(TxtProject project, List<ResearchTimelineEvent> events, CancellationToken ct)
    {
        if (!events.Any(IsDeadline)) return;
        var documents = new Dictionary<string, Instrument>(StringComparer.Ordinal);
        foreach (var document in project.Documents)
        {
            ct.ThrowIfCancellationRequested();
            var text = project.ReadFullText(document.Id); var item = ReadInstrument(document, text);
            if (item is not null) documents.Add(document.Id, item);
        }
        // Keyed by (contract key, amendment number), so duplicate headers stay visible as groups
        // with more than one entry.
        var instruments = documents.Values.ToLookup(item => (item.ContractKey, item.Number));
        var parsed = new Dictionary<string, Clause[]>(StringComparer.Ordinal);
        var roots = new Dictionary<string, Root[]>(StringComparer.Ordinal);
        for (var index = 0; index < events.Count; index++)
        {
            ct.ThrowIfCancellationRequested();
            var item = events[index];
            // An event is skipped unless its document is the only instrument with that key and
            // number and exactly one original with at least one clause exists.
            if (!IsDeadline(item) || !documents.TryGetValue(item.DocumentId, out var current) || !JustOne(current) || !TryOriginal(current, out var source)) continue;
            var retained = item.Kinds.Contains("deadline-retained");
            // A retained-deadline event matches only retained clauses, and a dated event only a
            // clause with the same date; the clause's line must also overlap the event quote.
            // Take(2) is enough to tell one match from many.
            var matches = Selected(current).Where(clause => clause.Retained == retained && (retained || clause.Date == item.Date) && Overlaps(clause, item)).Take(2).ToArray();
            if (matches.Length != 1) continue;
            var root = Resolve(current, matches[0], source);
            if (root is not null) events[index] = item with { TermGroup = root.Group };
        }

        bool JustOne(Instrument instrument) => instruments[(instrument.ContractKey, instrument.Number)].Take(2).Count() == 1;

        bool TryOriginal(Instrument current, out Instrument original)
        {
            var found = instruments[(current.ContractKey, 0)].Take(2).ToArray();
            original = found.FirstOrDefault()!;
            return found.Length == 1 && Selected(original).Length > 0;
        }

        // Caches clauses per document id, so each document's text is scanned at most once per
        // Assign call.
        Clause[] Selected(Instrument instrument)
        {
            if (!parsed.TryGetValue(instrument.Document.Id, out var clauses))
                parsed.Add(instrument.Document.Id, clauses = ReadClauses(instrument, ct));
            return clauses;
        }

        Root? Resolve(Instrument instrument, Clause clause, Instrument original, int depth = 0)
        {
            // Each hop goes to a strictly lower amendment number, so this only limits how long a
            // reference chain may be.
            if (depth >= 8) return null;
            if (!roots.TryGetValue(original.ContractKey, out var active))
            {
                // Roots come only from dated, non-retained, non-referring clauses of the original.
                // A key such as "III|payment|faktur" that occurs twice in the original yields no
                // root, so those deadlines stay ungrouped.
                active = Selected(original).Where(c => c.Date is not null && !c.Retained && c.RefersTo is null)
                    .GroupBy(ClauseKey, StringComparer.Ordinal)
                    .Where(group => group.Count() == 1)
                    .Select(group =>
                    {
                        var anchor = group.Single();
                        // The id depends only on the contract key and the clause key, so it stays
                        // the same across runs and text positions.
                        var identifier = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('|', [
                            "time-deadline-v1", original.ContractKey, group.Key]))));
                        var title = Topics.Single(topic => topic.Key == anchor.Topic).Title;
                        return new Root(anchor, new(identifier,
                            string.Join(" · ", new[] { title, anchor.SubjectCaption, original.ContractLabel, anchor.Article is null ? null : "čl. " + anchor.Article }.OfType<string>()),
                            false, false));
                    }).ToArray();
                roots.Add(original.ContractKey, active);
            }
            // In the original, an event is grouped only with the clause it overlaps, and only if
            // that clause became a root.
            if (instrument.Number == 0) return active.FirstOrDefault(root => root.Clause == clause);
            if (clause.RefersTo is { } parent)
            {
                // The referenced amendment must come before this one and be unique, and exactly
                // one of its clauses must be compatible; the walk then continues from that clause.
                if (parent is < 1 || parent >= instrument.Number || instruments[(instrument.ContractKey, parent)].Take(2).ToArray() is not [{ } earlier]) return null;
                if (Selected(earlier).Where(candidate => Compatible(candidate, clause)).Take(2).ToArray() is not [{ } inherited]) return null;
                return Resolve(earlier, inherited, original, depth + 1);
            }
            if (clause.Subject.Length == 0 && clause.Article is null) return null;
            // Without an explicit reference, the clause must fit exactly one root. A clause that
            // has no article needs a root with a subject, so a bare topic cannot attach to an
            // arbitrary root.
            return active.Where(candidate => Compatible(candidate.Clause, clause) && (clause.Article is not null || candidate.Clause.Subject.Length > 0)).Take(2).ToArray() is [{ } single] ? single : null;
        }
    }
    /// <summary>
    /// Returns null when the first non-blank line is missing, empty, has no line break after it or
    /// is longer than 320 characters.
    /// </summary>
    private static Instrument? ReadInstrument(ProjectDocument document, string text)
    {
        var span = text.AsSpan().TrimStart(); var end = span.IndexOfAny('\r', '\n');
        if (end < 1 || end > 320) return null;
        var line = span[..end].Trim().ToString();
        var amendmentHeader = AmendmentPriceEvidence.Header.Match(line); int number = 0;
        if (amendmentHeader.Success)
        {
            if (!int.TryParse(amendmentHeader.Groups["number"].Value, CultureInfo.InvariantCulture, out number) || number == 0) return null;
            // For an amended header, the contract is read from the header's contract text after
            // its first space or tab.
            var contractText = amendmentHeader.Groups["contract"].Value.AsSpan(); line = contractText[contractText.IndexOfAny(' ', '\t')..].TrimStart().ToString();
        }
        var match = Contract.Match(line); if (!match.Success || match.Index != 0) return null;
        var key = ContractKey(match); if (key is null) return null;
        var raw = match.Groups["number"].Value;
        // For example, "Zmluva č. AB-7" yields key "contract:ab-7" and label "Zmluva AB-7".
        var label = (key.StartsWith("contract:", StringComparison.Ordinal) ? "Zmluva " : "Dohoda ") + raw.ToUpperInvariant();
        return new(document, key, label, number, text);
    }
    private static string? ContractKey(Match match)
    {
        var raw = match.Groups["number"].Value;
        // Identifiers without a digit are rejected, so a word that merely follows "zmluva" is not
        // taken as a contract number.
        if (!raw.Any(char.IsDigit) || raw.Length > 64) return null;
        return (match.Groups["kind"].Value.StartsWith("zmluv", StringComparison.OrdinalIgnoreCase) ? "contract:" : "agreement:") + raw.ToLowerInvariant();
    }
    /// <summary>
    /// Scans the text line by line while keeping start offsets into the full text, so they can be
    /// compared with event offsets.
    /// </summary>
    private static Clause[] ReadClauses(Instrument instrument, CancellationToken ct)
    {
        var text = instrument.Text;
        var list = new List<Clause>();
        string? context = null;
        var verified = false;
        for (var index = 0; index < text.Length;)
        {
            ct.ThrowIfCancellationRequested();
            var remainder = text.AsSpan(index); var found = remainder.IndexOfAny('\r', '\n'); if (found < 0) found = remainder.Length; var next = index + found;
            while (next < text.Length && text[next] is '\r' or '\n') next++;
            // Empty lines and lines longer than 1200 characters are skipped entirely.
            if (found is > 0 and <= 1200)
            {
                var line = remainder[..found].ToString(); var normalized = Normalize(line);
                // A single line with a signing phrase, no veto word and exactly one date marks the
                // whole document as signed.
                if (Signed.IsMatch(normalized) && !Uncertain.IsMatch(normalized) && ResearchEventDates.SingleDate(line).HasValue) verified = true;
                // An article found in a line applies to that line; only a heading-only line
                // carries it forward to later lines.
                var heading = Article.Match(line); var chapter = heading.Success ? heading.Groups["number"].Value.ToUpperInvariant() : null; if (chapter is not null && HeadingOnly.IsMatch(line)) context = chapter;
                // Lines that name a different contract are dropped so that deadlines of other
                // contracts are not attributed to this one.
                if (DeadlineWord.IsMatch(normalized) && !Uncertain.IsMatch(normalized) && !Contract.Matches(line).Any(match => ContractKey(match) is { } key && key != instrument.ContractKey)
                    && ReadClause(line, normalized, index, chapter ?? context) is { } clause) list.Add(clause);
            }
            index = next;
        }
        // An unsigned document yields no clauses at all, which also makes TryOriginal fail for its
        // contract.
        return verified ? list.ToArray() : Array.Empty<Clause>();
    }
    private static Clause? ReadClause(string line, string normalized, int start, string? article)
    {
        // A line with no single date counts only as a retained deadline, and only if it uses a
        // retention word.
        var date = ResearchEventDates.SingleDate(line); var retained = date is null && Retention.IsMatch(normalized);
        if (date is null && !retained) return null;
        var topic = Topics.Select(value => (Value: value, Match: value.Regex.Match(normalized))).Where(value => value.Match.Success).Take(2).ToArray();
        if (topic is not [var chosen]) return null;
        // The subject is up to three words after the topic word, stopping at a boundary word or at
        // any word with a digit; a fourth word rejects the line.
        var words = normalized[(chosen.Match.Index + chosen.Match.Length)..].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).TakeWhile(word => !ObjectBoundary.Contains(word) && !word.Any(char.IsDigit)).Take(4).ToArray();
        // A line that refers to two different amendment numbers is rejected; one number becomes
        // RefersTo.
        if (words.Length > 3) return null; var indexes = AmendmentPriceEvidence.AskedAmendment.Matches(line).Select(match => int.Parse(match.Groups["number"].Value, CultureInfo.InvariantCulture)).Distinct().Take(2).ToArray(); if (indexes.Length > 1) return null;
        return new(start, line.Length, date, retained, article, chosen.Value.Key, string.Join(' ', words.Select(Stem)), words.Length > 0 ? string.Join(' ', words) : null, indexes.Length > 0 ? indexes[0] : null);
    }
    /// <summary>
    /// A missing article or an empty subject on either side acts as a wildcard; the topic must
    /// always be equal.
    /// </summary>
    private static bool Compatible(Clause candidate, Clause requested) => candidate.Topic == requested.Topic
        && (candidate.Article is null || requested.Article is null || candidate.Article == requested.Article)
        && (candidate.Subject.Length == 0 || requested.Subject.Length == 0 || candidate.Subject == requested.Subject);
    private static string ClauseKey(Clause item)
    {
        return string.Join('|', item.Article ?? "", item.Topic, item.Subject);
    }
    private static string Normalize(string text) => string.Join(' ', TxtProject.Tokenize(text));
    /// <summary>
    /// Removes one ending at the earliest position that reaches the end of the word: "dielom",
    /// "dielo" and "dielu" all become "diel". Words of up to three characters are kept as they are.
    /// </summary>
    private static string Stem(string word) => word.Length <= 3 ? word : Regex.Replace(word, "(?:ami|och|ou|om|a|e|i|o|u|y)$", "");
    /// <summary>
    /// Only current research events with a non-empty quote and a deadline kind take part.
    /// </summary>
    private static bool IsDeadline(ResearchTimelineEvent item) => item is { Origin: "research", SourceCurrent: true, Quote.Length: > 0 }
        && item.Kinds.Any(kind => kind is "deadline" or "deadline-retained");
    /// <summary>
    /// Half-open ranges: a clause at 100 with length 50 overlaps a quote starting at 140, but not
    /// one starting at 150.
    /// </summary>
    private static bool Overlaps(Clause clause, ResearchTimelineEvent item) => clause.Start < item.StartOffset + item.Quote.Length && item.StartOffset < clause.Start + clause.Length;
    private sealed record Instrument(ProjectDocument Document, string ContractKey, string ContractLabel, int Number, string Text);
    private sealed record Clause(int Start, int Length, DateOnly? Date, bool Retained, string? Article,
        string Topic, string Subject, string? SubjectCaption, int? RefersTo);
    private sealed record Root(Clause Clause, TimelineTermGroup Group);
}
