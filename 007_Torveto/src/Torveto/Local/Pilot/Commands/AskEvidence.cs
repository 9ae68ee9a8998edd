/*
 * Declares one immutable record used within this assembly; its instances compare by their values,
 * not by reference.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Torveto.Local.Pilot.Attachments;
using Torveto.Local.Pilot.Benchmarking;
using Torveto.Local.Pilot.Chunking;
using Torveto.Local.Pilot.Context;
using Torveto.Local.Pilot.Cases;
using Torveto.Local.Pilot.Extractors;
using Torveto.Local.Pilot.Indexing;
using Torveto.Local.Pilot.Llm;
using Torveto.Local.Pilot.Retrieval;
using Torveto.Local.Pilot.Sources;

namespace Torveto.Local.Pilot.Commands;

/// <summary>
/// Two instances with equal SourceId, Text and StartIndex are equal and have the same hash code.
/// </summary>
internal sealed record AskEvidence(string SourceId, string Text, int StartIndex);
