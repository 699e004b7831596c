/*
 * Progress bar that keeps its accessibility name and help text in step with its state. The
 * constructor and each change of value, minimum, maximum or indeterminate mode recompute the help
 * text, either as a whole-number percentage or as a loading message when indeterminate.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace GalvaRia.UI;

/// <summary>
/// GalvaRia.UI 进度条。
/// </summary>
public class FxProgressBar : ProgressBar
{
    private const string AutomationName = "进度条";
    private const string IndeterminateHelpText = "正在加载";
    private const string PercentHelpTextFormat = "{0}% 完成";

    public FxProgressBar()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.range.progressBar");
        UpdateAutomationState();
    }

    protected override Type StyleKeyOverride => typeof(ProgressBar);

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Only these four properties affect the help text, so any other property change skips the
        // recompute.
        if (change.Property == ValueProperty
            || change.Property == MinimumProperty
            || change.Property == MaximumProperty
            || change.Property == IsIndeterminateProperty)
        {
            UpdateAutomationState();
        }
    }

    private void UpdateAutomationState()
    {
        AutomationProperties.SetName(this, AutomationName);

        if (IsIndeterminate)
        {
            AutomationProperties.SetHelpText(this, IndeterminateHelpText);
            return;
        }

        var range = Maximum - Minimum;
        // Example: Minimum 0, Maximum 200 and Value 50 give 25. A zero or negative range gives 0,
        // and Math.Round rounds a .5 midpoint to the even neighbour, so 12.5 becomes 12.
        var percent = range > 0 ? (int)Math.Round((Value - Minimum) / range * 100d) : 0;
        percent = Math.Clamp(percent, 0, 100);

        AutomationProperties.SetHelpText(this, string.Format(PercentHelpTextFormat, percent));
    }
}
