/*
 * The rules answers rest on: how the model client maps server and output faults, the review that
 * keeps only statements whose quotes stand verbatim in their cited sources, the IBAN checksum,
 * question classification, and how a selection is cut into batches.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using LocalArchiveQa;
using Torveto.Local;
using Torveto.Local.Pilot;
using Torveto.Local.Pilot.Commands;

public sealed class AskRulesTests
{
    /// <summary>
    /// An object with one required boolean ok and no other properties; the reply {"ok":"yes"} below
    /// breaks it by type.
    /// </summary>
    private const string Schema = """{"type":"object","additionalProperties":false,"required":["ok"],"properties":{"ok":{"type":"boolean"}}}""";

    /// <summary>
    /// Answers every request with the same status and body, whatever was sent.
    /// </summary>
    private sealed class Reply(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }

    /// <summary>
    /// Builds a chat reply body: the assistant message content plus done and done_reason, which is
    /// how the client tells a finished answer from one cut off at length.
    /// </summary>
    private static string Chat(string content, string reason = "stop") =>
        JsonSerializer.Serialize(new { message = new { role = "assistant", content }, done = true, done_reason = reason });

    /// <summary>
    /// Ignores the prompts and schema and deserializes one fixed JSON into whatever type the caller
    /// asks for.
    /// </summary>
    private sealed class Verdicts(string json) : ILocalModel
    {
        public string ModelName => "test";
        public Task<T> GenerateAsync<T>(string system, string input, string schema, CancellationToken cancellationToken) =>
            Task.FromResult(JsonSerializer.Deserialize<T>(json)!);
    }

    /// <summary>
    /// Rows: content that is not JSON and JSON that breaks the schema both give
    /// ModelOutputException; truncated JSON with done_reason length gives
    /// ModelOutputLimitException; a 500 status gives HttpRequestException naming the status.
    /// </summary>
    [Theory]
    [InlineData(200, "not json", "stop", typeof(ModelOutputException))]
    [InlineData(200, "{\"ok\":\"yes\"}", "stop", typeof(ModelOutputException))]
    [InlineData(200, "{\"ok\":true", "length", typeof(ModelOutputLimitException))]
    [InlineData(500, "", "stop", typeof(HttpRequestException))]
    public async Task Client_maps_faulty_replies(int status, string content, string reason, Type expected)
    {
        var transport = new Reply((HttpStatusCode)status, status == 200 ? Chat(content, reason) : "{}");
        using var client = new OllamaClient("qwen3:4b", 256, OllamaConnection.Local().CreateClient(null, transport));
        var exception = await Assert.ThrowsAnyAsync<Exception>(() => client.GenerateAsync<JsonElement>("s", "i", Schema, default));
        // ThrowsAnyAsync accepts any exception and IsType then requires the exact type, so a
        // subclass of the expected type would fail the row.
        Assert.IsType(expected, exception);
        if (status == 500) Assert.Contains("(HTTP 500)", exception.Message);
    }

    [Fact]
    public async Task Client_reads_a_conforming_reply_and_a_token_needs_https()
    {
        using var client = new OllamaClient("qwen3:4b", 256, OllamaConnection.Local().CreateClient(null, new Reply(HttpStatusCode.OK, Chat("{\"ok\":true}"))));
        Assert.True((await client.GenerateAsync<JsonElement>("s", "i", Schema, default)).GetProperty("ok").GetBoolean());
        // A token paired with a plain http address is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => OllamaConnection.Office("http://ollama.kancelaria.example:11434", "token-1234567890abcdef"));
    }

    [Fact]
    public async Task Review_keeps_only_statements_whose_quotes_stand_in_their_cited_sources()
    {
        var sources = new Dictionary<string, SourcePassage>
        {
            ["S1"] = new("p1", "d1", "zmluva.txt", 1, 2, "Prenajímateľ: Ján Novák.\nNájomné je 500 eur."),
            ["S2"] = new("p2", "d2", "list.txt", 1, 1, "Nájomca je Peter Malý.")
        };
        // The test relies on verdicts C1 to C4 answering these four statements in order.
        AskStatement[] statements = [new("Prenajímateľom je Ján Novák.", ["S1"]), new("Nájomné je 600 eur.", ["S1"]),
            new("Nájomcom je Peter Malý.", ["S2"]), new("Nájomné je 500 eur.", ["S1"])];
        var model = new Verdicts("""
            {"verdicts":[
              {"id":"C1","supported":true,"relevant":true,"quotes":[{"sourceId":"S1","text":"Prenajímateľ: Ján Novák."}]},
              {"id":"C2","supported":true,"relevant":true,"quotes":[{"sourceId":"S1","text":"Nájomné je 600 eur."}]},
              {"id":"C3","supported":true,"relevant":true,"quotes":[{"sourceId":"S1","text":"Nájomné je 500 eur."}]},
              {"id":"C4","supported":false,"relevant":true,"quotes":[]}]}
            """);
        // Traced: C1 quotes S1 verbatim and is kept; C2 quotes 600 eur, which S1 does not contain;
        // C3 quotes S1 although its statement cites only S2; C4 is marked unsupported. So one
        // statement survives.
        var kept = await AnswerSupportReview.ReviewAsync(statements, sources, model, default, "Kto je prenajímateľ?");
        var statement = Assert.Single(kept);
        Assert.Equal("Prenajímateľom je Ján Novák.", statement.Text);
        // Its single piece of evidence starts at index 0 because the quoted line opens S1's text.
        Assert.Equal(0, Assert.Single(statement.Evidence!).StartIndex);
    }

    [Theory]
    [InlineData("SK31 1200 0000 1987 4263 7541", "answered")]
    [InlineData("SK31 1200 0000 1987 4263 7542", "no_supported_answer")]
    public void Iban_answers_need_a_valid_checksum_inside_the_quote(string iban, string status)
    {
        // The two IBANs differ only in the last digit, so exactly one passes the IBAN mod-97
        // check; the failing one turns an answered result into no_supported_answer.
        var passage = new SourcePassage("p1", "d1", "faktura.txt", 1, 1, "IBAN dodávateľa: " + iban);
        // Only the status and the one statement with its evidence matter to the review; the other
        // positional values just fill the record.
        var answer = new AskResult("p", DateTime.UtcNow, "Aký je IBAN dodávateľa?", "m", true, "answered", "retrieved_passages",
            new AskCoverage(1, 1, 0, 0, true, 1, 1, 1, 1, 0, false),
            [new AskStatement("IBAN dodávateľa je " + iban + ".", ["S1"], [new AskEvidence("S1", passage.Text, 0)])],
            [new AskSource("S1", passage, "h", true)], 0, new AskPerformance(0, 0, 0, 0, 0, []), null);
        Assert.Equal(status, IbanAnswerReview.Apply(answer).Status);
    }

    [Theory]
    [InlineData("Aké je výrobné číslo kotla?", true, false)]
    [InlineData("Aký vzťah má svedok k žalovanému?", false, true)]
    [InlineData("Kto je prenajímateľ?", false, true)]
    [InlineData("Aká je výška nájomného?", false, false)]
    public void Questions_are_classified_for_their_path(string question, bool serial, bool direct)
    {
        // Rows: a serial-number question is classified as Serial; questions about who someone is
        // or how a witness relates to a party may take the direct path; a question about the rent
        // amount takes neither.
        Assert.Equal(serial, QuestionEvidence.Classify(question) == QuestionEvidence.Kind.Serial);
        Assert.Equal(direct, DirectDocumentChatWorkflow.CanAnswer(question));
    }

    [Fact]
    public void Batches_cut_each_selected_document_and_need_a_selection()
    {
        var folder = CoreSamples.NewFolder();
        // 120 lines give the long document several passages, while the short document stays
        // unselected and must appear in no part.
        File.WriteAllText(Path.Combine(folder, "dlhy.txt"), string.Join('\n', Enumerable.Range(1, 120).Select(i => $"Riadok {i} zmluvy o nájme.")));
        File.WriteAllText(Path.Combine(folder, "kratky.txt"), "Krátka poznámka o nájme.");
        var project = TxtProject.Open(folder);
        var longDocument = project.Documents.Single(d => d.RelativePath == "dlhy.txt");
        // The last argument caps the passages in each part, as the assertions below check.
        var parts = BatchWorkflow.Plan(project, "Aké je nájomné?", [new SelectedDocument(longDocument.Id, longDocument.Sha256)], 2);
        // The parts cover the whole document: their passage counts add up to what ReadDocument
        // returns, and they are numbered 1 to n without gaps.
        Assert.Equal(project.ReadDocument(longDocument.Id).Count, parts.Sum(p => p.Passages.Count));
        Assert.All(parts, p => Assert.True(p.DocumentId == longDocument.Id && p.Passages.Count <= 2));
        Assert.Equal(Enumerable.Range(1, parts.Count), parts.Select(p => p.Number));
        // An empty selection is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => BatchWorkflow.Plan(project, "Aké je nájomné?", [], 2));
    }
}
