/*
 * Pairs a list of limit stocks with a Total count kept separately from the list's length.
 */
namespace GalvaRia.Product.Pages;





internal sealed record PanoramaLimitPool(
    IReadOnlyList<PanoramaLimitStock> Stocks,
    int Total);
