/*
 * Plain enums and immutable positional records with no behavior; the records compare by value, so
 * two instances with equal fields are equal.
 */
namespace Torveto.Local.Online;

public enum OnlineEntitlementStatus { Verified, Rejected, Unavailable, InvalidResponse, InvalidEntitlement, CheckpointFailure }
public enum TorvetoIdentityStatus { Resolved, Rejected, Unavailable, UnexpectedResponse, CheckpointFailure }
/// <summary>
/// Unlike PairingStatus below, this set has no Denied state.
/// </summary>
public enum LegacyDesktopPairingStatus { Pending, Confirmed, Expired }
public enum PairingStatus { Pending, Authorized, Denied, Expired }
public sealed record LocalCloudAnswerDocumentRef(string DocumentId, string SourceSha256, string PreparedHash);
public sealed record LocalCloudFullDocument(string DocumentId, string Text);
public sealed record LocalCloudAnswerFact(string Text, string Quote, int FirstLine, int LastLine);
