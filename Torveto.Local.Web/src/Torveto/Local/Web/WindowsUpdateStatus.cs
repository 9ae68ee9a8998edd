/*
 * Declares the update status snapshot returned to callers, including optional release link.
 */
using System;

namespace Torveto.Local.Web;

internal sealed record WindowsUpdateStatus(
    string InstalledVersion,
    string Status,
    DateTimeOffset? CheckedAtUtc,
    bool CanInstall,
    bool Installing,
    WindowsUpdateReleaseLink Release);
