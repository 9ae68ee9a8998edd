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
    int? StartOffset = null);
