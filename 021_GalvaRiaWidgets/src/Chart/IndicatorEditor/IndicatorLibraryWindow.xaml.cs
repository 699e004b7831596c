/*
 * Choices for unsaved indicator edits: cancel, discard them, or save them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GalvaRia.UI.Themes;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

internal enum IndicatorUnsavedChangesDecision
{
    Cancel,
    Discard,
    Save
}
