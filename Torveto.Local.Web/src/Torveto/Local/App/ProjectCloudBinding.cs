/*
 * Records the cloud project, owner, and backend a project is bound to.
 */
using System;

namespace Torveto.Local.App;

sealed record ProjectCloudBinding(Guid ProjectId, Guid OwnerId, string BackendOrigin,
    string Name, DateTimeOffset VerifiedAtUtc);
