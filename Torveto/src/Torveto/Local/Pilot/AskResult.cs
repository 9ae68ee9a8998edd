/*
 * The records an answer is made of: the saved result of one question with its coverage, sources,
 * timings and the exact inputs it was built from, and a local model wrapper that times each call.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Serialization;

namespace Torveto.Local.Pilot;

/// <summary>One answered question as saved and shown; the optional tail is null where a workflow has no value.</summary>
internal sealed record AskResult(
    string ProjectId,
    DateTime CreatedUtc,
    string Question,
    string Model,
    bool ModelCalled,
    string Status,
    string Mode,
    AskCoverage Coverage,
    IReadOnlyList<AskStatement> Statements,
    IReadOnlyList<AskSource> Sources,
    int RejectedStatements,
    AskPerformance Performance,
    IReadOnlyList<ProjectDocument>? SelectedDocuments,
    BatchReport? Batch = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? KnowledgeWarning = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<AskUserFact>? UserFacts = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Warning = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] AskInputs? Inputs = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ResearchTimelineEvent? Timeline = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<ResearchTimelineEvent>? Timelines = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? UserFactsRequired = null);

/// <summary>The documents an answer was built from, so it can be rechecked against changed text.</summary>
internal sealed record AskInputs(string Mode, IReadOnlyList<AskInputDocument> Documents, string? FallbackReason = null);

internal sealed record AskInputDocument(
    string DocumentId,
    string RelativePath,
    string Sha256,
    int? PassageCount,
    string PreparedTextSha256,
    int? ProfileFactCount = null,
    int? SectionFactCount = null,
    int? SectionCount = null);

/// <summary>Milliseconds spent in each stage of one answer, and every model call.</summary>
internal sealed record AskPerformance(
    double ScanMilliseconds,
    double SelectionMilliseconds,
    double GenerationMilliseconds,
    double ReviewMilliseconds,
    double TotalMilliseconds,
    IReadOnlyList<ModelCallTiming> Calls);

internal sealed record ModelCallTiming(string Stage, double Milliseconds, int PromptBytes);

/// <summary>
/// Passes calls to the inner model and records each one's stage, time and prompt size; Stage can be
/// changed between calls so one meter covers generation and review.
/// </summary>
internal sealed class MeasuredLocalModel(ILocalModel model, Action<string>? progress) : ILocalModel
{
    private readonly List<ModelCallTiming> calls = [];

    public string Stage { get; set; } = "generation";

    public string ModelName => model.ModelName;

    public IReadOnlyList<ModelCallTiming> Calls { get { lock (calls) return calls.ToArray(); } }

    public async Task<T> GenerateAsync<T>(string system, string input, string schema, CancellationToken cancellationToken)
    {
        var stage = Stage;
        progress?.Invoke(stage == "review" ? "Overujem odpoveď modelom…" : "Model pripravuje odpoveď…");
        var timer = Stopwatch.StartNew();
        try
        {
            return await model.GenerateAsync<T>(system, input, schema, cancellationToken);
        }
        finally
        {
            lock (calls)
                calls.Add(new ModelCallTiming(stage, timer.Elapsed.TotalMilliseconds,
                    Encoding.UTF8.GetByteCount(system) + Encoding.UTF8.GetByteCount(input)));
        }
    }
}
