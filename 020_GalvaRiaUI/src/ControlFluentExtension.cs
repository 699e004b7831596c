using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// Chaining forms of the Set…Key and Set…Metric extensions: each applies the same binding and
/// returns the control, so it can be used inside an initializer expression.
/// </summary>
public static class ControlFluentExtension
{
    public static T WithForegroundKey<T>(this T control, string foregroundKey) where T : Control
    {
        control.SetForegroundKey(foregroundKey);
        return control;
    }

    public static T WithFontSizeKey<T>(this T control, string fontSizeKey) where T : Control
    {
        control.SetFontSizeKey(fontSizeKey);
        return control;
    }

    public static T WithBackgroundKey<T>(this T control, string backgroundKey) where T : Control
    {
        control.SetBackgroundKey(backgroundKey);
        return control;
    }

    public static T WithBorderBrushKey<T>(this T control, string borderBrushKey) where T : Control
    {
        control.SetBorderBrushKey(borderBrushKey);
        return control;
    }

    public static T WithPaddingMetrics<T>(
        this T border,
        string leftKey,
        string topKey,
        string rightKey,
        string bottomKey) where T : Border
    {
        border.SetPaddingMetrics(leftKey, topKey, rightKey, bottomKey);
        return border;
    }

    public static T WithCornerRadiusMetric<T>(this T border, string metricKey) where T : Border
    {
        border.SetCornerRadiusMetric(metricKey);
        return border;
    }

    public static T WithBorderThicknessMetric<T>(this T border, string metricKey) where T : Border
    {
        border.SetBorderThicknessMetric(metricKey);
        return border;
    }

    public static T WithSpacingMetric<T>(this T panel, string metricKey) where T : StackPanel
    {
        panel.SetSpacingMetric(metricKey);
        return panel;
    }

    public static T WithColumnSpacingMetric<T>(this T grid, string metricKey) where T : Grid
    {
        grid.SetColumnSpacingMetric(metricKey);
        return grid;
    }

    /// <summary>
    /// Runs any setup step on the control and returns it, for steps that have no With form.
    /// </summary>
    public static T Chain<T>(this T control, Action<T> configure) where T : Control
    {
        configure(control);
        return control;
    }

    public static T WithChild<T>(this T decorator, Control? child) where T : Decorator
    {
        decorator.Child = child;
        return decorator;
    }
}
