/*
 * Defines private chat data: list entries with only the ID and first question, full records with a
 * sequence, scope and payload, and a fixed-message conflict error.
 */
using Torveto.Local.Identity;
using Microsoft.Data.Sqlite;

namespace Torveto.Local.Identity.Sqlite;

public sealed record PrivateChatListEntry(
    Guid Id,
    string FirstQuestion);

public sealed record PrivateChatRecord(
    long Sequence,
    Guid Id,
    string Question,
    string Scope,
    string Payload);

public sealed class PrivateChatChangedException() : InvalidOperationException(
    "Chat sa medzitým zmenil. Načítajte ho znova.");
