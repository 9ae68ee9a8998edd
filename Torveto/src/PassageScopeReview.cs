/*
 * Withholds answer statements when the passages supplied for answering did not cover the whole
 * project. Filter returns the statements unchanged when coverage was full and unaltered. Otherwise
 * it works out whether the explicit selection was supplied whole. CanPublish then withholds a
 * statement when one of its clauses scopes an absence claim beyond what was supplied, unless it
 * attributes that claim to someone whose words appear verbatim in its evidence.
 */
using System.Text.RegularExpressions;

internal static class PassageScopeReview
{
    /// <summary>
    /// These unaccented word stems are matched against the space-joined tokens of each clause.
    /// Reported alone runs on the raw statement text and spells its verbs with diacritics.
    /// </summary>
    private const string Documents = @"(?:dokument\w*|listin\w*|subor\w*|doklad\w*|podklad\w*|zdroj\w*)";
    private const string Selected = @"(?:vybran\w*|oznacen\w*|dodan\w*|poskytnut\w*|predlozen\w*|prilozen\w*)";
    private const string None = @"(?:ziadn\w*|ziaden)";
    private const string DocumentGroup = @"(?:\s+(?<selected>" + Selected + @"))?\s+" + Documents + @"\b";

    /// <summary>
    /// The named group selected records whether a scoped phrase refers to chosen documents, so
    /// CanPublish can ignore that match once the entire selection was supplied. The last
    /// alternative also needs a negated verb to follow.
    /// </summary>
    private static readonly Regex NoDocuments = new(
        @"\b(?:(?:(?:v|vo)\s+" + None + @"(?:\s+zo?)?|" + None + @"\s+zo?)" + DocumentGroup + @"|" + None + DocumentGroup +
        @"(?=\s+ne(?:obsah|uvad|doklad|preukaz|potvrd)\w*))");
    private static readonly Regex SelectedDocuments = new(
        @"\b(?:(?:v|vo)\s+" + Selected + @"\s+" + Documents + @"|" + Selected + @"\s+" + Documents +
        @"\s+ne(?:obsah|uvad)\w*)\b");
    private static readonly Regex WholeCase = new(
        @"\b(?:(?:v|vo|z|zo)\s+cel\w*\s+(?:spis\w*|projekt\w*)|nikde\s+v\s+(?:spise|projekte)|" +
        @"(?:spis|projekt)\s+neobsah\w*|v\s+(?:spise|projekte)\s+(?:sa\s+)?(?:nie\s+(?:je|su)|chyba\w*|nenachad\w*|nebol\w*))\b");
    private static readonly Regex Absence = new(
        @"\b(?:chyba\w*|absen\w*|neuvi\w*|neuvad\w*|neobsah\w*|nenachad\w*|" +
        @"nena(?:siel|sla|sli|slo)\w*|nebol\w*|nie (?:je|su)|neexist\w*|ziadn\w*|ziaden)\b");
    private static readonly Regex Reported = new(
        @"\A(?:[^.!?;:,]{1,100}\s+(?:uviedol|uviedla|uviedli|uvádza|uvádzajú|vyhlásil|vyhlásila|tvrdí|popiera|poprel|poprela)" +
        @"\s*[:,]?\s*(?:že\s+)?|Podľa poznatku používateľa:\s*)(?<report>.+)\z",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    internal static IReadOnlyList<AskStatement> Filter(
        IReadOnlyList<AskStatement> statements, TxtProject project,
        IReadOnlySet<string>? selected, int suppliedPassages)
    {
        if (statements.Count == 0) return statements;
        bool unmodifiedCurrent = suppliedPassages == project.PassageCount &&
            project.ScanIssues.Count == 0 && project.PreparationIssues.Count == 0 &&
            !project.Files.Any(ExcludedFromScope);
        if (unmodifiedCurrent) return statements;
        // A null selection always gives false here. Example: two selected documents with 4 and 6
        // passages count as a whole selection only when exactly 10 passages were supplied.
        bool entireSelection = selected is not null && suppliedPassages == selected.Sum(id => project.ReadDocument(id).Count) &&
            !project.Files.Any(file => selected.Contains(file.Id) && ExcludedFromScope(file));
        return statements.Where(statement => CanPublish(statement, entireSelection)).ToArray();
    }

    private static bool CanPublish(AskStatement statement, bool entireSelection)
    {
        var absenceBeyondScope = statement.Text.Split(['.', '!', '?', ';', ',', ':'],
            StringSplitOptions.RemoveEmptyEntries).Any(clause =>
            {
                string words = string.Join(' ', TxtProject.Tokenize(clause));
                return Absence.IsMatch(words) && (WholeCase.IsMatch(words) ||
                    NoDocuments.Matches(words).Any(match => !(match.Groups["selected"].Success && entireSelection)) ||
                    !entireSelection && SelectedDocuments.IsMatch(words));
            });
        // Only an absence claim is at risk from partial coverage; any other statement stands.
        if (!absenceBeyondScope) return true;

        var match = Reported.Match(statement.Text);
        if (!match.Success) return false;
        // Padding both sides with a space makes the containment test match whole tokens only, so "
        // a b " is found in " x a b y " but not in " xa b y ".
        const string PhraseBoundary = " ";
        string Normalized(string text) => PhraseBoundary + string.Join(' ', TxtProject.Tokenize(text)) + PhraseBoundary;
        string quotedWords = Normalized(match.Groups["report"].Value);
        return statement.Evidence is not null && statement.Evidence.Any(evidence =>
            Normalized(evidence.Text).Contains(quotedWords, StringComparison.Ordinal));
    }

    /// <summary>
    /// A file whose TextStatus is ArchiveReady is never out of scope. Any other file is out of
    /// scope when its Status is not the default, its text is Partial, or its reason is explicitly
    /// partial.
    /// </summary>
    internal static bool ExcludedFromScope(ProjectFile file) =>
        file.TextStatus != "ArchiveReady" &&
        (file.Status != default || file.TextStatus == "Partial" || AnswerSupportReview.IsExplicitlyPartial(file.Reason));
}
