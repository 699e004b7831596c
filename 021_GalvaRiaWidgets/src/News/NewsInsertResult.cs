/*
 * Pairs an inserted news item with the list index it took when added.
 */
namespace GalvaRia.Widgets.News;

internal sealed record NewsInsertResult(int Index, NewsItem Item);
