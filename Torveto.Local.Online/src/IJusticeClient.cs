/*
 * Defines a disposable client that fetches the user, their cases and a case's documents as loaded
 * lists, and writes a document file into a stream the caller supplies.
 */
namespace Torveto.Local.Online;

public interface IJusticeClient : IDisposable
{
    /// <summary>
    /// Истекла ли сессия без успешного обновления. По умолчанию false.
    /// </summary>
    public bool SessionExpired => false;

    Task<JusticeUser> GetUserAsync(CancellationToken cancellationToken = default);

    Task<JusticeList<JusticeCase>> GetCasesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The default body drops the progress callback and forwards to the plain overload, so an
    /// implementation reports progress only if it overrides this.
    /// </summary>
    Task<JusticeList<JusticeCase>> GetCasesAsync(Action<JusticeProgress> progress,
        CancellationToken cancellationToken = default)
        => GetCasesAsync(cancellationToken);

    Task<JusticeList<JusticeDocument>> GetDocumentsAsync(long caseId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Same default: progress is ignored unless an implementation overrides this.
    /// </summary>
    Task<JusticeList<JusticeDocument>> GetDocumentsAsync(long caseId, Action<JusticeProgress> progress,
        CancellationToken cancellationToken = default)
        => GetDocumentsAsync(caseId, cancellationToken);

    Task DownloadAsync(long caseId, string downloadId, Stream destination,
        CancellationToken cancellationToken = default);
}
