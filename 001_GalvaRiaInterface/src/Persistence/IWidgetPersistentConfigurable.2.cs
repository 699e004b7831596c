/*
 * Widgets capture and restore their config as JSON text and raise an event when it changes.
 */
using System;

namespace GalvaRia.Interface.Persistence;

public interface IWidgetPersistentConfigurable
{
    event EventHandler? WidgetConfigChanged;

    string CaptureWidgetConfigJson();

    void RestoreWidgetConfigJson(string json);
}
