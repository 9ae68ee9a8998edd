/*
 * Positional record bundling one account's profile values, compared by value.
 */
using System;

namespace Torveto.Local.Identity.Sqlite
{
    /// <summary>
    /// UpdatedUtc may be left out and is then null; ValidUntilUtc must always be passed, even as
    /// null.
    /// </summary>
    public sealed record TorvetoAccountProfile(string DisplayName, string Email, string Plan, DateTimeOffset? ValidUntilUtc, DateTimeOffset? UpdatedUtc = null);
}
