/*
 * The small measures behind the passage build's time estimate: smoothed rates, an output factor
 * that adapts to what the model really writes, the rates and inputs a progress report carries, a
 * stopwatch for one unit, and the exception a stopped build ends with.
 */
using System.Diagnostics;

/// <summary>An exponentially weighted average of amount / basis, over samples with a positive basis.</summary>
internal sealed class EwmaRate(double weight)
{
    private bool observed;

    /// <summary>The smoothed rate; zero until the first sample.</summary>
    internal double Value { get; private set; }

    internal void Observe(double amount, double basis)
    {
        if (basis <= 0 || double.IsNaN(amount)) return;
        var sample = amount / basis;
        Value = observed ? Value + weight * (sample - Value) : sample;
        observed = true;
    }
}

/// <summary>How many times the expected output the model writes; starts at the given factor.</summary>
internal sealed class AdaptiveOutputFactor(double initial)
{
    private readonly EwmaRate rate = new(0.25);

    internal double Value => rate.Value > 0 ? rate.Value : initial;

    internal void Observe(double actualUnits, double expectedUnits) => rate.Observe(actualUnits, expectedUnits);
}

/// <summary>Output per unit, per text kilobyte and per kilobyte-second of generation.</summary>
internal sealed record WorkComponentRates(double PerUnit, double PerTextKilobyte, double PerKilobyteSecond);

/// <summary>The rates of one passage build: units per second, generation, vocabulary and timeline work.</summary>
internal sealed record DocumentWorkRates(double UnitsPerSecond, WorkComponentRates Generation,
    WorkComponentRates Vocabulary, WorkComponentRates Timeline, double VocabularyFactor, double TimelineFactor);

/// <summary>What an estimate rests on: remaining and finished units, times and the planned size.</summary>
internal sealed record EtaInputs(int RemainingUnits, int FinishedUnits, TimeSpan LastUnit, TimeSpan Elapsed,
    int PlannedUnits, int PlannedTextBytes, double GenerationSeconds, bool DimensionsChanged);

internal enum ResearchEtaModel { AdaptiveDocuments }

/// <summary>Measures one unit from the monotonic timestamp, unaffected by other threads' waits.</summary>
internal sealed class ContentionTolerantStopwatch : IDisposable
{
    private readonly long started = Stopwatch.GetTimestamp();

    internal static ContentionTolerantStopwatch StartNew() => new();

    internal TimeSpan Elapsed => Stopwatch.GetElapsedTime(started);

    public void Dispose() { }
}

/// <summary>A research build stopped by an error; the parts finished before it stay saved.</summary>
internal sealed class ResearchInterrupted(string message, Exception inner)
    : InvalidOperationException(message, inner);
