/*
 * Records a fact with its quoted evidence, its line span and an optional offset that is left out
 * of JSON when null.
 */
using System.Text.Json.Serialization;

internal sealed record WholeResearchFact(
    string Text,
    string Quote,
    int FirstLine,
    int LastLine,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? StartOffset = null)
{
    /// <summary>The outcome of the driver's check, stamped on facts a synthesis keeps.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DriverQualityReview? QualityReview { get; init; }
    /// <summary>First line of the quote, as a synthesis reads a fact's location.</summary>
    [JsonIgnore] public int? LocationStart => FirstLine;
    /// <summary>Last line of the quote.</summary>
    [JsonIgnore] public int? LocationEnd => LastLine;
}

/// <summary>Outcome ("accepted" or "rejected"), the reason shown and the problems found.</summary>
internal sealed record DriverQualityReview(string Outcome, string Reason, IReadOnlyList<string> Issues);
