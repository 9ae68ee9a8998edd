/*
 * Immutable positional records carry a cloud research run's estimated ranges and a snapshot of its
 * progress.
 */
namespace Torveto.Local.Pilot;

/// <summary>
/// Costs, bytes and durations come as min/max pairs, and StoreResponses defaults to true.
/// </summary>
internal sealed record ResearchCloudEstimate(
    string PolicyId, string Model, string Currency,
    decimal CostMin, decimal CostMax,
    long TransferBytesMin, long TransferBytesMax,
    long SecondsMin, long SecondsMax,
    DateTime ExpiresUtc, int SecondsPerCallMin, int SecondsPerCallMax,
    bool StoreResponses = true, string? PromptVersion = null);
/// <summary>
/// The remaining-time bounds default to null, and the byte counts and elapsed time default to zero.
/// A value type, so a job can copy the latest snapshot and stamp its own clock on the copy. The
/// other constructors are the forms the research passes report in.
/// </summary>
internal readonly record struct ResearchProgress(
    string Phase, string? DocumentPath, int UnitsTotal, int UnitsCompleted,
    int DocumentsTotal, int DocumentsCompleted, DateTime PhaseStartedUtc,
    long TextBytesTotal = 0, long TextBytesCompleted = 0,
    double ElapsedSeconds = 0, double? RemainingSecondsMin = null,
    double? RemainingSecondsMax = null)
{
    /// <summary>A phase with an optional detail, as the passage-profile pass reports it.</summary>
    internal ResearchProgress(string phase, string? detail = null)
        : this(phase, detail, 0, 0, 0, 0, DateTime.UtcNow)
    {
        Detail = detail;
    }

    /// <summary>A local whole-document pass: mode, stage, unit, document and byte counters.</summary>
    internal ResearchProgress(string mode, string phase, int unitsCompleted, int unitsTotal,
        int documentsCompleted, int documentsTotal, long textBytesCompleted, long textBytesTotal,
        IReadOnlyList<string> warnings, string? documentPath)
        : this(phase, documentPath, unitsTotal, unitsCompleted, documentsTotal, documentsCompleted,
            DateTime.UtcNow, textBytesTotal, textBytesCompleted)
    {
        Mode = mode;
        Warnings = warnings;
    }

    /// <summary>
    /// A batched whole-document pass: the prompt version, byte, document, unit and token counters,
    /// then the current documents and the retry, review and pass counters.
    /// </summary>
    internal ResearchProgress(string phase, string mode, long textBytesCompleted, long textBytesTotal,
        int documentsTotal, int documentsCompleted, int plannedUnits, int estimatedInputTokens,
        int unitsCompleted, int unitsTotal, int reservedOutputTokens, string? documentPath,
        int retries, int reviewCalls, int acceptedFacts, int rejectedFacts, string? warning,
        int attempt, int pass, int passes)
        : this(phase, documentPath, unitsTotal, unitsCompleted, documentsTotal, documentsCompleted,
            DateTime.UtcNow, textBytesTotal, textBytesCompleted)
    {
        Mode = mode;
        EstimatedInputTokens = estimatedInputTokens;
        ReservedOutputTokens = reservedOutputTokens;
        Warnings = warning is null ? [] : [warning];
    }

    /// <summary>"whole", a prompt version, or the estimate model of the passage pass.</summary>
    public string? Mode { get; init; }
    public string? Detail { get; init; }
    public int Percent { get; init; }
    public int EstimatedInputTokens { get; init; }
    public int ReservedOutputTokens { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>Progress of the passage pass with its time estimate and the inputs behind it.</summary>
    internal static ResearchProgress ForDocuments(string projectRoot, string logDirectory, int percent,
        string phase, string detail, TimeSpan? remaining, EtaInputs inputs, DocumentWorkRates rates,
        string estimateModel) =>
        new(phase, null, inputs.RemainingUnits + inputs.FinishedUnits, inputs.FinishedUnits, 0, 0,
            DateTime.UtcNow, ElapsedSeconds: inputs.Elapsed.TotalSeconds,
            RemainingSecondsMin: remaining?.TotalSeconds, RemainingSecondsMax: remaining?.TotalSeconds)
        {
            Detail = detail,
            Percent = percent,
            Mode = estimateModel
        };

    /// <summary>The final report of the passage pass.</summary>
    internal static ResearchProgress Completed(string projectRoot, string logDirectory) =>
        new("completed", null, 0, 0, 0, 0, DateTime.UtcNow, RemainingSecondsMin: 0, RemainingSecondsMax: 0)
        {
            Percent = 100
        };
}
