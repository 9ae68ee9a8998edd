/*
 * The shared part of the local page's Content-Security-Policy: only the page's own scripts,
 * styles and images, no plugins, no foreign base or form targets. Each host appends its own
 * connect-src and frame-ancestors.
 */
namespace Torveto.Local.Web;

internal static class LocalWebSecurity
{
    /// <summary>Directives ending with "; " so the host's connect-src can follow.</summary>
    internal const string ContentSecurityPolicy =
        "default-src 'self'; script-src 'self'; style-src 'self'; img-src 'self' data:; " +
        "object-src 'none'; base-uri 'none'; form-action 'self';";
}
