/*
 * The rules the commands rest on: option parsing, picking a filing, output and note files, the
 * filing timeline, passages and their ids, memory changes, archives and court-portal folders.
 */
using SoldeTix.LocalAgent;
using Torveto.Local.Pilot;
using Torveto.Local.Pilot.Services;

public sealed class RulesTests
{
    /// <summary>
    /// Each line is split on spaces and its first word is passed as the command. The cases cover a
    /// repeated option, an option at the end with no value, an option whose value would be the next
    /// option, an option the command does not accept, and an unknown command.
    /// </summary>
    [Theory]
    [InlineData("search --query a --query b")]
    [InlineData("search --top")]
    [InlineData("search --query --top")]
    [InlineData("list --query a")]
    [InlineData("tlac")]
    public void ParseOptions_refuses_bad_arguments(string line) =>
        Assert.Throws<ArgumentException>(() => Program.ParseOptions(line.Split(' '), line.Split(' ')[0]));

    [Fact]
    public void ParseOptions_maps_flags_and_values_and_ParseTop_checks_range()
    {
        // A flag given without a value maps to an empty string.
        var values = Program.ParseOptions(["ask", "--question", "x", "--json"], "ask");

        Assert.Equal(new Dictionary<string, string> { ["--question"] = "x", ["--json"] = "" }, values);
        // With no --top given, ParseTop returns 8; the next assertion shows that 21 is out of
        // range.
        Assert.Equal(8, Program.ParseTop(values));
        Assert.Throws<ArgumentException>(() => Program.ParseTop(new() { ["--top"] = "21" }));
    }

    [Fact]
    public void ResolveDocument_prefers_exact_paths_and_refuses_ambiguous_names()
    {
        // Two documents share the file name b.pdf in different subfolders.
        ProjectDocument[] docs = [new("d-1", "x/b.pdf", "", 1), new("d-2", "y/b.pdf", "", 1)];

        // A backslash path still matches the stored forward-slash path exactly, and an id matches
        // regardless of case. A bare file name that fits both documents is refused, and so is a
        // name that fits none; the two refusals carry different messages.
        Assert.Equal("d-2", Program.ResolveDocument(docs, "y\\b.pdf").Id);
        Assert.Equal("d-1", Program.ResolveDocument(docs, "D-1").Id);
        Assert.Contains("viacerým", Assert.Throws<ArgumentException>(() => Program.ResolveDocument(docs, "b.pdf")).Message);
        Assert.Contains("nebolo nájdené", Assert.Throws<ArgumentException>(() => Program.ResolveDocument(docs, "c.pdf")).Message);
    }

    [Fact]
    public void ParseOutput_refuses_an_existing_file_or_another_extension()
    {
        var existing = Path.Combine(CoreSamples.NewFolder(), "a.md");
        File.WriteAllText(existing, "");

        // An existing file is refused, and so is a path with another extension. The extension
        // check ignores case, and the path is returned as given, "b.MD".
        Assert.Throws<ArgumentException>(() => Program.ParseOutput(new() { ["--out"] = existing }, ".md"));
        Assert.Throws<ArgumentException>(() => Program.ParseOutput(new() { ["--out"] = "b.txt" }, ".md"));
        Assert.Equal("b.MD", Program.ParseOutput(new() { ["--out"] = "b.MD" }, ".md"));
    }

    /// <summary>
    /// Each case breaks one rule: an object instead of an array, an empty array, a non-string item,
    /// a duplicate item, and an item that is only whitespace.
    /// </summary>
    [Theory]
    [InlineData("{}")]
    [InlineData("[]")]
    [InlineData("[1]")]
    [InlineData("[\"a\",\"a\"]")]
    [InlineData("[\" \"]")]
    public void ReadFocusedQuotes_refuses_malformed_lists(string json)
    {
        var path = Path.Combine(CoreSamples.NewFolder(), "f.json");
        File.WriteAllText(path, json);

        Assert.Throws<ArgumentException>(() => Program.ReadFocusedQuotes(path));
    }

    /// <summary>
    /// Each note breaks one rule: an extra property "x", an unknown topic, an http address, an
    /// IP-address host, and a note that is only whitespace.
    /// </summary>
    [Theory]
    [InlineData("{\"topicId\":\"premlcanie\",\"note\":\"n\",\"sourceUrls\":[\"https://a.sk/\"],\"x\":1}")]
    [InlineData("{\"topicId\":\"nic\",\"note\":\"n\",\"sourceUrls\":[\"https://a.sk/\"]}")]
    [InlineData("{\"topicId\":\"premlcanie\",\"note\":\"n\",\"sourceUrls\":[\"http://a.sk/\"]}")]
    [InlineData("{\"topicId\":\"premlcanie\",\"note\":\"n\",\"sourceUrls\":[\"https://127.0.0.1/\"]}")]
    [InlineData("{\"topicId\":\"premlcanie\",\"note\":\" \",\"sourceUrls\":[\"https://a.sk/\"]}")]
    public void ReadPublicResearch_refuses_notes_that_break_a_rule(string json)
    {
        var path = Path.Combine(CoreSamples.NewFolder(), "r.json");
        File.WriteAllText(path, json);

        Assert.Throws<ArgumentException>(() => Program.ReadPublicResearch(path));
    }

    [Fact]
    public void Timeline_splits_documents_by_the_date_in_their_names()
    {
        var folder = CoreSamples.NewFolder();
        // The names cover a date prefix followed by an underscore, a space or a hyphen, a dated
        // file inside a subfolder, and a prefix with month 13 that cannot be a date.
        foreach (var name in new[] { "20240101_a.txt", "20240105_ciel.txt", "20240105 b.txt", "sub/20240201-c.txt", "20241315_zly.txt" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, name))!);
            File.WriteAllText(Path.Combine(folder, name), "text " + name);
        }
        var project = TxtProject.Open(folder);
        var timeline = FilingTimeline.Create(project, Program.ResolveDocument(project.Documents, "20240105_ciel.txt"));

        // The target is dated 2024-01-05, so "20240105 b.txt" goes to SameDay rather than Before.
        // The subfolder file is dated by its own name.
        Assert.Equal(["20240101_a.txt"], timeline.Before.Select(d => d.Document.RelativePath));
        Assert.Equal(["20240105 b.txt"], timeline.SameDay.Select(d => d.Document.RelativePath));
        Assert.Equal(["sub/20240201-c.txt"], timeline.After.Select(d => d.Document.RelativePath));
        // Undated holds documents directly, while the dated lists hold entries that wrap a
        // Document.
        Assert.Equal(["20241315_zly.txt"], timeline.Undated.Select(d => d.RelativePath));
        // A target with no valid date cannot anchor a timeline and is refused.
        Assert.Throws<ArgumentException>(() => FilingTimeline.Create(project, project.Documents.Single(d => d.RelativePath == "20241315_zly.txt")));
    }

    [Fact]
    public void Passages_split_by_lines_keep_their_ids_and_memory_sees_an_edit()
    {
        var folder = CoreSamples.NewFolder();
        var file = Path.Combine(folder, "a.txt");
        // The file has 30 short lines followed by one 1700-character line with no newline after
        // it.
        File.WriteAllText(file, string.Join("\n", Enumerable.Range(1, 30).Select(i => "riadok " + i)) + "\n" + new string('x', 1700));
        File.WriteAllText(Path.Combine(folder, "b.txt"), "iný");
        var memory = ProjectMemory.Open(folder, out var first);
        var passages = first.ReadDocument(first.Documents.Single(d => d.RelativePath == "a.txt").Id);

        Assert.Equal([(1, 24), (25, 30), (31, 31), (31, 31)], passages.Select(p => (p.StartLine, p.EndLine)));
        // Opening the folder again without memory yields the same passage ids in the same order.
        Assert.Equal(passages.Select(p => p.Id), TxtProject.Open(folder).ReadDocument(passages[0].DocumentId).Select(p => p.Id));
        Assert.Equal(["a.txt", "b.txt"], memory.Changes.Added.Order());

        // Appending a line changes a.txt, deleting b.txt removes it, and the new c.txt is added.
        File.AppendAllText(file, "\nnový riadok");
        File.Delete(Path.Combine(folder, "b.txt"));
        File.WriteAllText(Path.Combine(folder, "c.txt"), "tretí");
        var after = ProjectMemory.Open(folder, out var second);

        Assert.Equal(["c.txt"], after.Changes.Added);
        Assert.Equal(["a.txt"], after.Changes.Changed);
        Assert.Equal(["b.txt"], after.Changes.Removed);
        // The project id survives reopening after the changes.
        Assert.Equal(memory.ProjectId, after.ProjectId);
        Assert.Throws<KeyNotFoundException>(() => second.GetPassage(passages[0].Id));
    }

    [Fact]
    public void Files_that_cannot_be_read_are_listed_with_a_reason()
    {
        var folder = CoreSamples.NewFolder();
        File.WriteAllBytes(Path.Combine(folder, "zly.txt"), [0xFF, 0xFE, 0x00, 0xD8]);
        File.WriteAllBytes(Path.Combine(folder, "obraz.bmp"), [1]);
        File.WriteAllBytes(Path.Combine(folder, "pokazeny.docx"), [1, 2]);
        // The archive holds one entry whose path begins with "../".
        File.WriteAllBytes(Path.Combine(folder, "archiv.zip"), CoreSamples.Zip(("../von.txt", "x")));
        ProjectInitializer.Initialize(folder);
        var project = TxtProject.Open(folder);

        Assert.Empty(project.Documents);
        // The statuses follow the order of project.Files, here archiv.zip, obraz.bmp,
        // pokazeny.docx and then zly.txt. None of the four files yields a document, and all four
        // are listed as skipped.
        Assert.Equal(
            [ProjectFileStatus.PendingExtraction, ProjectFileStatus.NotSupported, ProjectFileStatus.Failed, ProjectFileStatus.InvalidText],
            project.Files.Select(f => f.Status));
        // Although the archive's file status is PendingExtraction, its TextStatus is
        // "ArchiveFailed".
        Assert.Equal("ArchiveFailed", project.Files[0].TextStatus);
        Assert.Equal(4, project.SkippedFiles.Count);
    }

    [Fact]
    public void Court_portal_folder_takes_transcripts_and_list_metadata()
    {
        var folder = CoreSamples.EssFolder();
        // The sample folder is recognised as a court-portal folder.
        Assert.Equal(EssFolderKind.Confirmed, EssFolderClassifier.Inspect(new DirectoryInfo(folder)).Kind);
        var project = TxtProject.Open(folder);
        var document = Assert.Single(project.Documents);
        // Only one file becomes a document, its text comes from the transcript, and its display
        // name comes from the list metadata rather than from the file name.
        Assert.Equal("20240102_navrh.pdf", document.RelativePath);
        Assert.Contains("Navrhovateľ", project.ReadFullText(document.Id));
        Assert.Equal("Návrh na začatie konania", project.Metadata.Documents[document.Id].Name);
        Assert.Equal(new EssFilingDate(new DateOnly(2024, 1, 3), true, new DateOnly(2024, 1, 2)), project.EssFilingDates[document.Id]);
    }
}
