/*
 * Records when cloud sharing was confirmed, by whom, and under which policy.
 */
using System;

namespace Torveto.Local.App;

sealed record ProjectCloudConsent(
    DateTimeOffset ConfirmedAtUtc,
    Guid? ConfirmedBy,
    string PolicyVersion
);
