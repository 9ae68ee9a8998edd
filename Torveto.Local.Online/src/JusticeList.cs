namespace Torveto.Local.Online;

/// <summary>
/// Загруженный список элементов: сами элементы, общее число, признак того,
/// что получена только первая страница, и число элементов на первой странице.
/// </summary>
public sealed record JusticeList<T>(IReadOnlyList<T> Items, long Total, bool FirstPageOnly, int? FirstPageCount = null);

/// <summary>
/// Ход постраничной загрузки: текущая страница, общее число страниц (если известно)
/// и число уже загруженных элементов.
/// </summary>
public sealed record JusticeProgress(int Page, long? TotalPages, int Loaded);
