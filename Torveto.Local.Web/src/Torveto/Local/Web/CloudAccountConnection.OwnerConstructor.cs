/*
 * Creates the link of one local user to one cloud account: the cloud account id, a session saved
 * earlier (if any) and a single-use pairing proof with its expiry, which the next session request
 * tries first.
 */
namespace Torveto.Local.Web;

internal sealed partial class CloudAccountConnection
{
    internal CloudAccountConnection(Guid ownerId, LocalCloudSession? session, string? pairingProof,
        DateTimeOffset? proofExpiresAt, Func<DateTimeOffset>? clock = null) : this(clock)
    {
        if (ownerId == Guid.Empty) throw new ArgumentException("Chýba cloudový účet.", nameof(ownerId));
        OwnerId = ownerId;
        Session = session;
        this.pairingProof = pairingProof;
        this.proofExpiresAt = pairingProof is null ? default : proofExpiresAt ?? default;
    }
}
