/*
 * Declares a sealed positional record with init-only properties, visible only within this
 * assembly.
 */
using System;

internal sealed record HistoryItem(string Id, DateTime CreatedUtc, string Question, AskResult Answer);
