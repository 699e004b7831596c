/*
 * Holds a seal rate and up and down counts, each of which may be absent, stamped with an update
 * time.
 */
namespace GalvaRia.Product.Pages;







internal sealed record PanoramaLimitStatistics(
    double? SealRate,
    int? Up,
    int? Down,
    DateTime UpdatedAt);
