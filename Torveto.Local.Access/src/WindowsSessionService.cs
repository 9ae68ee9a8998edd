/*
 * Issues a local session for a Windows identity only when it maps to an active local user who is
 * allowed to use the product; the pairing service calls the internal overload with the user it has
 * just linked.
 */
using System.Security.Principal;
using Torveto.Local.Identity;
using Torveto.Local.Identity.Windows;
using Torveto.Local.Identity.Sqlite;

namespace Torveto.Local.Access;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsSessionService(
    SessionRegistry sessions,
    IdentityStore identities,
    IProductAccess productAccess,
    TimeSpan sessionLifetime
) {
    private SessionRegistry sessions = sessions;
    private IdentityStore identities = identities;
    private IProductAccess productAccess = productAccess;
    private TimeSpan sessionLifetime = sessionLifetime;
    /// <summary>
    /// Entry point for later sign-ins: an unauthenticated token is refused with the same message as
    /// an unknown user, so callers cannot tell the two cases apart.
    /// </summary>
    public string StartFromVerifiedWindowsToken(WindowsIdentity identity) {
        var external = WindowsIdentityBinding.FromAuthenticatedToken(identity);
        if (external is null) throw Denied();
        return StartFromVerifiedIdentity(external);
    }

    internal string StartFromVerifiedIdentity(ExternalIdentity external, Guid? expectedUser = null) {
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(identities);
        ArgumentNullException.ThrowIfNull(productAccess);
        // Windows proves only the external identity. Reject an unknown link, a
        // different user than expected or a disallowed product before issuing a session.
        var user = identities.FindActiveUser(external.Issuer, external.Subject);
        if (user is null || (expectedUser is not null && expectedUser != user) ||
            !productAccess.IsAllowed(user.Value)) throw Denied();
        // The lifetime comes from the constructor, and the returned string is whatever the
        // registry issues for this user.
        return sessions.Issue(user.Value, sessionLifetime);
    }

    private static UnauthorizedAccessException Denied() => new("User or entitlement unavailable.");
}
