/*
 * Turns command-line input into checked values for the case assistant. ParseOptions builds a
 * per-command option map that Require, ParseTop and ParseOutput then read, ResolveDocument picks
 * one filing from an already loaded list, and WriteOutput prints or saves the result. Focus quote
 * files and public research notes are read as size-capped JSON and rejected with ArgumentException
 * unless every rule holds, and a note's topic must exist in the catalog from LoadResearchCatalog.
 */
using System.Text;
using System.Text.Json;

internal class Program
{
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
