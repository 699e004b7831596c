/*
 * Wraps the stock calendar date picker so it binds to the shared date theme and shows dates in
 * short format. It keeps pseudo-classes in step with the selection and the drop-down. Class
 * handlers registered once per type call back into each instance whenever Variant, SelectedDate or
 * IsDropDownOpen changes. The constructor and each Variant change both end in UpdateVisualState,
 * so the pseudo-classes are correct before the first change arrives.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 日历入口类型。
/// </summary>
public enum FxCalendarDatePickerVariant
{
    /// <summary>默认日历弹出入口。</summary>
    Default,
    /// <summary>横向选择器日历入口。</summary>
    DateFlyout,
    /// <summary>紧凑型日历入口。</summary>
    Compact
}

/// <summary>
/// 日历入口封装，统一日期样式并维护已选日期和弹出状态的伪类。
/// </summary>
public class FxCalendarDatePicker : CalendarDatePicker
{
    private const string StyleClass = "fx-calendar-date-picker";
    private const string PseudoDefault = ":default";
    private const string PseudoHasDate = ":has-date";
    private const string PseudoDropDownOpen = ":dropdown-open";

    public static readonly StyledProperty<FxCalendarDatePickerVariant> VariantProperty =
        AvaloniaProperty.Register<FxCalendarDatePicker, FxCalendarDatePickerVariant>(
            nameof(Variant),
            FxCalendarDatePickerVariant.Default);

    static FxCalendarDatePicker()
    {
        // These handlers fire for every instance of this type, including when values are first set
        // by styles or bindings.
        VariantProperty.Changed.AddClassHandler<FxCalendarDatePicker>((picker, _) => picker.ApplyVariant());
        SelectedDateProperty.Changed.AddClassHandler<FxCalendarDatePicker>((picker, _) => picker.UpdateVisualState());
        IsDropDownOpenProperty.Changed.AddClassHandler<FxCalendarDatePicker>(
            (picker, _) => picker.UpdateVisualState());
    }

    public FxCalendarDatePicker()
    {
        // The style class is set once here and is never removed, so selectors written against it
        // match for the whole life of the control.
        Classes.Set(StyleClass, true);
        ApplyVariant();
        UpdateVisualState();
    }

    public FxCalendarDatePickerVariant Variant
    {
        get => GetValue(VariantProperty);
        set => SetValue(VariantProperty, value);
    }

    protected override Type StyleKeyOverride => typeof(CalendarDatePicker);

    /// <summary>
    /// The Variant value itself is not read here; each call sets :default, rebinds the date theme
    /// and resets the format.
    /// </summary>
    private void ApplyVariant()
    {
        PseudoClasses.Set(PseudoDefault, true);
        FxComponentThemeBinder.SetStyleOwnsVisual(this, false);
        FxComponentThemeBinder.Bind(this, "avalonia.datetime.date");
        // 统一使用短日期格式，避免业务侧在运行时调整日历展示。
        SelectedDateFormat = CalendarDatePickerFormat.Short;
        // Clearing the local value drops any custom format string a caller set, so only the Short
        // format stays in effect.
        ClearValue(CustomDateFormatStringProperty);
        UpdateVisualState();
    }

    private void UpdateVisualState()
    {
        // For example, a picked date sets :has-date and clearing the date back to null removes it.
        PseudoClasses.Set(PseudoHasDate, SelectedDate is not null);
        PseudoClasses.Set(PseudoDropDownOpen, IsDropDownOpen);
    }
}
