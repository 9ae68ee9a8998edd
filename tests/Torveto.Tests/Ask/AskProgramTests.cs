/*
 * The ask and draft commands through the program's entry against the model stand-in, as a user
 * runs them: answers and drafts that quote the documents, and the Slovak refusals. One class, so
 * the model server setting these commands read is never changed under a running command.
 */
public sealed class AskProgramTests(ModelStandIn stub) : IClassFixture<ModelStandIn>
{
    /// <summary>
    /// Sample texts whose lines the assertions quote verbatim, so editing a line here means editing
    /// the matching expected string.
    /// </summary>
    private const string Lease = "Nájomná zmluva\nPrenajímateľ: Ján Novák, bytom Hlavná 1, Trnava.\nNájomca: Peter Malý, bytom Dlhá 5, Nitra.\nNájomné je 500 eur mesačne.\n";
    private const string Letter = "Vážený pán Malý,\npripomíname Vám splatnosť nájomného za marec 2024.\n";
    private const string Claim = "Žaloba\nŽalobca tvrdí, že žalovaný kúpnu cenu 10 000 eur neuhradil.\nŽalobca navrhuje, aby súd uložil žalovanému povinnosť zaplatiť 10 000 eur s príslušenstvom.\n";

    /// <summary>
    /// Writes each (name, text) pair into a fresh, empty folder; File.WriteAllText writes UTF-8
    /// without a byte order mark.
    /// </summary>
    private static string Folder(params (string Name, string Text)[] files)
    {
        var folder = CoreSamples.NewFolder();
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(folder, name), text);
        return folder;
    }

    /// <summary>
    /// Three documents named with a yyyyMMdd prefix; the draft tests expect the target's prefix to
    /// set the cutoff date, 20240301 becoming 2024-03-01.
    /// </summary>
    private static string DraftCase() => Folder(
        ("20240105_zmluva.txt", "Kúpna zmluva\nKúpna cena je 10 000 eur a je splatná do 31. januára 2024.\n"),
        ("20240210_platba.txt", "Potvrdenie o platbe\nDňa 15. januára 2024 uhradil kupujúci sumu 10 000 eur.\n"),
        ("20240301_zaloba.txt", Claim));

    private (int Code, string Out, string Error) Run(int port, params string[] args)
    {
        // The port goes through a process-wide environment variable that is not restored
        // afterwards, so every call sets it anew before running the program.
        Environment.SetEnvironmentVariable("TORVETO_LOCAL_OLLAMA_PORT", port.ToString());
        return ProgramTests.Run(args);
    }

    private (int Code, string Out, string Error) Run(params string[] args) => Run(stub.Port, args);

    [Fact]
    public void Ask_answers_with_a_verbatim_quote_of_the_lease_and_writes_json()
    {
        var folder = Folder(("zmluva.txt", Lease), ("list.txt", Letter));
        var (code, output, error) = Run("ask", "--folder", folder, "--question", "Kto je prenajímateľ?", "--model", "qwen3:4b");
        Assert.True(code == 0, error);
        Assert.Contains("Stav: `answered`", output);
        Assert.Contains("> [S1] Prenajímateľ: Ján Novák", output);
        var json = Path.Combine(folder, "a.json");
        (code, output, error) = Run("ask", "--folder", folder, "--question", "Kto je prenajímateľ?", "--model", "qwen3:4b", "--json", "--out", json);
        Assert.True(code == 0, error);
        Assert.Equal(Path.GetFullPath(json), output.Trim());
        Assert.Contains("\"status\":\"answered\"", File.ReadAllText(json));
    }

    /// <summary>
    /// Rows: a blank question is a usage error with code 2; a model the server does not know gives
    /// code 1 with the HTTP status; no server listening also gives code 1.
    /// </summary>
    [Theory]
    [InlineData(" ", "qwen3:4b", false, 2, "Chýba hodnota pre --question")]
    [InlineData("Kto je prenajímateľ?", "neznamy:1b", false, 1, "(HTTP 404)")]
    [InlineData("Kto je prenajímateľ?", "qwen3:4b", true, 1, "nie je dostupná")]
    public void Ask_refuses_with_the_codes_message(string question, string model, bool serverDown, int expected, string message)
    {
        var folder = Folder(("zmluva.txt", Lease));
        var (code, _, error) = Run(serverDown ? ClosedPort() : stub.Port, "ask", "--folder", folder, "--question", question, "--model", model);
        Assert.Equal(expected, code);
        Assert.Contains(message, error);
    }

    [Fact]
    public void Draft_quotes_the_filing_and_cites_earlier_documents_only()
    {
        var folder = DraftCase();
        var output = Path.Combine(folder, "odpoved.md");
        var (code, _, error) = Run("draft", "--folder", folder, "--target", "20240301_zaloba.txt", "--party", "žalovaný",
            "--task", "Vyjadri sa k tvrdeniu o neplatení.", "--model", "qwen3:4b", "--out", output);
        Assert.True(code == 0, error);
        var draft = File.ReadAllText(output);
        Assert.Contains("## Bod 1", draft);
        Assert.Contains("Podklady vložené pred **2024-03-01**", draft);
        // In this verbatim pattern a doubled backslash matches one literal backslash, so the draft
        // must cite 20240105\_zmluva.txt or 20240210\_platba.txt, with the underscore escaped as
        // the Markdown output writes it.
        Assert.Matches(@"2024(0105\\_zmluva|0210\\_platba)\.txt", draft);
        // With the cutoff before the payment, the payment can no longer be cited.
        (code, var early, error) = Run("draft", "--folder", folder, "--target", "20240301_zaloba.txt", "--party", "žalovaný",
            "--task", "Vyjadri sa k tvrdeniu o neplatení.", "--model", "qwen3:4b", "--before", "2024-02-01");
        Assert.True(code == 0, error);
        // DoesNotContain takes a plain string, so here the backslash is literal text and not a
        // regex escape.
        Assert.DoesNotContain(@"20240210\_platba", early);
    }

    [Fact]
    public void Draft_with_focus_answers_that_point_and_shows_the_research_note()
    {
        var folder = DraftCase();
        var focus = Path.Combine(folder, "focus.json");
        // The focus file is a JSON array of sentences; this one stands verbatim in the claim,
        // which the draft then quotes as its single point.
        File.WriteAllText(focus, "[\"Žalobca navrhuje, aby súd uložil žalovanému povinnosť zaplatiť 10 000 eur s príslušenstvom.\"]");
        var note = Path.Combine(folder, "note.json");
        Assert.Equal(0, Run("research-draft", "--topic", "premlcanie", "--out", note).Code);
        // The note from research-draft is edited as text, replacing its empty source list with one
        // address; the replacement matches only the exact spelling "sourceUrls": [] as the note
        // writes it.
        File.WriteAllText(note, File.ReadAllText(note).Replace("\"sourceUrls\": []", "\"sourceUrls\": [\"https://www.slov-lex.sk/\"]"));
        var (code, output, error) = Run("draft", "--folder", folder, "--target", "20240301_zaloba.txt", "--party", "žalovaný",
            "--task", "Vyjadri sa k návrhu.", "--model", "qwen3:4b", "--focus", focus, "--research", note);
        Assert.True(code == 0, error);
        Assert.Contains("Body podania s doslovným citátom **1**", output);
        Assert.Contains("> Žalobca navrhuje, aby súd uložil", output);
        Assert.Contains("## Importovaná verejná rešerš", output);
    }

    /// <summary>
    /// Each row breaks one input: a focus sentence absent from the filing, a party of 121
    /// characters against the 120-character limit, or an --out file that already exists; every row
    /// is expected to end with code 2.
    /// </summary>
    [Theory]
    [InlineData("focus", "presne raz")]
    [InlineData("party", "najviac 120 znakov")]
    [InlineData("out", "--out musí označovať nový súbor")]
    public void Draft_refuses_with_the_codes_message(string fault, string message)
    {
        var folder = DraftCase();
        var focus = Path.Combine(folder, "focus.json");
        File.WriteAllText(focus, "[\"Táto veta v podaní nie je.\"]");
        File.WriteAllText(Path.Combine(folder, "existing.md"), "");
        string[] args = ["draft", "--folder", folder, "--target", "20240301_zaloba.txt", "--party", fault == "party" ? new string('a', 121) : "žalovaný",
            "--task", "Vyjadri sa.", "--model", "qwen3:4b", .. fault == "focus" ? ["--focus", focus] : fault == "out" ? ["--out", Path.Combine(folder, "existing.md")] : Array.Empty<string>()];
        var (code, _, error) = Run(args);
        Assert.Equal(2, code);
        Assert.Contains(message, error);
    }

    /// <summary>
    /// Binds port 0 so the system assigns a free loopback port, reads that port and stops
    /// listening, leaving a port where a connection finds no server.
    /// </summary>
    private static int ClosedPort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
