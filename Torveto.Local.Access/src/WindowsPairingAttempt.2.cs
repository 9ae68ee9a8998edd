/*
 * Handle returned by pairing start and passed back on every poll; each constructor fills exactly
 * one of Remote or Legacy, and ExpiresUtc reads from whichever one is set.
 */
using System.Security.Principal;
using Torveto.Local.Identity;
using Torveto.Local.Online;

namespace Torveto.Local.Access;

public sealed class WindowsPairingAttempt {
    internal WindowsPairingAttempt(object owner, ExternalIdentity windows, PairingAttempt remote) {
        Owner = owner;
        Windows = windows;
        Remote = remote;
    }

    internal WindowsPairingAttempt(object owner, ExternalIdentity windows,
        LegacyDesktopPairingAttempt legacy) {
        Owner = owner;
        Windows = windows;
        Legacy = legacy;
    }

    /// <summary>
    /// Compared by reference against the creating service's token.
    /// </summary>
    internal object Owner { get; }
    internal ExternalIdentity Windows { get; }
    internal PairingAttempt? Remote { get; }
    internal LegacyDesktopPairingAttempt? Legacy { get; }

    public DateTimeOffset ExpiresUtc => Legacy?.ExpiresUtc ?? Remote!.ExpiresUtc;
}
