/*
 * Records for saving, listing and removing named selections of SelectedDocument entries, each
 * found by its name.
 */
using Torveto.Local.Online;

internal sealed record NamedDocumentSelection(
    string Name,
    Guid Revision,
    SelectedDocument[] Documents);

internal sealed record SaveDocumentSelection(
    string Name,
    SelectedDocument[] Documents,
    Guid? ExpectedRevision = null);

internal sealed record RemoveDocumentSelection(
    string Name,
    Guid ExpectedRevision);
