/*
 * Widgets save and restore their settings as nullable JSON and raise an event when settings
 * change.
 */
namespace GalvaRia.Interface.Persistence;

public interface IWidgetPersistentConfigurable
{
    event EventHandler? WidgetConfigChanged;

    string? CaptureWidgetConfigJson();

    void RestoreWidgetConfigJson(string? json);
}
