/*
 * Carries the outcome of a pairing: a status plus, where a step ran, the session token, the
 * entitlement and profile refresh results, and a usage status code; each optional value defaults
 * to null.
 */
using Torveto.Local.Online;

namespace Torveto.Local.Access;
public sealed class WindowsPairingResult
{
    internal WindowsPairingResult(WindowsPairingStatus status, string? sessionToken = null,
        EntitlementRefreshStatus? entitlementStatus = null, TorvetoIdentityStatus? profileStatus = null,
        int? usageStatusCode = null)
    {
        Status = status; SessionToken = sessionToken; EntitlementStatus = entitlementStatus;
        ProfileStatus = profileStatus; UsageStatusCode = usageStatusCode;
    }
    public WindowsPairingStatus Status { get; }
    public string? SessionToken { get; }
    public EntitlementRefreshStatus? EntitlementStatus { get; }
    public TorvetoIdentityStatus? ProfileStatus { get; }
    public int? UsageStatusCode { get; }
}
