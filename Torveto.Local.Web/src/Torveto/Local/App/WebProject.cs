/*
 * Describes a locally stored case project: its folder, access mode, lifecycle flags, and optional
 * cloud consent, binding, and ESS origin.
 */
using System;
using Torveto.Local.Access;
using Torveto.Local.Pilot;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Torveto.Local.App;

sealed record WebProject(string Id, string Name, string Folder, bool Archived = false,
    string? CoreProjectId = null, int Mode = (int)EssAccessMode.Full,
    bool Detached = false, bool Deleting = false, int StorageVersion = 0,
    string? CloudHistoryProjectId = null, ProjectCloudConsent? CloudConsent = null,
    ProjectCloudBinding? CloudBinding = null, ProjectEssOrigin? EssOrigin = null,
    long ModeRevision = 0)
{
    /// <summary>
    /// Uses the binding's id first, then CloudHistoryProjectId, then Id. ParseExact "N" needs 32
    /// hex digits without hyphens.
    /// </summary>
    internal Guid HistoryProjectId => CloudBinding?.ProjectId ??
        Guid.ParseExact(CloudHistoryProjectId ?? Id, "N");
}
