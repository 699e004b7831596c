using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

internal sealed partial class IndicatorEditorWindow : GalvaRiaWindow
{
    /// <summary>
    /// Closes the window after the unsaved-changes check has passed (_allowWindowClose is set, so
    /// the Closing handler lets this close through).
    /// </summary>
    private void CloseByDefault() => Close();

    private void CloseInsertMenu() => _insertMenu?.Close();
}
