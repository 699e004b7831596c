/*
 * Gives one control its own value for a resource key, copied from another key, through the
 * control's local Resources. OverrideToken hands ThemeMetricExtension.BindThemeTokens a callback
 * tied to the source key. The callback writes the found value under the target key, or removes the
 * target when the source is missing or null. OverrideBrushToken builds the target key with
 * FxComponentThemeTokens.BrushKey.
 */
using Avalonia;
using Avalonia.Controls;

namespace GalvaRia.UI;

public static class FxControlTokenExtensions
{
    public static T OverrideToken<T>(
        this T control,
        string targetResourceKey,
        string sourceResourceKey
    )
        where T : Control
    {
        // A null control or a blank key returns the control as it is and registers no callback.
        if (control == null ||
            string.IsNullOrWhiteSpace(targetResourceKey) ||
            string.IsNullOrWhiteSpace(sourceResourceKey))
            return control!;

        ThemeMetricExtension.BindThemeTokens(control, () =>
        {
            if (ResourceMap.TryFindResourceQuiet<object>(
                    sourceResourceKey,
                    out var value) && value != null)
            {
                control.Resources[targetResourceKey] = value;
                return;
            }

            control.Resources.Remove(targetResourceKey);
        }, sourceResourceKey);

        return control;
    }

    public static T OverrideBrushToken<T>(
        this T control,
        string componentKey,
        string propertyName,
        string sourceBrushKey
    )
        where T : Control
    {
        return control.OverrideToken(
            FxComponentThemeTokens.BrushKey(componentKey, propertyName),
            sourceBrushKey
        );
    }
}
