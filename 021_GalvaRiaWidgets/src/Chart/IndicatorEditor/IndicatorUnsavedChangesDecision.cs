/*
 * Unsaved-changes answers; Cancel is first, so the default.
 */
namespace GalvaRia.Widgets.Chart.IndicatorEditor;

internal enum IndicatorUnsavedChangesDecision
{
    Cancel,
    Discard,
    Save
}
