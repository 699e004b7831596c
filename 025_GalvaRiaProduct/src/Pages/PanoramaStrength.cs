/*
 * Groups three point series, Up, NonStraight and Down, under a single update time.
 */
namespace GalvaRia.Product.Pages;





internal sealed record PanoramaStrength(
    IReadOnlyList<PanoramaPoint> Up,
    IReadOnlyList<PanoramaPoint> NonStraight,
    IReadOnlyList<PanoramaPoint> Down,
    DateTime UpdatedAt);
