/*
 * Defines timeline records: a dated finding, and a term group whose Manual and Renamed flags are
 * omitted from JSON when false.
 */
namespace Torveto.Local.Pilot;

internal sealed record TimelineValue(DateOnly Date, string Finding);
internal sealed record TimelineTermGroup(string Id, string Label,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] bool Manual = false,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] bool Renamed = false);
