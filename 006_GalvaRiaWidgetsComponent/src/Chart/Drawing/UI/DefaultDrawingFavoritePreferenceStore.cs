/*
 * Fallback favorites store that saves nothing: reads hand back the given defaults and report
 * false, writes report false, and the change event never fires.
 */
using System;
using System.Collections.Generic;
using static System.ArgumentNullException;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Component.Chart.Drawing.UI;

internal sealed class DefaultDrawingFavoritePreferenceStore
    : IDrawingFavoritePreferenceStore
{
    private DefaultDrawingFavoritePreferenceStore()
    {
    }

    public event EventHandler? FavoritesChanged
    {
        // Empty accessors keep no subscribers, so FavoritesChanged can never be raised.
        add { }
        remove { }
    }

    public bool TryRead(
        IReadOnlyList<DrawingToolType> defaultFavoriteToolTypes,
        out IReadOnlyList<DrawingToolType> favoriteToolTypes)
    {
        ThrowIfNull(
            defaultFavoriteToolTypes,
            nameof(defaultFavoriteToolTypes));

        favoriteToolTypes = defaultFavoriteToolTypes;
        return false;
    }

    public bool TryWrite(
        IEnumerable<DrawingToolType> favoriteToolTypes)
    {
        ThrowIfNull(favoriteToolTypes, nameof(favoriteToolTypes));
        return false;
    }

    /// <summary>
    /// Single shared instance; the private constructor prevents any other.
    /// </summary>
    internal static DefaultDrawingFavoritePreferenceStore Instance { get; } =
        new();
}
