/*
 * Interface for the drawing UI. AttachHost links a toolbar slot, the plugin host and the favorites
 * store.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace GalvaRia.Interface.Chart;

public interface IDrawingFeatureUi
{
    bool IsSettingsEditorOpen { get; }

    void AttachHost(Panel toolbarSlot, IChartPluginHost pluginHost,
        IDrawingFavoritePreferenceStore favoritePreferenceStore);

    void SetToolbarVisible(bool visible);

    void RefreshPreferences();

    void UpdateOverlayLayout();

    /// <summary>
    /// Reports whether a pointer event belongs to the drawing UI.
    /// </summary>
    bool ContainsOwnedPointer(PointerEventArgs e);

    void PrepareForContextChange();

    void CancelActiveSession();

    void Undo();

    void Redo();

    void ExitDrawingMode();
}
