using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

/// <summary>
/// Focus, validation and drop-down visuals of the editor's property inputs and toolbar.
/// </summary>
internal sealed partial class IndicatorEditorWindow
{
    /// <summary>Style class that marks an input holding an invalid value.</summary>
    private const string InputErrorClass = "error";

    /// <summary>
    /// Ring of a property text box: an error wins over focus; a focused box shows the active
    /// border; otherwise the plain border.
    /// </summary>
    private static (string BorderKey, string ForegroundKey) ResolvePropertyTextBoxFocusVisual(bool isError, bool isFocused)
    {
        if (isError)
            return ("Brush.StatusError100", "Brush.StatusError100");
        return isFocused
            ? ("Brush.BorderActive", "Brush.TextPrimary")
            : ("Brush.Border12", "Brush.TextPrimary");
    }

    private static void SetPropertyTextBoxFocusVisual(FxTextBox editor, bool isFocused)
    {
        var (borderKey, _) = ResolvePropertyTextBoxFocusVisual(editor.Classes.Contains(InputErrorClass), isFocused);
        editor.Bind(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension(borderKey));
    }

    private static void OnPropertyTextBoxGotFocus(object? sender, Avalonia.Input.FocusChangedEventArgs e)
    {
        if (sender is FxTextBox editor)
            SetPropertyTextBoxFocusVisual(editor, !editor.IsReadOnly);
    }

    private static void OnPropertyTextBoxLostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is FxTextBox editor)
            SetPropertyTextBoxFocusVisual(editor, false);
    }

    /// <summary>
    /// An empty message clears the error; otherwise the box is marked and the message becomes its
    /// tooltip.
    /// </summary>
    private static void ApplyInputValidationState(FxTextBox editor, string errorMessage)
    {
        bool hasError = !string.IsNullOrEmpty(errorMessage);
        editor.Classes.Set(InputErrorClass, hasError);
        ToolTip.SetTip(editor, hasError ? errorMessage : null);
        SetPropertyTextBoxFocusVisual(editor, editor.IsFocused);
    }

    private static void UpdateNumericInputValidationState(FxTextBox editor)
    {
        bool valid = TryValidateNumericInput(editor.Text, out _, out var errorMessage);
        ApplyInputValidationState(editor, editor.IsEnabled && !valid ? errorMessage : string.Empty);
    }

    /// <summary>An extra Y-axis value edit is validated and makes the document dirty.</summary>
    private void OnExtraYAxisTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is FxTextBox editor)
            UpdateNumericInputValidationState(editor);
        if (_currentModel == null)
            return;

        ResetEditorStatus();
        HideIndicatorPreview();
        UpdateEditorDirtyState();
    }

    /// <summary>A parameter default must lie within its minimum and maximum.</summary>
    private static bool IsParameterDefaultInRange(double minValue, double maxValue, double defaultValue)
    {
        return minValue <= defaultValue && defaultValue <= maxValue;
    }

    private static string ResolveToolbarDropDownIconKey(bool isOpen)
    {
        return isOpen ? IconKeys.CommonArrowUp : IconKeys.CommonArrowDown;
    }

    private static void UpdateToolbarDropDownIcon(FxButton? button, bool isOpen)
    {
        if (button != null)
            button.TrailingIconKey = ResolveToolbarDropDownIconKey(isOpen);
    }
}
