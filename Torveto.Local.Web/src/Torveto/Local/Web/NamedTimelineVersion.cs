/*
 * Stores one named, exported timeline snapshot with its project, scope, filters and events.
 */
using System.Text.Json.Serialization;

namespace Torveto.Local.Web;

internal sealed record NamedTimelineVersion(string Id, string Name,
	DateTimeOffset ExportedAt, string ProjectId, string ProjectName,
	string ScopeLabel, string ScopeKey, string[] FilterSummary,
	ResearchTimelineEvent[] Events) {
	/// <summary>
	/// The summary keeps only the event count, not the events themselves.
	/// </summary>
	internal NamedTimelineVersionItem Summary() =>
		new NamedTimelineVersionItem(Id, Name, ExportedAt, ScopeLabel, Events.Length);
}
