/*
 * The state of one account's link to the online service, as CloudAccountConnection records it and
 * the Windows host turns into a reply. Unknown is the default: no attempt has settled it yet.
 */
namespace Torveto.Local.Web;

/// <summary>
/// Outcome of the last attempt to get a cloud session for one account.
/// </summary>
internal enum CloudConnectionStatus
{
    Unknown,
    Connected,
    NotConnected,
    Expired,
    Rejected,
    AccessDenied,
    InvalidResponse,
    Unavailable
}
