using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;

namespace GalvaRia.UI;

/// <summary>
/// Sets a control's UI-automation description in one call: its name, help text, control type and
/// whether it appears in the control view, the content view, or not at all. Each method can also be
/// called on the control itself.
/// </summary>
public static class GalvaRiaAutomation
{
    /// <summary>An interactive control: shown in the control and content views.</summary>
    public static void SetControl(
        this StyledElement element,
        string name,
        string? helpText = null,
        AutomationControlType? controlType = null)
    {
        Set(element, name, helpText, controlType, AccessibilityView.Control);
    }

    /// <summary>Information the user reads, such as a status text or a header.</summary>
    public static void SetContent(
        this StyledElement element,
        string name,
        string? helpText = null,
        AutomationControlType? controlType = null)
    {
        Set(element, name, helpText, controlType, AccessibilityView.Content);
    }

    /// <summary>Hides a purely visual element from automation clients.</summary>
    public static void SetRaw(this StyledElement element)
    {
        AutomationProperties.SetAccessibilityView(element, AccessibilityView.Raw);
    }

    private static void Set(
        StyledElement element,
        string name,
        string? helpText,
        AutomationControlType? controlType,
        AccessibilityView view)
    {
        AutomationProperties.SetName(element, name);
        AutomationProperties.SetHelpText(element, helpText ?? string.Empty);
        AutomationProperties.SetControlTypeOverride(element, controlType);
        AutomationProperties.SetAccessibilityView(element, view);
    }
}
