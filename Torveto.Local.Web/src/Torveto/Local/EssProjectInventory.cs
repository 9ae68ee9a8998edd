/*
 * Describes what an opened ESS case project holds: the export's document list and the files of
 * the case's text project, optionally narrowed by a document filter. A case without a readable
 * document list or folder has no text project and so lists no files.
 */
using Torveto.Local.Pilot;

namespace Torveto.Local;

/// <summary>
/// The export's documents and the text project's files (all of them, or those the filter keeps).
/// </summary>
internal sealed record EssProjectInventory(EssCaseDocuments Export, IReadOnlyList<ProjectFile> Files)
{
    /// <summary>
    /// Reads the inventory of `source`; a filter too long or otherwise invalid throws
    /// ArgumentException from DocumentFiltering.Apply.
    /// </summary>
    internal static EssProjectInventory Read(EssProjectSource source, DocumentFilter? filter = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();
        IReadOnlyList<ProjectFile> files = source.Project is null ? []
            : filter is null ? source.Project.Files : DocumentFiltering.Apply(source.Project, filter);
        return new(source.Export, files);
    }
}
