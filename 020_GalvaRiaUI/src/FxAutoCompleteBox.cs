/*
 * An AutoCompleteBox that carries an IsError flag, mirrored into the ":error" pseudo-class so
 * styles can react to it. Data validation errors on the control set the flag automatically. It is
 * styled with the base AutoCompleteBox template and bound to its component theme when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using GalvaRia.UI;

namespace GalvaRia.UI;

public class FxAutoCompleteBox : AutoCompleteBox, CalreVioFormControl
{
    private const string PseudoError = ":error";

    public static readonly StyledProperty<bool> IsErrorProperty = AvaloniaProperty.Register<FxAutoCompleteBox, bool>(nameof(IsError));

    static FxAutoCompleteBox()
    {
        IsErrorProperty.Changed.AddClassHandler<FxAutoCompleteBox>((control, _) => control.PseudoClasses.Set(PseudoError, control.IsError));
        // Errors appearing set IsError. When they clear, IsError is reset only if the control no
        // longer reports errors, so an IsError set by hand is overwritten whenever this state
        // changes.
        DataValidationErrors.HasErrorsProperty.Changed.AddClassHandler<FxAutoCompleteBox>((control, e) =>
        {
            if (e.NewValue is true)
            {
                control.IsError = true;
                return;
            }

            if (!DataValidationErrors.GetHasErrors(control))
                control.IsError = false;
        });
    }

    public bool IsError
    {
        get => GetValue(IsErrorProperty);
        set => SetValue(IsErrorProperty, value);
    }

    public FxAutoCompleteBox()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.advanced.autoComplete");
    }

    /// <summary>
    /// Makes the control pick up the stock AutoCompleteBox styles and template instead of looking
    /// for ones keyed to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(AutoCompleteBox);
}
