/*
 * Decorator that overrides design tokens for its subtree. It writes them into its own Resources
 * and then asks FxComponentThemeBinder to refresh every Control among its visual descendants.
 * Setters reject blank keys and null brushes or fonts, while clearing silently ignores blank keys.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System.Linq;
using Avalonia.VisualTree;

namespace GalvaRia.UI;

/// <summary>
/// 为一个区域局部覆盖 GalvaRia 设计令牌。
/// </summary>
public class GalvaRiaThemeScope : Decorator
{
    public void SetBrushOverride(string brushKey, IBrush brush)
    {
        ArgumentNullException.ThrowIfNull(brush);
        SetOverride(brushKey, brush);
    }

    /// <summary>
    /// The Color is wrapped in an ImmutableSolidColorBrush, so it is stored as a brush, not as a
    /// Color.
    /// </summary>
    public void SetColorOverride(string brushKey, Color color) =>
        SetBrushOverride(brushKey, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(color));

    public void SetMetricOverride(string metricKey, double value) => SetOverride(metricKey, value);

    public void SetFontFamilyOverride(string fontFamilyKey, FontFamily fontFamily)
    {
        ArgumentNullException.ThrowIfNull(fontFamily);
        SetOverride(fontFamilyKey, fontFamily);
    }

    public void ClearOverride(string resourceKey)
    {
        if (string.IsNullOrWhiteSpace(resourceKey)) return;
        // A refresh happens only when the key was present and was actually removed.
        if (Resources.Remove(resourceKey))
            RefreshScopedControls();
    }

    private void SetOverride(string resourceKey, object value)
    {
        if (string.IsNullOrWhiteSpace(resourceKey))
            throw new System.ArgumentException("资源键不能为空。", nameof(resourceKey));
        Resources[resourceKey] = value;
        RefreshScopedControls();
    }

    private void RefreshScopedControls()
    {
        // With no child there are no descendants to refresh, but the resource change itself is
        // kept.
        if (Child is null) return;
        foreach (var control in this.GetVisualDescendants().OfType<Control>())
            FxComponentThemeBinder.Refresh(control);
    }
}
