/*
 * Turns command-line input into checked values for the case assistant. ParseOptions builds a
 * per-command option map that Require, ParseTop and ParseOutput then read, ResolveDocument picks
 * one filing from an already loaded list, and WriteOutput prints or saves the result. Focus quote
 * files and public research notes are read as size-capped JSON and rejected with ArgumentException
 * unless every rule holds, and a note's topic must exist in the catalog from LoadResearchCatalog.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

internal class Program
{
    private const string Usage = """
        Torveto – lokálny asistent k spisu

        Použitie: Torveto <príkaz> [parametre]   (alebo: dotnet run --project Torveto -- <príkaz> …)

          project  --folder F [--summary]         načíta priečinok, vytvorí alebo obnoví pamäť projektu
          list     [--folder F] [--summary]       zoznam pripravených dokumentov a preskočených súborov
          memory   [--folder F] [--findings]      dokumenty v pamäti projektu, prípadne uložené zistenia
          search   [--folder F] --query Q [--top N]   vyhľadá pasáže (N od 1 do 20, predvolene 8)
          source   [--folder F] --id P [--open]   zobrazí pasáž; --open celý pripravený dokument
          timeline [--folder F] --target T [--summary] [--query Q] [--top N] [--out F.md]
                                                  zaradí podanie medzi ostatné podľa dátumu yyyyMMdd v názve
          research-draft --topic T [--out F.json] návrh poznámky verejnej rešerše k téme z katalógu
          ask      [--folder F] --question Q --model M [--top N] [--json] [--diagnostics] [--out F.md|F.json]
                                                  odpoveď lokálneho modelu s doslovnými citáciami
          draft    [--folder F] --target T --party P --task K --model M [--before yyyy-MM-dd]
                   [--focus citaty.json] [--research poznamka.json] [--diagnostics] [--out F.md]
                                                  pracovný návrh vyjadrenia k podaniu protistrany

        Lokálny model: Ollama na 127.0.0.1:11434 (TORVETO_LOCAL_OLLAMA_URL, TORVETO_LOCAL_OLLAMA_PORT).

        --folder je predvolene aktuálny priečinok. --out musí byť nový súbor.
        """;

    /// <summary>
    /// Dispatches the command in args[0]. Bad input and state problems print their Slovak message
    /// to stderr: exit code 2 for bad arguments, 1 for anything else that fails.
    /// </summary>
    internal static int Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        if (args.Length == 0 || args[0] is "--help" or "-h" or "help")
        {
            (args.Length == 0 ? Console.Error : Console.Out).WriteLine(Usage);
            return args.Length == 0 ? 2 : 0;
        }
        try
        {
            var options = ParseOptions(args, args[0]);
            var folder = options.GetValueOrDefault("--folder") ?? ".";
            switch (args[0])
            {
                case "project": RunProject(folder, options.ContainsKey("--summary")); break;
                case "list": RunList(folder, options.ContainsKey("--summary")); break;
                case "memory": RunMemory(folder, options.ContainsKey("--findings")); break;
                case "search": RunSearch(folder, Require(options, "--query"), ParseTop(options)); break;
                case "source": RunSource(folder, Require(options, "--id"), options.ContainsKey("--open")); break;
                case "timeline": RunTimeline(folder, options); break;
                case "research-draft": RunResearchDraft(options); break;
                case "ask": RunAsk(folder, options); break;
                case "draft": RunDraft(folder, options); break;
                default: throw new ArgumentException("Neznámy príkaz. Použi --help.");
            }
            return 0;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException
            or InvalidOperationException or KeyNotFoundException or JsonException or InvalidDataException
            or HttpRequestException or ModelOutputException or TaskCanceledException)
        {
            // The framework's own texts are not shown: a missing file and broken JSON get Slovak
            // lines, and an argument's message loses its " (Parameter '…')" suffix.
            Console.Error.WriteLine(exception switch
            {
                FileNotFoundException { FileName: { } file } => "Súbor neexistuje: " + file,
                JsonException => "Súbor nie je platný JSON.",
                ArgumentException { ParamName: { } name } => exception.Message.Replace($" (Parameter '{name}')", "", StringComparison.Ordinal),
                _ => exception.Message
            });
            return exception is ArgumentException ? 2 : 1;
        }
    }

    private static void RunProject(string folder, bool summary)
    {
        // Archives are unpacked first, so their entries join this scan as documents.
        var archives = ProjectInitializer.Initialize(folder);
        var memory = ProjectMemory.Open(folder, out var project);
        var unreadable = project.Files.Where(f => f.Status is ProjectFileStatus.Unreadable or ProjectFileStatus.Failed)
            .Select(f => f.RelativePath + " — " + f.Reason)
            .Concat(project.ScanIssues.Select(i => i.RelativePath + " — " + i.Reason))
            .Concat(archives.Issues.Select(i => i.RelativePath + " — " + i.Reason)).Distinct().ToArray();
        var text = new StringBuilder()
            .AppendLine("Projekt: " + memory.ProjectId)
            .AppendLine("Pamäť: " + memory.DirectoryPath)
            .AppendLine($"Dokumenty: {project.Documents.Count}, pasáže: {project.PassageCount}");
        void Section(string title, IReadOnlyList<string> items)
        {
            text.AppendLine($"{title}: {items.Count}");
            if (!summary) foreach (var item in items) text.AppendLine("  " + item);
        }
        Section("Pridané", memory.Changes.Added);
        Section("Zmenené", memory.Changes.Changed);
        Section("Odstránené", memory.Changes.Removed);
        Section("Preskočené", project.SkippedFiles);
        Section("Nedá sa načítať", unreadable);
        if (memory.PreviousSnapshotPreserved) text.AppendLine("Kontrola bola neúplná; predchádzajúci stav pamäte zostal zachovaný.");
        Console.Write(text);
    }

    private static void RunList(string folder, bool summary)
    {
        var project = TxtProject.Open(folder);
        var text = new StringBuilder().AppendLine($"Dokumenty: {project.Documents.Count}");
        if (!summary)
            foreach (var d in project.Documents)
                text.AppendLine($"  {d.Id}\t{d.RelativePath}\t{d.LineCount} riadkov\t{d.Sha256}");
        text.AppendLine($"Preskočené: {project.SkippedFiles.Count}");
        if (!summary) foreach (var s in project.SkippedFiles) text.AppendLine("  " + s);
        Console.Write(text);
    }

    private static void RunMemory(string folder, bool findings)
    {
        var memory = ProjectMemory.OpenForValidation(folder, out _);
        var text = new StringBuilder().AppendLine("Projekt: " + memory.ProjectId).AppendLine($"Dokumenty: {memory.Documents.Count}");
        foreach (var d in memory.Documents)
            text.AppendLine($"  {d.Id}\t{d.RelativePath}\t{d.LineCount} riadkov\t{(d.InsertedOn is { } date ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "bez dátumu")}");
        if (findings)
        {
            var stored = memory.GetFindings();
            text.AppendLine($"Zistenia: {stored.Count}");
            foreach (var f in stored)
                text.AppendLine($"  [{f.Kind}] {f.Text} ({string.Join(", ", f.Sources.Select(s => s.PassageId))})");
        }
        Console.Write(text);
    }

    private static void RunSearch(string folder, string query, int top)
    {
        var hits = TxtProject.Open(folder).Search(query, top);
        if (hits.Count == 0) { Console.WriteLine("Nenašli sa žiadne pasáže."); return; }
        foreach (var p in hits) Console.Write(FormatPassage(p));
    }

    private static void RunSource(string folder, string id, bool open)
    {
        var project = TxtProject.Open(folder);
        var passage = project.GetPassage(id);
        Console.Write(open
            ? $"{passage.RelativePath} ({passage.DocumentId})\n{project.ReadFullText(passage.DocumentId)}\n"
            : FormatPassage(passage));
    }

    /// <summary>
    /// Asks the local model one question about the folder: the memory is refreshed first, and the
    /// answer is written as JSON (--json) or Markdown.
    /// </summary>
    private static void RunAsk(string folder, Dictionary<string, string> options)
    {
        var question = Require(options, "--question");
        AskWorkflow.ValidateQuestion(question);
        var json = options.ContainsKey("--json");
        var output = ParseOutput(options, json ? ".json" : ".md");
        var top = ParseTop(options);
        var model = Require(options, "--model");
        var scan = System.Diagnostics.Stopwatch.StartNew();
        var memory = ProjectMemory.Open(folder, out var project);
        using var client = new OllamaClient(OllamaConnection.ReadEnvironment(), model);
        var result = AskWorkflow.RunAsync(project, memory.ProjectId, question, client, top, CancellationToken.None,
            Console.Error.WriteLine, scan.Elapsed.TotalMilliseconds).GetAwaiter().GetResult();
        WriteOutput(json ? JsonSerializer.Serialize(result, WholeDocumentChatWorkflow.Json)
            : AskWorkflow.RenderMarkdown(result, options.ContainsKey("--diagnostics")), output);
    }

    /// <summary>
    /// Drafts a reply to one filing: evidence comes from the filings dated before the target, or
    /// before --before, and the draft is written as Markdown.
    /// </summary>
    private static void RunDraft(string folder, Dictionary<string, string> options)
    {
        var output = ParseOutput(options, ".md");
        var party = Require(options, "--party");
        var task = Require(options, "--task");
        var model = Require(options, "--model");
        DateOnly? before = null;
        if (options.GetValueOrDefault("--before") is { } raw)
            before = DateOnly.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var cutoff)
                ? cutoff : throw new ArgumentException("--before musí byť dátum v tvare yyyy-MM-dd.");
        var focus = options.GetValueOrDefault("--focus") is { } focusPath ? ReadFocusedQuotes(focusPath) : null;
        var research = options.GetValueOrDefault("--research") is { } researchPath ? ReadPublicResearch(researchPath) : null;
        var memory = ProjectMemory.Open(folder, out var project);
        var target = ResolveDocument(project.Documents, Require(options, "--target"));
        var timeline = FilingTimeline.Create(project, target);
        using var client = new OllamaClient(OllamaConnection.ReadEnvironment(), model);
        var draft = ResponseWorkflow.RunAsync(project, target, party, task, client, research, CancellationToken.None,
            Console.Error.WriteLine, before is { } date ? timeline.IdsBefore(date) : timeline.BeforeIds, memory, focus)
            .GetAwaiter().GetResult();
        WriteOutput(ResponseWorkflow.RenderMarkdown(draft, before ?? timeline.TargetDate, options.ContainsKey("--diagnostics")), output);
    }

    private static void RunTimeline(string folder, Dictionary<string, string> options)
    {
        var output = ParseOutput(options, ".md");
        var top = ParseTop(options);
        var project = TxtProject.Open(folder);
        var timeline = FilingTimeline.Create(project, ResolveDocument(project.Documents, Require(options, "--target")));
        bool summary = options.ContainsKey("--summary");
        var text = new StringBuilder().AppendLine($"# Časová os podania ({timeline.TargetDate:yyyy-MM-dd})");
        void Section(string title, IEnumerable<string> items)
        {
            var list = items.ToArray();
            text.AppendLine().AppendLine($"## {title}: {list.Length}");
            if (!summary) foreach (var item in list) text.AppendLine("- " + item);
        }
        static string Dated(TimelineDocument entry) => $"{entry.Date:yyyy-MM-dd} {entry.Document.RelativePath} ({entry.Document.Id})";
        Section("Pred podaním", timeline.Before.Select(Dated));
        Section("V ten istý deň", timeline.SameDay.Select(Dated));
        Section("Po podaní", timeline.After.Select(Dated));
        Section("Bez dátumu", timeline.Undated.Select(d => $"{d.RelativePath} ({d.Id})"));
        if (options.GetValueOrDefault("--query") is { } query)
        {
            Section("Pasáže pred podaním", timeline.SearchBefore(query, top).Select(p => FormatPassage(p).TrimEnd()));
            Section("Pasáže po podaní", timeline.SearchAfter(query, top).Select(p => FormatPassage(p).TrimEnd()));
        }
        WriteOutput(text.ToString(), output);
    }

    /// <summary>
    /// Writes the note that draft --research reads back: the topic's question as the note, and no
    /// sources yet. ReadPublicResearch accepts it once 1 to 5 HTTPS sources are added.
    /// </summary>
    private static void RunResearchDraft(Dictionary<string, string> options)
    {
        var output = ParseOutput(options, ".json");
        var topic = Require(options, "--topic");
        using var catalog = LoadResearchCatalog();
        var note = new Dictionary<string, object> { ["topicId"] = topic, ["note"] = GetResearchTopic(catalog, topic), ["sourceUrls"] = Array.Empty<string>() };
        WriteOutput(JsonSerializer.Serialize(note, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), output);
    }

    private static string FormatPassage(SourcePassage p) => $"[{p.Id}] {p.RelativePath}:{p.StartLine}-{p.EndLine}\n{p.Text}\n\n";

    /// <summary>
    /// Index 0 is skipped as the command itself. Every other token must be allowed for that command
    /// and may appear only once. Flags map to an empty string, while other options take the next
    /// token, which must exist, be non-blank and not start with "--". For example, ask --question x
    /// --json yields --question=x and --json="".
    /// </summary>
    internal static Dictionary<string, string> ParseOptions(string[] args, string command)
    {
        var allowed = command switch
        {
            "project" => new[] { "--folder", "--summary" },
            "ask" => new[] { "--folder", "--question", "--model", "--top", "--json", "--diagnostics", "--out" },
            "list" => new[] { "--folder", "--summary" },
            "memory" => new[] { "--folder", "--findings" },
            "timeline" => new[] { "--folder", "--target", "--summary", "--query", "--top", "--out" },
            "search" => new[] { "--folder", "--query", "--top" },
            "source" => new[] { "--folder", "--id", "--open" },
            "draft" => new[] { "--folder", "--target", "--party", "--before", "--task", "--model", "--focus", "--research", "--diagnostics", "--out" },
            "research-draft" => new[] { "--topic", "--out" },
            _ => throw new ArgumentException("Neznámy príkaz. Použi --help.")
        };
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 1; i < args.Length; i++)
            if (!allowed.Contains(args[i]) || values.ContainsKey(args[i]))
                throw new ArgumentException("Neznámy alebo opakovaný parameter. Použi --help.");
            else if (args[i] is "--open" or "--summary" or "--findings" or "--diagnostics" or "--json")
                values.Add(args[i], "");
            else if (++i == args.Length || args[i].StartsWith("--", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(args[i]))
                throw new ArgumentException("Chýba hodnota pre " + args[i - 1] + ".");
            else values.Add(args[i - 1], args[i]);
        return values;
    }

    internal static string Require(
        Dictionary<string, string> values, string key)
    {
        if (!values.TryGetValue(key, out var result))
            throw new ArgumentException("Vyžaduje sa " + key + ".");
        return result;
    }

    internal static int ParseTop(Dictionary<string, string> options)
    {
        // A missing --top means 8, and values such as 0 or 21 are rejected.
        if (!options.TryGetValue("--top", out var raw)) return 8;
        if (!int.TryParse(raw, out var top) || top is < 1 or > 20)
            throw new ArgumentException("--top musí byť celé číslo od 1 do 20.");
        return top;
    }

    internal static string? ParseOutput(
        Dictionary<string, string> options, string extension)
    {
        // Path.GetExtension includes the dot, so extension must be passed with its dot. Matching
        // ignores case, and a path that already exists is refused.
        if (options.GetValueOrDefault("--out") is { } path)
        {
            var actual = Path.GetExtension(path);
            if (!actual.Equals(extension, StringComparison.OrdinalIgnoreCase) || File.Exists(path))
                throw new ArgumentException("--out musí označovať nový súbor s príponou " + extension + ".");
        }
        return options.GetValueOrDefault("--out");
    }

    internal static void WriteOutput(string text, string? output)
    {
        if (output == null) { Console.WriteLine(text); return; }
        // CreateNew throws rather than overwrite an existing file. The text is written as UTF-8
        // without a byte order mark, and only the full path is printed.
        using var stream = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(text);
        Console.WriteLine(Path.GetFullPath(output));
    }

    internal static ProjectDocument ResolveDocument(IReadOnlyList<ProjectDocument> docs, string target)
    {
        // An exact ID or relative path is tried first, ignoring case and treating backslashes as
        // slashes, so a\b.pdf matches a/b.pdf.
        var matches = docs.Where(x => x.Id.Equals(target, StringComparison.OrdinalIgnoreCase) ||
            x.RelativePath.Replace('\\', '/').Equals(target.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase)).ToArray();
        // Bare file names are tried only when nothing matched exactly, so two filings named b.pdf
        // in different folders end in the ambiguity error.
        if (matches.Length == 0)
            matches = [.. docs.Where(x => Path.GetFileName(x.RelativePath).Equals(target, StringComparison.OrdinalIgnoreCase))];
        return matches.Length switch
        {
            1 => matches[0],
            0 => throw new ArgumentException("Podanie nebolo nájdené. Použi list a zadaj jeho ID alebo relatívnu cestu."),
            _ => throw new ArgumentException("Názov patrí viacerým podaniam. Použi list a zadaj presné ID.")
        };
    }

    internal static JsonDocument LoadResearchCatalog()
    {
        // The catalog is read from the application directory, and the caller must dispose the
        // returned JsonDocument.
        return JsonDocument.Parse(File.ReadAllBytes(
            Path.Combine(AppContext.BaseDirectory,
                "public-research-topics.json")));
    }

    internal static string GetResearchTopic(JsonDocument catalog, string topic)
    {
        // Topic keys are matched case-sensitively inside "topics", and a catalog without that
        // object throws KeyNotFoundException rather than ArgumentException.
        if (!catalog.RootElement.GetProperty("topics").TryGetProperty(topic, out var text))
            throw new ArgumentException("Téma sa nenachádza v katalógu verejných otázok.");
        return text.GetString()!;
    }

    internal static IReadOnlyList<string> ReadFocusedQuotes(string path)
    {
        // Size is checked before parsing, so oversized files are never loaded, and all focus
        // failures share one message.
        if (new FileInfo(path).Length > 64_000)
            throw new ArgumentException("--focus vyžaduje JSON pole s jedným až dvanástimi rôznymi presnými úryvkami podania.");
        using var document = JsonDocument.Parse(File.ReadAllBytes(path));
        if (document.RootElement.ValueKind != JsonValueKind.Array ||
            document.RootElement.GetArrayLength() is < 1 or > 12)
            throw new ArgumentException("--focus vyžaduje JSON pole s jedným až dvanástimi rôznymi presnými úryvkami podania.");
        // Non-string items become empty strings so that the blank check below rejects them, and
        // [1] therefore fails.
        var values = document.RootElement.EnumerateArray()
            .Select(item => item.ValueKind == JsonValueKind.String
                ? item.GetString() ?? "" : "").ToArray();
        // Each quote must be non-blank, at most 480 characters long, and distinct under ordinal
        // comparison, so "A" and "a" both pass.
        if (values.Any(quote => string.IsNullOrWhiteSpace(quote) || quote.Length > 480) ||
            values.Distinct(StringComparer.Ordinal).Count() != values.Length)
            throw new ArgumentException("--focus vyžaduje JSON pole s jedným až dvanástimi rôznymi presnými úryvkami podania.");
        return values;
    }

    internal static PublicResearch ReadPublicResearch(string path)
    {
        if (new FileInfo(path).Length > 32_000)
            throw new ArgumentException("Súbor verejnej rešerše je príliš veľký.");
        using var document = JsonDocument.Parse(File.ReadAllBytes(path));
        var root = document.RootElement;
        string[] expected = ["topicId", "note", "sourceUrls"];
        // Comparing the sorted property names with the sorted expected names demands exactly these
        // three keys, with no extras and no repeats.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.EnumerateObject().Select(x => x.Name).Order()
                .SequenceEqual(expected.Order()) ||
            root.GetProperty("topicId").ValueKind != JsonValueKind.String ||
            root.GetProperty("note").ValueKind != JsonValueKind.String ||
            root.GetProperty("sourceUrls").ValueKind != JsonValueKind.Array)
            throw new ArgumentException("Rešerša musí obsahovať topicId, note a sourceUrls.");
        var topicId = root.GetProperty("topicId").GetString()!;
        using var catalog = LoadResearchCatalog();
        // This call is made only for its check: an unknown topicId throws, and the returned text
        // is discarded.
        GetResearchTopic(catalog, topicId);
        var note = root.GetProperty("note").GetString()!;
        var urls = root.GetProperty("sourceUrls")
            .EnumerateArray()
            .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "")
            .ToArray();
        // Each of the 1 to 5 URLs must be absolute HTTPS, at most 300 characters long, not
        // loopback and free of user info. The note must be non-blank and at most 1800 characters
        // long.
        if (string.IsNullOrWhiteSpace(note) || note.Length > 1_800 ||
            urls.Length is < 1 or > 5 ||
            urls.Any(x => x.Length > 300 || !Uri.TryCreate(x,
                UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttps ||
                uri.IsLoopback || uri.UserInfo.Length != 0))
            throw new ArgumentException("Rešerša potrebuje stručnú poznámku a 1 až 5 odkazov HTTPS.");
        return new PublicResearch(topicId, note, urls);
    }
}
