/*
 * Immutable records describe devices, history and answer jobs, while the session is a plain class
 * whose two token strings are internal, so only this assembly can read them. Expiry times and the
 * device id stay public.
 */
namespace Torveto.Local.Online;

/// <summary>
/// Device id, refresh token and refresh expiry all default to null, so a session built from just an
/// access token and expiry has no refresh data.
/// </summary>
public sealed class LocalCloudSession(
    string accessToken,
    DateTimeOffset expiresAtUtc,
    Guid? deviceId = null,
    string? refreshToken = null,
    DateTimeOffset? refreshExpiresAtUtc = null)
{
    internal string AccessToken { get; } = accessToken;
    public DateTimeOffset ExpiresAtUtc { get; } = expiresAtUtc;
    public Guid? DeviceId { get; } = deviceId;
    internal string? RefreshToken { get; } = refreshToken;
    public DateTimeOffset? RefreshExpiresAtUtc { get; } = refreshExpiresAtUtc;
}

public sealed record LocalCloudDevice(
    Guid DeviceId,
    string Name,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset? RevokedAtUtc);

/// <summary>
/// CurrentDeviceId is stored apart from Devices, and nothing here requires it to match an entry.
/// </summary>
public sealed record LocalCloudDeviceList(
    Guid CurrentDeviceId,
    LocalCloudDevice[] Devices);

public sealed record LocalCloudHistoryThread(
    string ThreadId,
    Guid ProjectId,
    Guid ChatId,
    string Title,
    string CreatedVia = "local",
    bool Archived = false);

public sealed record LocalCloudHistoryPage(
    LocalCloudHistoryThread[] Threads,
    string? NextCursor);

public sealed record LocalCloudHistoryDetail(
    string ThreadId,
    LocalCloudHistoryMessage[] Messages,
    bool Archived = false);

/// <summary>
/// RequestedDocuments defaults to null rather than an empty array.
/// </summary>
public sealed record LocalCloudJobStatus(
    Guid TurnId,
    string State,
    string BillingStatus,
    bool Recoverable,
    bool CanResume,
    bool HasResult,
    string? ResponseId,
    string? Reason,
    LocalCloudAnswerDocumentRef[]? RequestedDocuments = null);
