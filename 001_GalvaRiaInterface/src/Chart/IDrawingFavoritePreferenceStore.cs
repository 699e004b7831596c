/*
 * Interface for reading and writing favorite drawing tools, with a change event.
 */
namespace GalvaRia.Interface.Chart;

public interface IDrawingFavoritePreferenceStore
{
    event EventHandler? FavoritesChanged;

    /// <summary>
    /// The caller passes default favorites alongside the read, and a bool reports success.
    /// </summary>
    bool TryRead(
        IReadOnlyList<DrawingToolType> defaultFavoriteToolTypes,
        out IReadOnlyList<DrawingToolType> favoriteToolTypes);

    bool TryWrite(IEnumerable<DrawingToolType> favoriteToolTypes);
}
