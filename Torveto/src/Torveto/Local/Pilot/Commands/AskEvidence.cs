/*
 * Declares one immutable record used within this assembly; its instances compare by their values,
 * not by reference.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torveto.Local.Pilot.Commands;

/// <summary>
/// Two instances with equal SourceId, Text and StartIndex are equal and have the same hash code.
/// </summary>
internal sealed record AskEvidence(string SourceId, string Text, int StartIndex);
