/*
 * Collects form error messages into one list and shows itself only while that list is non-empty.
 * Messages come either from a bound set of form fields or from a manually supplied Errors
 * collection. When FormFields is set it takes priority and Errors is ignored. Assigning FormFields
 * re-subscribes to each field's property changes. A relevant field change, or a change to Errors,
 * re-runs UpdateState, which rebuilds the list, the pseudo-classes, the visibility and the
 * accessibility text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;

namespace GalvaRia.UI;

[Description("表单全局错误摘要，用于提交失败时汇总展示所有表单项错误。")]
[DesignDescription("表单层错误聚合组件")]
[Achievement(ComponentType = "FormErrorSummary", AchievementLevel = 1,
    FunctionList = ["表单全局审核", "表单错误汇总", "表单错误状态同步"],
    StyleList = ["H-001", "S-List"])]
public class GalvaRiaFormErrorSummary : GalvaRiaTemplatedControl
{
    /// <summary>
    /// Exactly one of these two pseudo-classes is set at a time, so styles can target either state.
    /// </summary>
    private const string PseudoEmpty = ":empty";
    private const string PseudoHasErrors = ":has-errors";

    private string _resolvedHeaderText = string.Empty;
    /// <summary>
    /// Starts as an empty array so ResolvedErrors is never null, even before the first UpdateState.
    /// </summary>
    private IReadOnlyList<string> _resolvedErrors = [];
    /// <summary>
    /// Fields currently subscribed to, kept so their handlers can be detached when FormFields is
    /// replaced.
    /// </summary>
    private readonly List<GalvaRiaFormField> _observedFields = [];

    /// <summary>
    /// 摘要标题。
    /// </summary>
    public static readonly StyledProperty<string> HeaderTextProperty =
        AvaloniaProperty.Register<GalvaRiaFormErrorSummary, string>(nameof(HeaderText), string.Empty);

    /// <summary>
    /// 直接手工传入的错误列表。
    /// </summary>
    public static readonly StyledProperty<IEnumerable?> ErrorsProperty =
        AvaloniaProperty.Register<GalvaRiaFormErrorSummary, IEnumerable?>(nameof(Errors), Array.Empty<string>());

    /// <summary>
    /// 绑定到当前表单下的字段集合，用于自动聚合其 <see cref="GalvaRiaFormField.ResolvedValidationMessage" />。
    /// </summary>
    public static readonly StyledProperty<IEnumerable?> FormFieldsProperty =
        AvaloniaProperty.Register<GalvaRiaFormErrorSummary, IEnumerable?>(nameof(FormFields));

    /// <summary>
    /// 当前解析得到的错误列表。
    /// </summary>
    public static readonly DirectProperty<GalvaRiaFormErrorSummary, IReadOnlyList<string>> ResolvedErrorsProperty =
        AvaloniaProperty.RegisterDirect<GalvaRiaFormErrorSummary, IReadOnlyList<string>>(
            nameof(ResolvedErrors),
            summary => summary.ResolvedErrors);

    /// <summary>
    /// 当前实际使用的标题值。
    /// </summary>
    public static readonly DirectProperty<GalvaRiaFormErrorSummary, string> ResolvedHeaderTextProperty =
        AvaloniaProperty.RegisterDirect<GalvaRiaFormErrorSummary, string>(
            nameof(ResolvedHeaderText),
            summary => summary.ResolvedHeaderText);

    /// <summary>
    /// Header changes only refresh the title and accessibility text, while Errors and FormFields
    /// changes rebuild the whole error list.
    /// </summary>
    static GalvaRiaFormErrorSummary()
    {
        HeaderTextProperty.Changed.AddClassHandler<GalvaRiaFormErrorSummary>(
            static (summary, _) => summary.UpdateAutomationMetadata());
        ErrorsProperty.Changed.AddClassHandler<GalvaRiaFormErrorSummary>(
            static (summary, _) => summary.UpdateState());
        FormFieldsProperty.Changed.AddClassHandler<GalvaRiaFormErrorSummary>(
            static (summary, _) => summary.RefreshObservedFields());
    }

    /// <summary>
    /// 初始化表单全局错误摘要。
    /// </summary>
    public GalvaRiaFormErrorSummary()
    {
        // Runs at construction so the control starts hidden, with :empty set, until errors arrive.
        UpdateState();
    }

    /// <summary>
    /// 摘要标题。
    /// </summary>
    public string? HeaderText
    {
        get => GetValue(HeaderTextProperty);
        set => SetValue(HeaderTextProperty, value);
    }

    /// <summary>
    /// 手工错误文本列表。
    /// </summary>
    public IEnumerable? Errors
    {
        get => GetValue(ErrorsProperty);
        set => SetValue(ErrorsProperty, value);
    }

    /// <summary>
    /// 绑定的字段集合。
    /// </summary>
    public IEnumerable? FormFields
    {
        get => GetValue(FormFieldsProperty);
        set => SetValue(FormFieldsProperty, value);
    }

    /// <summary>
    /// 当前解析得到的错误列表。
    /// </summary>
    public IReadOnlyList<string> ResolvedErrors
    {
        get => _resolvedErrors;
        private set => SetAndRaise(ResolvedErrorsProperty, ref _resolvedErrors, value);
    }

    /// <summary>
    /// 当前实际使用的标题。
    /// </summary>
    public string ResolvedHeaderText
    {
        get => _resolvedHeaderText;
        private set => SetAndRaise(ResolvedHeaderTextProperty, ref _resolvedHeaderText, value);
    }

    /// <summary>
    /// ResolvedErrors must be assigned before its count is read, because that count also feeds the
    /// accessibility help text.
    /// </summary>
    private void UpdateState()
    {
        ResolvedErrors = ResolveErrors();
        var errorCount = ResolvedErrors.Count;
        var hasErrors = errorCount > 0;

        PseudoClasses.Set(PseudoEmpty, !hasErrors);
        PseudoClasses.Set(PseudoHasErrors, hasErrors);
        // The whole control collapses when there is nothing to show, not just its content.
        IsVisible = hasErrors;
        UpdateAutomationMetadata(errorCount);
    }

    private void UpdateAutomationMetadata()
    {
        UpdateAutomationMetadata(ResolvedErrors.Count);
    }

    private void UpdateAutomationMetadata(int errorCount)
    {
        // A null or blank header falls back to a fixed default title; otherwise surrounding
        // whitespace is trimmed, so "  Errors " becomes "Errors".
        var headerText = string.IsNullOrWhiteSpace(HeaderText) ? "表单错误摘要" : HeaderText.Trim();
        ResolvedHeaderText = headerText;
        AutomationProperties.SetName(this, headerText);
        // The help text carries the count, so three resolved errors give a message stating 3 form
        // errors. Zero gives a no-errors message.
        AutomationProperties.SetHelpText(this, errorCount <= 0 ? "当前没有表单错误" : $"共 {errorCount} 个表单错误");
    }

    private IReadOnlyList<string> ResolveErrors()
    {
        // A non-null FormFields wins even if it yields no messages; Errors is then not consulted
        // at all.
        if (FormFields != null)
        {
            // Only GalvaRiaFormField items with HasError set and a non-blank resolved message
            // contribute, and other item types are skipped. A field showing only help text has
            // HasError false, so it is left out.
            return FormFields
                .OfType<GalvaRiaFormField>()
                .Where(field => field.HasError)
                .Select(field => field.ResolvedValidationMessage)
                .Where(message => !string.IsNullOrWhiteSpace(message))
                .Select(message => message!)
                .ToArray();
        }

        if (Errors == null)
        {
            return [];
        }

        // Each item is turned into text with ToString, so non-string items are accepted. Null
        // items and blank strings are dropped; for example, ["a", null, " ", 5] yields ["a", "5"].
        return Errors
            .Cast<object?>()
            .Select(item => item?.ToString())
            .Where(message => !string.IsNullOrWhiteSpace(message))
            .Select(message => message!)
            .ToArray();
    }

    /// <summary>
    /// Subscriptions follow the FormFields property itself. Adding or removing items inside the
    /// same collection does not re-subscribe, while assigning a new collection does.
    /// </summary>
    private void RefreshObservedFields()
    {
        // Detaching first stops fields from the previous collection triggering updates and keeps a
        // handler from being added twice.
        foreach (var observedField in _observedFields)
        {
            observedField.PropertyChanged -= OnObservedFieldPropertyChanged;
        }

        _observedFields.Clear();

        if (FormFields != null)
        {
            foreach (var field in FormFields.OfType<GalvaRiaFormField>())
            {
                _observedFields.Add(field);
                field.PropertyChanged += OnObservedFieldPropertyChanged;
            }
        }

        // Rebuilds immediately because the new field set may already hold errors.
        UpdateState();
    }

    private void OnObservedFieldPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only the three properties that ResolveErrors reads, directly or through HasError,
        // trigger a rebuild; other field property changes are ignored.
        if (e.Property == GalvaRiaFormField.HasErrorProperty
            || e.Property == GalvaRiaFormField.ResolvedValidationMessageProperty
            || e.Property == GalvaRiaFormField.ValidationStateProperty)
        {
            UpdateState();
        }
    }
}
