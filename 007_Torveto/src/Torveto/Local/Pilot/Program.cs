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
/// </summary>
internal sealed record ResearchProgress(
    string Phase, string? DocumentPath, int UnitsTotal, int UnitsCompleted,
    int DocumentsTotal, int DocumentsCompleted, DateTime PhaseStartedUtc,
    long TextBytesTotal = 0, long TextBytesCompleted = 0,
    double ElapsedSeconds = 0, double? RemainingSecondsMin = null,
    double? RemainingSecondsMax = null);
