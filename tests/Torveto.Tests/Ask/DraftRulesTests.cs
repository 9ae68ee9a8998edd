/*
 * The rules a reply draft rests on before and around the model: points may name only the excerpts
 * the filing offered, and a filing larger than the prompt budget is refused before any call.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Torveto.Local.Pilot;

public sealed class DraftRulesTests
{
    /// <summary>
    /// Counts requests and answers each one with the same assistant content and done_reason stop.
    /// </summary>
    private sealed class Recorder(string content) : HttpMessageHandler
    {
        public int Calls { get; private set; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Calls++;
            var body = JsonSerializer.Serialize(new { message = new { role = "assistant", content }, done = true, done_reason = "stop" });
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>
    /// Builds a project with one filing; Single also checks that the folder yields exactly one
    /// document.
    /// </summary>
    private static (TxtProject Project, ProjectDocument Target) Filing(string text)
    {
        var folder = CoreSamples.NewFolder();
        File.WriteAllText(Path.Combine(folder, "20240301_zaloba.txt"), text);
        var project = TxtProject.Open(folder);
        return (project, project.Documents.Single());
    }

    [Fact]
    public async Task Points_may_name_only_offered_excerpts()
    {
        var (project, target) = Filing("Žalobca tvrdí, že žalovaný kúpnu cenu 10 000 eur neuhradil.\n");
        // The reply names excerpt E9, which the one-sentence filing is not expected to offer, so
        // the run fails with ModelOutputException.
        var transport = new Recorder("""{"points":[{"excerptId":"E9","searchQuery":"platba"}]}""");
        using var model = new OllamaClient("qwen3:4b", 512, OllamaConnection.Local().CreateClient(null, transport));
        await Assert.ThrowsAsync<ModelOutputException>(() =>
            ResponseWorkflow.RunAsync(project, target, "žalovaný", "Vyjadri sa.", model, null, default));
        // One request means the check comes after the model has answered and no retry follows.
        Assert.Equal(1, transport.Calls);
    }

    [Fact]
    public async Task A_filing_over_the_prompt_budget_is_refused_before_any_call()
    {
        // 400 numbered lines make the filing too large for the prompt; the refusal must come
        // before any request, which Calls staying at 0 shows.
        var (project, target) = Filing(string.Join('\n', Enumerable.Range(1, 400).Select(i => $"Bod {i}: žalobca tvrdí, že žalovaný neuhradil faktúru.")));
        var transport = new Recorder("{}");
        using var model = new OllamaClient("qwen3:4b", 512, OllamaConnection.Local().CreateClient(null, transport));
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ResponseWorkflow.RunAsync(project, target, "žalovaný", "Vyjadri sa.", model, null, default));
        Assert.Contains("nezmestí", refusal.Message);
        Assert.Equal(0, transport.Calls);
    }
}
