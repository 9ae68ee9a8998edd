/*
 * Holds one device pairing in progress, backed by either a remote PairingAttempt or a legacy
 * desktop attempt, and exposes the code, address, expiry and poll interval.
 */
using Torveto.Local.Identity;
using Torveto.Local.Online;

namespace Torveto.Local.Access;
public sealed class WindowsPairingAttempt
{
    internal WindowsPairingAttempt(object owner, ExternalIdentity windows, PairingAttempt remote)
    { Owner = owner; Windows = windows; Remote = remote; }
    internal WindowsPairingAttempt(object owner, ExternalIdentity windows, LegacyDesktopPairingAttempt legacy)
    { Owner = owner; Windows = windows; Legacy = legacy; }
    internal object Owner { get; }
    internal ExternalIdentity Windows { get; }
    internal PairingAttempt? Remote { get; }
    internal LegacyDesktopPairingAttempt? Legacy { get; }
    /// <summary>
    /// Each constructor sets exactly one source, so these fall back to Legacy only when Remote is
    /// absent; a legacy attempt always polls every 3 seconds.
    /// </summary>
    public string UserCode => Remote?.UserCode ?? Legacy!.UserCode;
    public Uri VerificationUri => Remote?.VerificationUri ?? Legacy!.LoginUri;
    public DateTimeOffset ExpiresUtc => Remote?.ExpiresUtc ?? Legacy!.ExpiresUtc;
    public int IntervalSeconds => Remote?.IntervalSeconds ?? 3;
}
