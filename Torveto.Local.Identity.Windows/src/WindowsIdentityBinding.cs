/*
 * Turns an authenticated Windows token into an external identity keyed by its user SID string, or
 * returns null for anonymous, system, guest or unauthenticated tokens.
 */
namespace Torveto.Local.Identity.Windows;
using System;
using System.Runtime.Versioning;
using System.Security.Principal;

[SupportedOSPlatform("windows")]
public static class WindowsIdentityBinding
{
    public static ExternalIdentity? FromAuthenticatedToken(WindowsIdentity? identity)
    {
        if (identity is null) return null;
        try
        {
            if (!identity.IsAuthenticated || identity.IsAnonymous || identity.IsSystem || identity.IsGuest)
                return null;
            SecurityIdentifier? sid = identity.User;
            return sid is null ? null : new ExternalIdentity(ExternalIdentityKinds.WindowsSidIssuer, sid.Value);
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Token queries that fail with any of the three caught exception types yield null
            // rather than propagating to the caller.
            return null;
        }
    }
}
