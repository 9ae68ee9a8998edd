/*
 * An immutable record describing a pending link between a local project and an online project,
 * valid until ExpiresAtUtc.
 */
using Torveto.Local.Online;

namespace Torveto.Local.Web;

internal sealed record CloudProjectConnectionPreview(
    string PreviewId,
    string LocalProjectId,
    string LocalProjectName,
    string Folder,
    LocalCloudProject Project,
    string Kind,
    DateTimeOffset ExpiresAtUtc);
