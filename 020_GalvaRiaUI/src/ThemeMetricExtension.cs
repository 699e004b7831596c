/*
 * Extension methods that tie control sizing properties to theme metric expressions. Each Set
 * method passes the target property to FxComponentThemeBinder.PreserveComponentProperty, then
 * registers a closure through BindThemeTokens that evaluates the captured keys and writes the
 * property. EvaluateMetricExpression turns an expression into a number by adding its '+'-separated
 * terms, each a numeric literal or a key looked up in Themes.Doubles.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalvaRia.UI;

public static class ThemeMetricExtension
{
    /// <summary>
    /// Both overloads hand the action to ThemeTokenBindingHelper.Register; this one passes null for
    /// the resource keys, the params overload passes the given keys.
    /// </summary>
    public static void BindThemeTokens(this Visual element, Action applyAction)
    {
        ThemeTokenBindingHelper.Register(element, applyAction, null);
    }

    public static void BindThemeTokens(
        this Visual element,
        Action applyAction,
        params string[] resourceKeys)
    {
        ThemeTokenBindingHelper.Register(element, applyAction, resourceKeys);
    }

    /// <summary>
    /// Keys are captured by the closure, not evaluated now, so each time the action runs it reads
    /// the current theme values.
    /// </summary>
    public static void SetCornerRadiusMetric(this Border border, string metricKey)
    {
        FxComponentThemeBinder.PreserveComponentProperty(border, Border.CornerRadiusProperty);
        border.BindThemeTokens(() =>
        {
            var value = EvaluateMetricExpression(metricKey);
            border.CornerRadius = new CornerRadius(value);
        });
    }

    public static void SetCornerRadiusMetric(this TemplatedControl control, string metricKey)
    {
        FxComponentThemeBinder.PreserveComponentProperty(control, TemplatedControl.CornerRadiusProperty);
        control.BindThemeTokens(() =>
        {
            control.CornerRadius = new CornerRadius(EvaluateMetricExpression(metricKey));
        });
    }

    public static void SetBorderThicknessMetric(this Border border, string metricKey)
    {
        FxComponentThemeBinder.PreserveComponentProperty(border, Border.BorderThicknessProperty);
        border.BindThemeTokens(() =>
        {
            border.BorderThickness = new Thickness(EvaluateMetricExpression(metricKey));
        });
    }

    public static void SetBorderThicknessMetric(
        this TemplatedControl control,
        string metricKey)
    {
        FxComponentThemeBinder.PreserveComponentProperty(
            control,
            TemplatedControl.BorderThicknessProperty);
        control.BindThemeTokens(() =>
        {
            control.BorderThickness = new Thickness(
                EvaluateMetricExpression(metricKey));
        });
    }

    public static void SetPaddingMetrics(
        this Border border,
        string leftKey,
        string topKey,
        string rightKey,
        string bottomKey)
    {
        FxComponentThemeBinder.PreserveComponentProperty(border, Decorator.PaddingProperty);
        border.BindThemeTokens(() =>
        {
            border.Padding = new Thickness(
                EvaluateMetricExpression(leftKey),
                EvaluateMetricExpression(topKey),
                EvaluateMetricExpression(rightKey),
                EvaluateMetricExpression(bottomKey));
        });
    }

    public static void SetPaddingMetrics(
        this TemplatedControl control,
        string leftKey,
        string topKey,
        string rightKey,
        string bottomKey)
    {
        FxComponentThemeBinder.PreserveComponentProperty(
            control,
            TemplatedControl.PaddingProperty);
        control.BindThemeTokens(() =>
        {
            control.Padding = new Thickness(
                EvaluateMetricExpression(leftKey),
                EvaluateMetricExpression(topKey),
                EvaluateMetricExpression(rightKey),
                EvaluateMetricExpression(bottomKey));
        });
    }

    public static void SetPaddingMetrics(
        this TextBlock textBlock,
        string leftKey,
        string topKey,
        string rightKey,
        string bottomKey)
    {
        FxComponentThemeBinder.PreserveComponentProperty(textBlock, TextBlock.PaddingProperty);
        textBlock.BindThemeTokens(() =>
        {
            textBlock.Padding = new Thickness(
                EvaluateMetricExpression(leftKey),
                EvaluateMetricExpression(topKey),
                EvaluateMetricExpression(rightKey),
                EvaluateMetricExpression(bottomKey));
        });
    }

    /// <summary>
    /// Unlike the other setters, this one does not call PreserveComponentProperty before binding.
    /// </summary>
    public static void SetMarginMetrics(
        this Layoutable element,
        string leftKey,
        string topKey,
        string rightKey,
        string bottomKey)
    {
        element.BindThemeTokens(() =>
        {
            element.Margin = new Thickness(
                EvaluateMetricExpression(leftKey),
                EvaluateMetricExpression(topKey),
                EvaluateMetricExpression(rightKey),
                EvaluateMetricExpression(bottomKey));
        });
    }

    public static void SetSpacingMetric(this StackPanel panel, string metricKey)
    {
        FxComponentThemeBinder.PreserveComponentProperty(panel, StackPanel.SpacingProperty);
        panel.BindThemeTokens(() =>
        {
            panel.Spacing = EvaluateMetricExpression(metricKey);
        });
    }

    public static void SetRowSpacingMetric(this Grid grid, string metricKey)
    {
        FxComponentThemeBinder.PreserveComponentProperty(grid, Grid.RowSpacingProperty);
        grid.BindThemeTokens(() =>
        {
            grid.RowSpacing = EvaluateMetricExpression(metricKey);
        });
    }

    public static void SetColumnSpacingMetric(this Grid grid, string metricKey)
    {
        FxComponentThemeBinder.PreserveComponentProperty(grid, Grid.ColumnSpacingProperty);
        grid.BindThemeTokens(() =>
        {
            grid.ColumnSpacing = EvaluateMetricExpression(metricKey);
        });
    }

    /// <summary>
    /// Both properties are set in one action, so a single registration updates row and column
    /// spacing together.
    /// </summary>
    public static void SetGridSpacingMetric(
        this Grid grid,
        string rowMetricKey,
        string columnMetricKey)
    {
        FxComponentThemeBinder.PreserveComponentProperty(grid, Grid.RowSpacingProperty);
        FxComponentThemeBinder.PreserveComponentProperty(grid, Grid.ColumnSpacingProperty);
        grid.BindThemeTokens(() =>
        {
            grid.RowSpacing = EvaluateMetricExpression(rowMetricKey);
            grid.ColumnSpacing = EvaluateMetricExpression(columnMetricKey);
        });
    }

    /// <summary>
    /// Only OffsetY, Blur and Color come from the theme; offsetX and spread are fixed values
    /// captured when the method is called.
    /// </summary>
    public static void SetShadowMetrics(
        this Border border,
        string colorKey,
        string offsetYKey,
        string blurKey,
        double offsetX = 0,
        double spread = 0)
    {
        FxComponentThemeBinder.PreserveComponentProperty(border, Border.BoxShadowProperty);
        border.BindThemeTokens(() =>
        {
            border.BoxShadow = new BoxShadows(new BoxShadow
            {
                OffsetX = offsetX,
                OffsetY = EvaluateMetricExpression(offsetYKey),
                Blur = EvaluateMetricExpression(blurKey),
                Spread = spread,
                Color = ResourceMap.FindResourceAs<Color>(colorKey)
            });
        });
    }

    /// <summary>
    /// Null, empty or whitespace input gives 0. Otherwise each term is added, so an expression can
    /// combine literals and theme keys.
    /// </summary>
    public static double EvaluateMetricExpression(this string expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
            return 0;

        double total = 0;
        // Only '+' separates terms, and empty terms are dropped, so "4 + + 2" gives 6.
        var keys = expression.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var key in keys)
        {
            // The invariant culture is tried first, so "1.5" is read as 1.5 whatever the current
            // culture is.
            if (double.TryParse(key, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var directValue))
            {
                total += directValue;
                continue;
            }

            // Used for a term the invariant parse rejects. For example "1,5" fails the invariant
            // parse but gives 1.5 in a culture that uses a comma as the decimal separator.
            if (double.TryParse(key, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.CurrentCulture, out var currentCultureValue))
            {
                total += currentCultureValue;
                continue;
            }

            // A term that is not a number in either culture is treated as a key into
            // Themes.Doubles.
            total += Themes.Doubles[key];
        }

        return total;
    }
}
