/*
 * Plain records for timeline work: a backlink request, a profile with its findings, and an ask
 * selection with optional documents and keys.
 */
namespace Torveto.Local.Pilot;

internal sealed record TimelineProfileBacklinkRequest(string Key,string DocumentId,string SourceSha256);
internal sealed record TimelineProfileBacklink(
    ResearchProfile Profile, IReadOnlyList<ResearchFindingReference> Findings);

internal sealed record TimelineAskSelection(
    string Key,string Revision,
    SelectedDocument[] Documents=null,string[] Keys=null);
