/*
 * Places a target filing on a timeline with the other project documents, using a yyyyMMdd date at
 * the start of each file name. Create skips the target itself and splits the rest into dated and
 * undated documents. It sorts the dated ones by date, then by ordinal path. The constructor then
 * partitions them into earlier, same-day and later lists. Id sets are built once for the earlier
 * and later lists and then used to restrict project searches to one side of the target date.
 */
using System.Globalization;

internal sealed record TimelineDocument(
    ProjectDocument Document,
    DateOnly Date);

internal sealed class FilingTimeline
{
    private readonly TxtProject project;
    private readonly IReadOnlyList<TimelineDocument> datedDocuments;

    private FilingTimeline(
        TxtProject project,
        DateOnly targetDate,
        IReadOnlyList<TimelineDocument> datedDocuments,
        IReadOnlyList<ProjectDocument> undated)
    {
        this.project = project;
        this.datedDocuments = datedDocuments;
        TargetDate = targetDate;
        // The input is already sorted, so each partition keeps date-then-path order.
        Before = datedDocuments.Where(entry => entry.Date < targetDate).ToArray();
        SameDay = datedDocuments.Where(entry => entry.Date == targetDate).ToArray();
        After = datedDocuments.Where(entry => entry.Date > targetDate).ToArray();
        Undated = undated;
        // Id sets exist only for Before and After. Same-day documents are in neither, so both
        // searches leave them out.
        BeforeIds = DocumentIds(Before);
        AfterIds = DocumentIds(After);
    }

    public DateOnly TargetDate { get; }

    public IReadOnlyList<TimelineDocument> Before { get; }

    public IReadOnlyList<TimelineDocument> SameDay { get; }

    public IReadOnlyList<TimelineDocument> After { get; }

    public IReadOnlyList<ProjectDocument> Undated { get; }

    public IReadOnlySet<string> BeforeIds { get; }

    public IReadOnlySet<string> AfterIds { get; }

    public static FilingTimeline Create(TxtProject project, ProjectDocument target)
    {
        // A target without a parsable date prefix cannot be placed, so Create throws instead of
        // guessing.
        if (!TryGetDate(target.RelativePath, out var targetDate))
        {
            throw new ArgumentException(
                "Cieľový TXT nemá platný dátum vloženia na začiatku názvu súboru.",
                nameof(target));
        }

        var dated = new List<TimelineDocument>();
        var undated = new List<ProjectDocument>();
        foreach (var document in project.Documents)
        {
            // The target is matched by id, so it never appears in any list or id set.
            if (document.Id == target.Id)
            {
                continue;
            }

            if (TryGetDate(document.RelativePath, out var date))
            {
                dated.Add(new TimelineDocument(document, date));
            }
            else
            {
                undated.Add(document);
            }
        }

        // Ordering by path breaks ties among documents with the same date, so the order does not
        // depend on enumeration order.
        var ordered = dated
            .OrderBy(entry => entry.Date)
            .ThenBy(entry => entry.Document.RelativePath, StringComparer.Ordinal)
            .ToArray();
        return new FilingTimeline(project, targetDate, ordered, undated.AsReadOnly());
    }

    /// <summary>
    /// Only the file name is checked, so digits in a directory name are ignored.
    /// "20240315_navrh.txt" yields 15 March 2024. "20240315.txt" also passes because '.' is an
    /// allowed separator. A name of exactly eight characters, or "20241315 x" with month 13, yields
    /// false with date left at default.
    /// </summary>
    public static bool TryGetDate(string relativePath, out DateOnly date)
    {
        var name = Path.GetFileName(relativePath.AsSpan());
        date = default;
        return name.Length > 8
            && (name[8] is ' ' or '-' or '.' or '_')
            && DateOnly.TryParseExact(
                name[..8],
                "yyyyMMdd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out date);
    }

    /// <summary>
    /// When the cutoff equals the target date, the cached set is reused. Otherwise a new set is
    /// built from dated documents strictly before the cutoff, which never includes the target.
    /// </summary>
    public IReadOnlySet<string> IdsBefore(DateOnly cutoff) => cutoff == TargetDate
        ? BeforeIds
        : DocumentIds(datedDocuments.Where(entry => entry.Date < cutoff));

    public IReadOnlyList<SourcePassage> SearchBefore(string query, int top) =>
        project.Search(query, top, null, BeforeIds, true, false);

    public IReadOnlyList<SourcePassage> SearchAfter(string query, int top) =>
        project.Search(query, top, null, AfterIds, true, false);

    private static IReadOnlySet<string> DocumentIds(
        IEnumerable<TimelineDocument> entries) => entries
        .Select(entry => entry.Document.Id)
        .ToHashSet(StringComparer.Ordinal);
}
