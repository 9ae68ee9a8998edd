/*
 * Describes one catalog entry: model name, label, size in bytes and source URL.
 */
using System.Text.Json.Serialization;

namespace Torveto.Local.Web;

internal sealed record OllamaCatalogModel(string Model, string Label, long SizeBytes,
	string SourceUrl);
