/*
 * The command-line program run through Main on the walkthrough folder: one test per command, and
 * the Slovak refusals with their exit codes.
 */
using SoldeTix.LocalAgent;
using Torveto.Local.Pilot;
using Torveto.Local.Pilot.Services;

public sealed class CaseFolderFixture
{
    public string Folder { get; } = CoreSamples.CaseFolder();
}

public sealed class ProgramTests(CaseFolderFixture fixture) : IClassFixture<CaseFolderFixture>
{
    /// <summary>
    /// Console.SetOut and Console.SetError change process-wide state, so this static lock keeps two
    /// concurrently running tests from swapping or capturing each other's console writers.
    /// </summary>
    private static readonly object ConsoleGate = new();

    /// <summary>
    /// Redirects both console streams to fresh StringWriters, runs Main, and returns its exit code
    /// with everything it wrote; the finally block puts the previous writers back even if Main
    /// throws.
    /// </summary>
    internal static (int Code, string Out, string Error) Run(params string[] args)
    {
        lock (ConsoleGate)
        {
            var (output, error) = (new StringWriter(), new StringWriter());
            var (oldOut, oldError) = (Console.Out, Console.Error);
            Console.SetOut(output);
            Console.SetError(error);
            // Tuple elements are evaluated left to right, so both writers are read only after Main
            // has returned and finished writing.
            try { return (Program.Main(args), output.ToString(), error.ToString()); }
            finally { Console.SetOut(oldOut); Console.SetError(oldError); }
        }
    }

    /// <summary>
    /// Runs "project" on the shared folder before the requested command and discards its result, so
    /// each command sees a scanned folder whatever order xUnit picks for the tests. Locking on the
    /// fixture keeps two tests from projecting it at once. The folder option is appended here, so
    /// the passed arguments must not contain --folder, since a repeated option is refused.
    /// </summary>
    private (int Code, string Out, string Error) InCase(params string[] args)
    {
        lock (fixture) Run("project", "--folder", fixture.Folder);
        return Run([.. args, "--folder", fixture.Folder]);
    }

    [Fact]
    public void Project_reports_the_scan_and_then_no_changes()
    {
        // Uses its own copy of the sample folder instead of the shared one, because the first run
        // must be the one that finds every file as new.
        var folder = CoreSamples.CaseFolder();
        var first = Run("project", "--folder", folder);
        var second = Run("project", "--folder", folder, "--summary");

        Assert.Equal(0, first.Code);
        Assert.Contains("Dokumenty: 8,", first.Out);
        Assert.Contains("Pridané: 9", first.Out);
        Assert.Contains("  prilohy.zip/dodatok.txt", first.Out);
        Assert.Contains("Pridané: 0", second.Out);
        // With --summary the second run must print no line starting with two spaces, which is how
        // the first run lists each file under its count.
        Assert.DoesNotContain("\n  ", second.Out);
    }

    [Fact]
    public void List_shows_documents_with_ids()
    {
        var result = InCase("list");

        Assert.Equal(0, result.Code);
        Assert.Contains("Dokumenty: 8", result.Out);
        // Document ids are "d-" followed by 64 lowercase hex characters, separated from the
        // relative path by a tab.
        Assert.Matches(@"d-[0-9a-f]{64}\t20240301_replika\.doc\t", result.Out);
        Assert.Contains("prilohy.zip — ", result.Out);
    }

    [Fact]
    public void Memory_lists_stored_documents_with_filing_dates()
    {
        var result = InCase("memory", "--findings");

        Assert.Contains("20240105_zaloba.txt\t1 riadkov\t2024-01-05", result.Out);
        Assert.Contains("posta.eml", result.Out);
        Assert.Contains("Zistenia: 0", result.Out);
    }

    [Fact]
    public void Memory_leaves_the_change_report_of_an_edited_file_to_project()
    {
        // A fresh folder is used so that editing the file cannot disturb the shared sample folder.
        var folder = CoreSamples.NewFolder();
        File.WriteAllText(Path.Combine(folder, "zaloba.txt"), "Žaloba o zaplatenie 500 EUR.");
        Run("project", "--folder", folder);
        File.WriteAllText(Path.Combine(folder, "zaloba.txt"), "Žaloba o zaplatenie 700 EUR.");

        Assert.Equal(0, Run("memory", "--folder", folder).Code);
        // The memory command must leave the edit for project to report. ReplaceLineEndings lets
        // the "\n" in the expected text match on platforms that write "\r\n".
        Assert.Contains("Zmenené: 1\n  zaloba.txt", Run("project", "--folder", folder).Out.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void Search_finds_a_word_of_the_scanned_page_and_source_shows_it()
    {
        var search = InCase("search", "--query", "Bratislava", "--top", "1");
        // Takes the passage id, "p-" plus 64 hex characters, from the search line for the scanned
        // PDF; if nothing matches, Value is an empty string, which the NotEmpty assertion below
        // rejects.
        var id = System.Text.RegularExpressions.Regex.Match(search.Out, @"\[(p-[0-9a-f]{64})\] sken\.pdf").Groups[1].Value;
        var source = InCase("source", "--id", id);
        // With --open, the output starts with the document that holds the passage, given by its
        // file name and its "d-" id.
        var open = InCase("source", "--id", id, "--open");

        Assert.NotEmpty(id);
        Assert.Contains("Bratislava", source.Out);
        Assert.StartsWith("[" + id + "] sken.pdf:1-", source.Out);
        Assert.StartsWith("sken.pdf (d-", open.Out);
    }

    [Fact]
    public void Timeline_places_filings_around_the_target_and_writes_once()
    {
        // The output path lies in a fresh folder because an existing file is refused. The second
        // run, with the same path, must then fail with exit code 2.
        var output = Path.Combine(CoreSamples.NewFolder(), "os.md");
        var result = InCase("timeline", "--target", "20240210_vyjadrenie.docx", "--query", "premlčania", "--out", output);
        var again = InCase("timeline", "--target", "20240210_vyjadrenie.docx", "--out", output);

        var text = File.ReadAllText(output);
        Assert.Equal(0, result.Code);
        // The "\n" between heading and entry means the file must be written with LF line endings,
        // whatever the platform.
        Assert.Contains("## Pred podaním: 2\n- 2024-01-05 20240105_faktura.pdf", text);
        Assert.Contains("## Po podaní: 1\n- 2024-03-01 20240301_replika.doc", text);
        Assert.Contains("## Bez dátumu: 4", text);
        Assert.Contains("## Pasáže po podaní: 1", text);
        Assert.Equal(2, again.Code);
    }

    [Fact]
    public void Research_draft_writes_the_note_that_draft_reads_back()
    {
        var output = Path.Combine(CoreSamples.NewFolder(), "resers.json");
        // Runs without --folder. The Replace puts one https address into the draft's empty list
        // before the note is read back.
        var result = Run("research-draft", "--topic", "premlcanie", "--out", output);
        File.WriteAllText(output, File.ReadAllText(output).Replace("[]", "[\"https://www.slov-lex.sk/\"]"));

        Assert.Equal(0, result.Code);
        Assert.Equal("premlcanie", Program.ReadPublicResearch(output).TopicId);
        Assert.Contains("Téma sa nenachádza", Run("research-draft", "--topic", "nic").Error);
    }

    /// <summary>
    /// Usage mistakes such as repeated options, unknown commands or missing values exit with 2; a
    /// folder that does not exist exits with 1. The remaining inline values are collected into
    /// args.
    /// </summary>
    [Theory]
    [InlineData(2, "Neznámy alebo opakovaný parameter.", "list", "--folder", "a", "--folder", "b")]
    [InlineData(1, "Priečinok neexistuje:", "project", "--folder", "/nonexistent/torveto")]
    [InlineData(2, "Neznámy príkaz.", "vymaz")]
    [InlineData(2, "Chýba hodnota pre --query.", "search", "--query")]
    public void Bad_input_gives_the_slovak_message_and_nonzero_exit(int code, string message, params string[] args)
    {
        var result = Run(args);

        Assert.Equal(code, result.Code);
        Assert.Contains(message, result.Error);
    }

    [Fact]
    public void Help_prints_the_usage()
    {
        // --help works without a command and exits with 0.
        var result = Run("--help");

        Assert.Equal(0, result.Code);
        Assert.Contains("research-draft --topic T", result.Out);
    }
}
