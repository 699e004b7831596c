/*
 * Wraps one form input with a label, a required marker and a validation line, and publishes its
 * error status for other controls to read. Every styled property change, the constructor and
 * template application all funnel into UpdateVisualState. That method resolves the message and
 * state from ErrorText and HelpText, then pushes them into the template parts and marks the hosted
 * content as errored. It also refreshes accessibility names and rearranges the grid for vertical
 * or horizontal layout. HasError, ResolvedValidationMessage and ValidationState are read-only
 * outputs of that pass, and the error summary listens to them.
 */
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace GalvaRia.UI;

[Description("表单字段容器，负责统一承载字段标签、必填标识与校验反馈。")]
[DesignDescription("表单分组字段容器")]
[Achievement(ComponentType = "FormField", AchievementLevel = 3,
    FunctionList = ["表单字段容器", "表单布局", "校验反馈"],
    StyleList = ["H-002", "H-003", "H-004", "H-005", "H-006", "H-007", "H-008",
                 "S-List"])]
public class GalvaRiaFormField : GalvaRiaTemplatedControl
{
    /// <summary>
    /// Pseudo-classes mirror the resolved state so styles can react; vertical and horizontal are
    /// always set as opposites.
    /// </summary>
    private const string PseudoRequired = ":required";
    private const string PseudoError = ":error";
    private const string PseudoVertical = ":vertical";
    private const string PseudoHorizontal = ":horizontal";
    /// <summary>
    /// Template part names. Any part may be absent, and every use of a part below is null-checked.
    /// </summary>
    private const string RootPartName = "PART_Root";
    private const string LabelPanelPartName = "PART_LabelPanel";
    private const string LabelBlockPartName = "PART_LabelBlock";
    private const string RequiredBlockPartName = "PART_RequiredBlock";
    private const string FieldPanelPartName = "PART_FieldPanel";
    private const string ContentHostPartName = "PART_ContentHost";
    private const string ValidationPresenterPartName = "PART_ValidationPresenter";

    /// <summary>
    /// Backing fields for the direct output properties, written only through
    /// ApplyResolvedValidationContract.
    /// </summary>
    private bool _hasError;
    private string? _resolvedValidationMessage;
    private GalvaRiaValidationState _validationState;

    /// <summary>
    /// Template parts captured in OnApplyTemplate; they stay null until a template is applied.
    /// </summary>
    private Grid? _root;
    private StackPanel? _labelPanel;
    private TextBlock? _labelBlock;
    private TextBlock? _requiredBlock;
    private StackPanel? _fieldPanel;
    private ContentControl? _contentHost;
    private GalvaRiaValidationPresenter? _validationPresenter;

    /// <summary>
    /// 字段标签。
    /// </summary>
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<GalvaRiaFormField, string?>(nameof(Label));

    /// <summary>
    /// 辅助说明文本。
    /// </summary>
    public static readonly StyledProperty<string?> HelpTextProperty =
        AvaloniaProperty.Register<GalvaRiaFormField, string?>(nameof(HelpText));

    /// <summary>
    /// 错误文本，优先于辅助说明文本进行展示。
    /// </summary>
    public static readonly StyledProperty<string?> ErrorTextProperty =
        AvaloniaProperty.Register<GalvaRiaFormField, string?>(nameof(ErrorText));

    /// <summary>
    /// 是否必填。
    /// </summary>
    public static readonly StyledProperty<bool> IsRequiredProperty =
        AvaloniaProperty.Register<GalvaRiaFormField, bool>(nameof(IsRequired));

    /// <summary>
    /// 字段内容，可承载普通控件或复合控件。
    /// </summary>
    public static readonly StyledProperty<object?> FieldContentProperty =
        AvaloniaProperty.Register<GalvaRiaFormField, object?>(nameof(FieldContent));

    /// <summary>
    /// 字段布局模式。
    /// </summary>
    public static readonly StyledProperty<GalvaRiaFormFieldLayoutMode> LayoutModeProperty =
        AvaloniaProperty.Register<GalvaRiaFormField, GalvaRiaFormFieldLayoutMode>(
            nameof(LayoutMode), GalvaRiaFormFieldLayoutMode.Vertical);

    /// <summary>
    /// 横向布局时标签列宽度，默认继承组件自身尺寸。
    /// </summary>
    public static readonly StyledProperty<double> LabelWidthProperty =
        AvaloniaProperty.Register<GalvaRiaFormField, double>(nameof(LabelWidth), double.NaN);

    /// <summary>
    /// 关联状态摘要是否需要将当前字段视为错误。
    /// </summary>
    public static readonly DirectProperty<GalvaRiaFormField, bool> HasErrorProperty =
        AvaloniaProperty.RegisterDirect<GalvaRiaFormField, bool>(
            nameof(HasError),
            field => field.HasError);

    /// <summary>
    /// 当前解析得到的校验文案。
    /// </summary>
    public static readonly DirectProperty<GalvaRiaFormField, string?> ResolvedValidationMessageProperty =
        AvaloniaProperty.RegisterDirect<GalvaRiaFormField, string?>(
            nameof(ResolvedValidationMessage),
            field => field.ResolvedValidationMessage);

    /// <summary>
    /// 当前解析得到的校验反馈状态。
    /// </summary>
    public static readonly DirectProperty<GalvaRiaFormField, GalvaRiaValidationState> ValidationStateProperty =
        AvaloniaProperty.RegisterDirect<GalvaRiaFormField, GalvaRiaValidationState>(
            nameof(ValidationState),
            field => field.ValidationState);

    /// <summary>
    /// Every input property routes to the same refresh, so the outputs are recomputed whichever
    /// input changed.
    /// </summary>
    static GalvaRiaFormField()
    {
        LabelProperty.Changed.AddClassHandler<GalvaRiaFormField>(
            static (field, _) => field.InvalidateVisualState());
        HelpTextProperty.Changed.AddClassHandler<GalvaRiaFormField>(
            static (field, _) => field.InvalidateVisualState());
        ErrorTextProperty.Changed.AddClassHandler<GalvaRiaFormField>(
            static (field, _) => field.InvalidateVisualState());
        IsRequiredProperty.Changed.AddClassHandler<GalvaRiaFormField>(
            static (field, _) => field.InvalidateVisualState());
        FieldContentProperty.Changed.AddClassHandler<GalvaRiaFormField>(
            static (field, _) => field.InvalidateVisualState());
        LayoutModeProperty.Changed.AddClassHandler<GalvaRiaFormField>(
            static (field, _) => field.InvalidateVisualState());
        LabelWidthProperty.Changed.AddClassHandler<GalvaRiaFormField>(
            static (field, _) => field.InvalidateVisualState());
    }

    /// <summary>
    /// 初始化表单字段容器。
    /// </summary>
    public GalvaRiaFormField()
    {
        // The class name lets styles select form fields. The first refresh sets the outputs and
        // pseudo-classes before any template exists.
        Classes.Set("galvaria-form-field", true);
        InvalidateVisualState();
    }

    /// <summary>
    /// 字段标签。
    /// </summary>
    public string? Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    /// <summary>
    /// 辅助说明文本。
    /// </summary>
    public string? HelpText
    {
        get => GetValue(HelpTextProperty);
        set => SetValue(HelpTextProperty, value);
    }

    /// <summary>
    /// 错误文本。
    /// </summary>
    public string? ErrorText
    {
        get => GetValue(ErrorTextProperty);
        set => SetValue(ErrorTextProperty, value);
    }

    /// <summary>
    /// 是否必填。
    /// </summary>
    public bool IsRequired
    {
        get => GetValue(IsRequiredProperty);
        set => SetValue(IsRequiredProperty, value);
    }

    /// <summary>
    /// 字段内容。
    /// </summary>
    public object? FieldContent
    {
        get => GetValue(FieldContentProperty);
        set => SetValue(FieldContentProperty, value);
    }

    /// <summary>
    /// 字段布局模式。
    /// </summary>
    public GalvaRiaFormFieldLayoutMode LayoutMode
    {
        get => GetValue(LayoutModeProperty);
        set => SetValue(LayoutModeProperty, value);
    }

    /// <summary>
    /// 横向布局时标签列宽度。
    /// </summary>
    public double LabelWidth
    {
        get => GetValue(LabelWidthProperty);
        set => SetValue(LabelWidthProperty, value);
    }

    /// <summary>
    /// 关联状态摘要是否需要将当前字段视为错误。
    /// </summary>
    public bool HasError
    {
        get => _hasError;
        private set => SetAndRaise(HasErrorProperty, ref _hasError, value);
    }

    /// <summary>
    /// 当前解析后的校验文案。
    /// </summary>
    public string? ResolvedValidationMessage
    {
        get => _resolvedValidationMessage;
        private set => SetAndRaise(ResolvedValidationMessageProperty, ref _resolvedValidationMessage, value);
    }

    /// <summary>
    /// 当前解析后的校验反馈状态。
    /// </summary>
    public GalvaRiaValidationState ValidationState
    {
        get => _validationState;
        private set => SetAndRaise(ValidationStateProperty, ref _validationState, value);
    }

    /// <inheritdoc />
    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // Parts are looked up by name; a missing part leaves its field null, and the matching step
        // is then skipped.
        _root = e.NameScope.Find<Grid>(RootPartName);
        _labelPanel = e.NameScope.Find<StackPanel>(LabelPanelPartName);
        _labelBlock = e.NameScope.Find<TextBlock>(LabelBlockPartName);
        _requiredBlock = e.NameScope.Find<TextBlock>(RequiredBlockPartName);
        _fieldPanel = e.NameScope.Find<StackPanel>(FieldPanelPartName);
        _contentHost = e.NameScope.Find<ContentControl>(ContentHostPartName);
        _validationPresenter = e.NameScope.Find<GalvaRiaValidationPresenter>(ValidationPresenterPartName);

        // Spacing comes from shared metric keys: the extra-small gap between rows and the small
        // gap between columns.
        if (_root is { } root)
        {
            root.SetGridSpacingMetric(rowMetricKey: ComponentMetricKeys.GapXs, columnMetricKey: ComponentMetricKeys.GapSm);
        }

        if (_labelPanel is { } labelPanel)
        {
            labelPanel.SetSpacingMetric(ComponentMetricKeys.GapXs);
        }

        if (_fieldPanel is { } fieldPanel)
        {
            fieldPanel.SetSpacingMetric(ComponentMetricKeys.GapXs);
        }

        // Refreshes again because earlier passes ran with no parts to update.
        InvalidateVisualState();
    }

    /// <inheritdoc />
    protected override void UpdateVisualState()
    {
        // Error status depends only on ErrorText being non-blank; HelpText alone never sets
        // HasError or the :error class.
        var hasLabel = !string.IsNullOrWhiteSpace(Label);
        var hasError = !string.IsNullOrWhiteSpace(ErrorText);
        var isHorizontal = LayoutMode == GalvaRiaFormFieldLayoutMode.Horizontal;
        var (validationText, validationState) = ResolveValidationState();

        // SetAndRaise notifies listeners, such as the error summary, only when a value actually
        // changes.
        ApplyResolvedValidationContract(hasError, validationText, validationState);

        if (_labelBlock is not null)
        {
            // A null label becomes empty text; whether it shows is decided by the panel below.
            _labelBlock.Text = Label ?? string.Empty;
        }

        if (_labelPanel is not null)
        {
            _labelPanel.IsVisible = hasLabel;
            // The label width applies only in horizontal mode. Vertical mode resets it to NaN
            // (auto). The default LabelWidth is also NaN, so the Auto column then sizes to the
            // label.
            _labelPanel.Width = isHorizontal ? LabelWidth : double.NaN;
        }

        if (_requiredBlock is not null)
        {
            // The required marker is hidden when there is no label, even if IsRequired is true.
            _requiredBlock.IsVisible = hasLabel && IsRequired;
        }

        if (_contentHost is not null)
        {
            _contentHost.Content = FieldContent;
        }

        // Error marking depends on the content type. A CalreVioFormControl gets its IsError flag.
        // A panel passes the flag to each FxRadioButton child and gets the fx-error class itself
        // only when it has none. Any other control gets the class, and non-control content gets no
        // marking.
        if (FieldContent is CalreVioFormControl formControl)
        {
            formControl.IsError = hasError;
        }
        else if (FieldContent is Panel panel)
        {
            // For example, a StackPanel holding two radio buttons sets IsError on both and leaves
            // the panel's own classes untouched.
            var handledRadios = false;
            foreach (var radio in panel.Children.OfType<FxRadioButton>())
            {
                radio.IsError = hasError;
                handledRadios = true;
            }

            if (!handledRadios)
            {
                panel.Classes.Set("fx-error", hasError);
            }
        }
        else if (FieldContent is Control singleControl)
        {
            singleControl.Classes.Set("fx-error", hasError);
        }

        if (_validationPresenter is not null)
        {
            // The presenter shows ErrorText with the Error state, else HelpText with Info, else
            // nothing with None.
            _validationPresenter.Message = validationText;
            _validationPresenter.State = validationState;
        }

        ApplyAutomationMetadata(Label, validationText);
        ApplyLayoutMode(isHorizontal);

        PseudoClasses.Set(PseudoRequired, IsRequired);
        PseudoClasses.Set(PseudoError, hasError);
        PseudoClasses.Set(PseudoVertical, !isHorizontal);
        PseudoClasses.Set(PseudoHorizontal, isHorizontal);
    }

    /// <summary>
    /// Single point where the three outputs change, in the order error flag, message, state; the
    /// summary rebuilds on each change it sees.
    /// </summary>
    private void ApplyResolvedValidationContract(
        bool hasError,
        string? message,
        GalvaRiaValidationState validationState)
    {
        HasError = hasError;
        ResolvedValidationMessage = message;
        ValidationState = validationState;
    }

    /// <summary>
    /// ErrorText outranks HelpText. With ErrorText "Required" and HelpText "Max 20" the result is
    /// ("Required", Error); with only HelpText it is ("Max 20", Info). With both blank it is (null,
    /// None). The returned text is not trimmed.
    /// </summary>
    private (string? Message, GalvaRiaValidationState State) ResolveValidationState()
    {
        if (!string.IsNullOrWhiteSpace(ErrorText))
        {
            return (ErrorText, GalvaRiaValidationState.Error);
        }

        if (!string.IsNullOrWhiteSpace(HelpText))
        {
            return (HelpText, GalvaRiaValidationState.Info);
        }

        return (null, GalvaRiaValidationState.None);
    }

    /// <summary>
    /// Does nothing unless the root, label panel and field panel all exist, since it places both
    /// panels inside the root grid.
    /// </summary>
    private void ApplyLayoutMode(bool isHorizontal)
    {
        if (_root is null || _labelPanel is null || _fieldPanel is null)
        {
            return;
        }

        if (isHorizontal)
        {
            // Horizontal layout uses one row, with the label in the auto-sized first column and
            // the field filling the rest.
            _root.RowDefinitions = new RowDefinitions("Auto");
            _root.ColumnDefinitions = new ColumnDefinitions("Auto,*");

            Grid.SetRow(_labelPanel, 0);
            Grid.SetColumn(_labelPanel, 0);
            Grid.SetRow(_fieldPanel, 0);
            Grid.SetColumn(_fieldPanel, 1);
        }
        else
        {
            // Vertical layout uses two auto rows in one star column, with the label above the
            // field.
            _root.RowDefinitions = new RowDefinitions("Auto,Auto");
            _root.ColumnDefinitions = new ColumnDefinitions("*");

            Grid.SetRow(_labelPanel, 0);
            Grid.SetColumn(_labelPanel, 0);
            Grid.SetRow(_fieldPanel, 1);
            Grid.SetColumn(_fieldPanel, 0);
        }
    }

    private void ApplyAutomationMetadata(string? label, string? message)
    {
        // A blank label falls back to a generic field name, and IsRequired appends a required
        // suffix to whichever name is used.
        var name = string.IsNullOrWhiteSpace(label) ? "表单项" : label;
        var namedLabel = IsRequired ? $"{name}（必填）" : name;
        // A null or blank message becomes empty help text rather than null.
        var validationText = string.IsNullOrWhiteSpace(message) ? string.Empty : message;

        AutomationProperties.SetName(this, namedLabel);
        AutomationProperties.SetHelpText(this, validationText);

        // The hosted control gets the same name and help text, so accessibility tools reading the
        // input itself also get the label and validation message.
        if (FieldContent is Control fieldControl)
        {
            AutomationProperties.SetName(fieldControl, namedLabel);
            AutomationProperties.SetHelpText(fieldControl, validationText);
        }
    }
}
