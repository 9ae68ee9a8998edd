/*
 * Marks the static host class as Windows-only and fixes the request header name that identifies
 * sessions.
 */
using Torveto.Local.Licensing;
using Torveto.Local.Access;
using Torveto.Local.Pilot;
using Torveto.Local.Identity;
using Torveto.Local.Identity.Windows;
using Torveto.Local.Online;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static partial class WindowsWebHost
{
    /// <summary>
    /// HTTP header names are case-insensitive, so any casing of this name is the same header.
    /// </summary>
    private const string SessionHeader = "X-Torveto-Session";
}
