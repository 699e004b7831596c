/*
 * Turns a Message and a State into pseudo-classes for styling, plus an automation name and help
 * text. Both properties reach RefreshVisualState through static class handlers. The constructor
 * runs it once, so a new presenter starts as :empty. At most one of :info, :success, :warning and
 * :error is set at a time, and none is set while :empty is on.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace GalvaRia.UI;

public class GalvaRiaValidationPresenter : GalvaRiaTemplatedControl
{
    private const string PseudoEmpty = ":empty";
    private const string PseudoInfo = ":info";
    private const string PseudoSuccess = ":success";
    private const string PseudoWarning = ":warning";
    private const string PseudoError = ":error";

    public static readonly StyledProperty<string?> MessageProperty =
        AvaloniaProperty.Register<GalvaRiaValidationPresenter, string?>(nameof(Message));

    public static readonly StyledProperty<GalvaRiaValidationState> StateProperty =
        AvaloniaProperty.Register<GalvaRiaValidationPresenter, GalvaRiaValidationState>(
            nameof(State),
            GalvaRiaValidationState.None);

    static GalvaRiaValidationPresenter()
    {
        MessageProperty.Changed.AddClassHandler<GalvaRiaValidationPresenter>((presenter, _) => presenter.RefreshVisualState());
        StateProperty.Changed.AddClassHandler<GalvaRiaValidationPresenter>((presenter, _) => presenter.RefreshVisualState());
    }

    public string? Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public GalvaRiaValidationState State
    {
        get => GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public GalvaRiaValidationPresenter()
    {
        // Style class that theme selectors can use to match this control.
        Classes.Set("galvaria-validation-presenter", true);
        RefreshVisualState();
    }

    private void RefreshVisualState()
    {
        // Blank text counts as no message. For example, Message "  " with State Error sets only
        // :empty and clears the help text. Message "Required" with State None is also :empty, yet
        // its automation name still reads "Required".
        var message = string.IsNullOrWhiteSpace(Message) ? null : Message;
        var isEmpty = string.IsNullOrWhiteSpace(message) || State == GalvaRiaValidationState.None;
        AutomationProperties.SetName(this, message ?? string.Empty);
        AutomationProperties.SetHelpText(this, ResolveAutomationHelpText(isEmpty, State));
        PseudoClasses.Set(PseudoEmpty, isEmpty);
        PseudoClasses.Set(PseudoInfo, !isEmpty && State == GalvaRiaValidationState.Info);
        PseudoClasses.Set(PseudoSuccess, !isEmpty && State == GalvaRiaValidationState.Success);
        PseudoClasses.Set(PseudoWarning, !isEmpty && State == GalvaRiaValidationState.Warning);
        PseudoClasses.Set(PseudoError, !isEmpty && State == GalvaRiaValidationState.Error);
    }

    private static string ResolveIconKey(GalvaRiaValidationState state)
    {
        return state switch
        {
            GalvaRiaValidationState.Info => TipIconKeys.About,
            GalvaRiaValidationState.Success => TipIconKeys.Success,
            GalvaRiaValidationState.Warning => TipIconKeys.Warning,
            GalvaRiaValidationState.Error => TipIconKeys.Fail,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Returns a fixed label for each state, or empty when the presenter is empty or the state is
    /// None.
    /// </summary>
    private static string ResolveAutomationHelpText(bool isEmpty, GalvaRiaValidationState state)
    {
        if (isEmpty)
        {
            return string.Empty;
        }

        return state switch
        {
            GalvaRiaValidationState.Info => "提示信息",
            GalvaRiaValidationState.Success => "成功信息",
            GalvaRiaValidationState.Warning => "警告信息",
            GalvaRiaValidationState.Error => "错误信息",
            _ => string.Empty
        };
    }
}
