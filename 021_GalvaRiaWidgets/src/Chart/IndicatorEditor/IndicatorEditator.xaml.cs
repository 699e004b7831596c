/*
 * Builds the right-hand properties pane of the indicator editor window out of code-created
 * controls. BuildPropertiesPane stacks a two-tab bar over one grid cell that holds the
 * indicator-properties view and the warning view, and OnPropertiesTabSelectionChanged shows one
 * and hides the other. The indicator view puts the name, type, save-location, digit and category
 * editors, the four extra Y-axis boxes, the parameter section and the description box into fields
 * that other members of the window read. Static helpers decide which indicator types are
 * read-only, when the description link and the copy prompt apply, and how digit and Y-axis text is
 * converted to and from the model.
 */
using System;
using System.Globalization;
using System.Linq;
using GalvaRia.UI;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

internal sealed partial class IndicatorEditorWindow : GalvaRiaWindow
{
    private Control BuildPropertiesPane(
        IndicatorModel? model,
        bool canEdit)
    {
        // Row 0 is a fixed 34-unit band for the tab bar, and row 1 takes the remaining height for
        // the property views.
        var propertiesContent = new FxGrid
        {
            RowDefinitions = new RowDefinitions("34,*"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        propertiesContent.SetBackgroundKey("Brush.SurfaceSecondary");

        // The tab labels are matched by exact ordinal comparison in
        // OnPropertiesTabSelectionChanged, so the second label here must stay identical to the
        // literal used there.
        var tabs = new FxOverflowTabBar
        {
            Variant = FxOverflowTabBarVariant.Navigation,
            ItemsSource = new[] { "指标属性", "预警信息" },
            SelectedItem = "指标属性",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            IsOverflowEnabled = false
        };
        // Stored before the handler is attached because the handler reads the selected item from
        // this field, not from the sender.
        _propertyTabs = tabs;
        tabs.SelectionChanged += OnPropertiesTabSelectionChanged;
        // The lambda reads exactly the four padding keys listed after it, so any key added to the
        // margin formula must also be added to that list. The top margin is PaddingSm plus
        // PaddingXs.
        tabs.BindThemeTokens(() =>
        {
            tabs.ContentMarginOverride = new Thickness(
                ComponentMetricKeys.PaddingLg.EvaluateMetricExpression(),
                ComponentMetricKeys.PaddingSm.EvaluateMetricExpression() + ComponentMetricKeys.PaddingXs.EvaluateMetricExpression(),
                ComponentMetricKeys.PaddingMd.EvaluateMetricExpression(),
                ComponentMetricKeys.PaddingSm.EvaluateMetricExpression());
        }, ComponentMetricKeys.PaddingLg,
           ComponentMetricKeys.PaddingSm,
           ComponentMetricKeys.PaddingXs,
           ComponentMetricKeys.PaddingMd);
        Grid.SetRow(tabs, 0);
        propertiesContent.Children.Add(tabs);

        // Both views go into the same single cell and overlap, so only IsVisible decides which one
        // shows.
        var propertyContentHost = new FxGrid();
        var indicatorContent = BuildIndicatorProperties(model, canEdit);
        var warningContent = BuildWarningProperties(model);
        propertyContentHost.Children.Add(indicatorContent);
        // Hidden at the start to match the first tab, which is selected when the bar is created.
        warningContent.IsVisible = false;
        propertyContentHost.Children.Add(warningContent);
        // These fields let the tab handler toggle visibility after this method returns.
        _propertiesContentHost = propertyContentHost;
        _indicatorPropertiesContent = indicatorContent;
        _warningPropertiesContent = warningContent;

        Grid.SetRow(propertyContentHost, 1);
        propertiesContent.Children.Add(propertyContentHost);

        var border = new FxBorder
        {
            Child = propertiesContent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ClipToBounds = true
        };
        border.SetBorderBrushKey("Brush.Border04");
        border.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
        border.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        return border;
    }

    private void OnPropertiesTabSelectionChanged(object? sender, EventArgs e)
    {
        // Any selection other than the second tab label, including a null or non-string item,
        // counts as the indicator tab, so the indicator view becomes the fallback.
        var isWarningTabSelected = string.Equals(
            _propertyTabs?.SelectedItem as string,
            "预警信息",
            StringComparison.Ordinal);

        // Null checks let the handler run safely if it fires before BuildPropertiesPane has set
        // the content fields.
        if (_indicatorPropertiesContent is not null)
        {
            _indicatorPropertiesContent.IsVisible = !isWarningTabSelected;
        }

        if (_warningPropertiesContent is not null)
        {
            _warningPropertiesContent.IsVisible = isWarningTabSelected;
        }
    }
    private Control BuildIndicatorProperties(
        IndicatorModel? model,
        bool canEdit)
    {
        var content = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top
        };
        // Vertical spacing between sections is GapLg + PaddingMd + PaddingXs. The top margin uses
        // the constant PropertyContentTopGap instead of a token, and the key list matches only the
        // tokens the lambda reads.
        content.BindThemeTokens(() =>
        {
            content.Spacing = ComponentMetricKeys.GapLg.EvaluateMetricExpression()
                + ComponentMetricKeys.PaddingMd.EvaluateMetricExpression()
                + ComponentMetricKeys.PaddingXs.EvaluateMetricExpression();
            var horizontalPadding = ComponentMetricKeys.PaddingLg.EvaluateMetricExpression();
            content.Margin = new Thickness(
                horizontalPadding,
                PropertyContentTopGap,
                horizontalPadding,
                ComponentMetricKeys.MarginNone.EvaluateMetricExpression());
        },
           ComponentMetricKeys.GapLg,
           ComponentMetricKeys.PaddingMd,
           ComponentMetricKeys.PaddingXs,
           ComponentMetricKeys.PaddingLg,
           ComponentMetricKeys.MarginNone);

        // The name box has no length or character limits of its own. Its text is routed to
        // OnMetadataTextChanged, the same handler the description box uses.
        _nameEditor = CreatePropertyTextBox(model?.Name ?? string.Empty, canEdit);
        _nameEditor.TextChanged += OnMetadataTextChanged;
        // Runs once _nameEditor is assigned, so the initial name gets a validation state before
        // the user edits it.
        UpdateIndicatorNameValidationState();
        var propertyList = new FxStackPanel { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Stretch };
        propertyList.SetSpacingMetric(ComponentMetricKeys.GapMd);
        propertyList.Children.Add(BuildPropertyRow("名称", _nameEditor));

        _typeEditor = CreatePropertyComboBox(GetIndicatorTypeText(model), IndicatorTypeOptions, canEdit);
        _typeEditor.SelectionChanged += OnPropertySelectionChanged;
        propertyList.Children.Add(BuildPropertyRow("类型", _typeEditor));

        // Only IsCloudSync equal to 1 selects the cloud option. Any other value, or a null model,
        // falls back to the local option.
        _saveLocationEditor = CreatePropertyComboBox(
            model?.IsCloudSync == 1
                ? CloudSaveLocation
                : LocalSaveLocation,
            SaveLocationOptions,
            canEdit);
        _saveLocationEditor.SelectionChanged += OnPropertySelectionChanged;
        propertyList.Children.Add(BuildPropertyRow("保存至", _saveLocationEditor));

        // A missing model or digit becomes -1, which GetDigitText turns into the automatic option
        // instead of a number.
        _digitEditor = CreatePropertyComboBox(
            GetDigitText(model?.Digit ?? -1),
            DigitOptions,
            canEdit);
        _digitEditor.SelectionChanged += OnPropertySelectionChanged;
        propertyList.Children.Add(BuildPropertyRow("小数位数", _digitEditor));

        // The stored category is normalized before use so that it can match an entry in the option
        // list built for the same model.
        var currentCategory = NormalizeIndicatorCategory(model?.Category);
        _categoryEditor = CreatePropertyComboBox(
            currentCategory,
            GetIndicatorCategoryOptions(model, canEdit),
            canEdit);
        _categoryEditor.SelectionChanged += OnPropertySelectionChanged;
        propertyList.Children.Add(BuildPropertyRow("分组", _categoryEditor));
        content.Children.Add(propertyList);
        content.Children.Add(BuildExtraYAxisSection(model, canEdit));
        content.Children.Add(BuildParameterSection(model, canEdit));

        var descriptionSection = new FxStackPanel { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Stretch };
        descriptionSection.SetSpacingMetric(ComponentMetricKeys.GapSm);

        var descriptionHeader = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var descriptionLabel = CreateMetadataLabel("指标说明");
        descriptionLabel.FontWeight = FontWeight.Medium;
        descriptionLabel.SetFontSizeKey(FontKeys.Small);
        descriptionLabel.SetForegroundKey("Brush.TextPrimary");
        descriptionHeader.Children.Add(descriptionLabel);

        // The button is both hidden and disabled for non-read-only types, so it cannot be reached
        // by keyboard either.
        var shouldShowDescriptionDetails = ShouldShowDescriptionDetails(model);
        var descriptionDetailButton = new FxButton
        {
            Content = "更多 >",
            Variant = GalvaRiaButtonVariant.TextPrimary,
            Size = GalvaRiaControlSize.Small,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0),
            IsVisible = shouldShowDescriptionDetails,
            IsEnabled = shouldShowDescriptionDetails
        };
        descriptionDetailButton.SetFontSizeKey(FontKeys.Smaller);
        descriptionDetailButton.SetForegroundKey("Brush.TextSecondary");
        // The click is checked again against _currentModel inside ShowDescriptionPrompt, not
        // against the model captured while building.
        descriptionDetailButton.Click += (_, _) => ShowDescriptionPrompt();
        Grid.SetColumn(descriptionDetailButton, 1);
        descriptionHeader.Children.Add(descriptionDetailButton);
        descriptionSection.Children.Add(descriptionHeader);

        _descriptionEditor = CreatePropertyTextBox(
            model?.Description ?? string.Empty,
            canEdit,
            multiline: true);
        // A fixed height keeps the multiline box from growing with its text, so long descriptions
        // scroll inside it.
        _descriptionEditor.Height = 106;
        _descriptionEditor.TextWrapping = TextWrapping.Wrap;
        _descriptionEditor.TextChanged += OnMetadataTextChanged;
        descriptionSection.Children.Add(_descriptionEditor);

        content.Children.Add(descriptionSection);

        // Horizontal scrolling is disabled, so the stretched content is held to the viewport width
        // and the description wraps rather than widening the pane.
        return new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
    }

    private void ShowDescriptionPrompt()
    {
        try
        {
            // Returns without action when no model is loaded or its type is not a read-only type.
            // This mirrors the visibility rule of the detail button.
            if (_currentModel is not { } model || !ShouldShowDescriptionDetails(model))
            {
                return;
            }

            // If no detail action is set, the call does nothing and no status is shown.
            _indicatorDetailAction?.Invoke(this, model.IndicatorId, model.IndicatorType);
        }
        catch (Exception ex)
        {
            // Any exception from the action is logged with its message, and the user only sees a
            // warning status, so a failure never leaves this method.
            GalvaRia.Logging.LogHelper.Quote.LogWarn($"[IndicatorEditorWindow] 打开指标说明失败: error={ex.Message}");
            ShowStatus("指标说明暂时无法打开。", "Brush.StatusWarning100");
        }
    }

    private static bool IsSystemIndicator(IndicatorModel? model)
        => model is not null && IsReadOnlyIndicatorType(model.IndicatorType);

    /// <summary>
    /// The check is case-insensitive, so "system", "System" and "SYSTEM" are all read-only. A null
    /// type never matches.
    /// </summary>
    private static bool IsReadOnlyIndicatorType(string? indicatorType)
        => string.Equals(indicatorType, "SYSTEM", StringComparison.OrdinalIgnoreCase)
           || string.Equals(indicatorType, "ACTIVITY", StringComparison.OrdinalIgnoreCase)
           || string.Equals(indicatorType, "SQUARE", StringComparison.OrdinalIgnoreCase);

    internal static bool ShouldShowDescriptionDetails(IndicatorModel? model)
        => IsSystemIndicator(model);

    /// <summary>
    /// Narrower than IsReadOnlyIndicatorType because it accepts only the SYSTEM type. The source
    /// must also be unencrypted, not hidden, not Python and must contain executable content.
    /// </summary>
    internal static bool CanCopySystemIndicator(IndicatorModel? model)
        => model is not null
            && string.Equals(model.IndicatorType, "SYSTEM", StringComparison.OrdinalIgnoreCase)
            && !model.SourceCodeEncrypt
            && !model.IsSourceCodeHidden
            && !string.Equals(model.SourceCodeLang, "PYTHON", StringComparison.OrdinalIgnoreCase)
            && IndicatorSourceCodeResolver.HasExecutableContent(model.SourceCode);

    /// <summary>
    /// The copy prompt applies only when the editor is read-only; an editable view never offers it.
    /// </summary>
    internal static bool ShouldShowSystemIndicatorCopyPrompt(IndicatorModel? model, bool canEdit)
        => !canEdit && CanCopySystemIndicator(model);

    private Control BuildExtraYAxisSection(IndicatorModel? model, bool canEdit)
    {
        var section = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        section.SetSpacingMetric(ComponentMetricKeys.GapSm);

        var label = CreateMetadataLabel("额外Y轴分界");
        label.FontWeight = FontWeight.Medium;
        label.SetFontSizeKey(FontKeys.Small);
        label.SetForegroundKey("Brush.TextPrimary");
        section.Children.Add(label);

        var values = ParseExtraYAxisValues(model?.ExtraYLines);
        // The list is cleared first so that rebuilding the section does not keep editors from an
        // earlier build. Later readers expect exactly four entries in grid order.
        _extraYAxisEditors.Clear();
        var grid = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,*"),
            RowDefinitions = new RowDefinitions("30,30"),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        grid.SetColumnSpacingMetric(ComponentMetricKeys.GapSm);
        grid.SetRowSpacingMetric(ComponentMetricKeys.GapSm);

        // Index maps to a 2x2 layout. For example, index 1 gives row 0 and column 2, so its label
        // sits in column 2 and its box in column 3, while index 2 gives row 1 and column 0.
        for (var index = 0; index < 4; index++)
        {
            var row = index / 2;
            var column = (index % 2) * 2;

            var rowLabel = CreateMetadataLabel("值");
            Grid.SetRow(rowLabel, row);
            Grid.SetColumn(rowLabel, column);
            grid.Children.Add(rowLabel);

            var editor = CreatePropertyTextBox(values[index], canEdit);
            editor.Height = 30;
            // Validation runs on the loaded text before any typing, so a bad stored value is
            // flagged as soon as the pane opens.
            UpdateNumericInputValidationState(editor);
            editor.TextChanged += OnExtraYAxisTextChanged;
            Grid.SetRow(editor, row);
            Grid.SetColumn(editor, column + 1);
            grid.Children.Add(editor);
            _extraYAxisEditors.Add(editor);
        }
        section.Children.Add(grid);

        return section;
    }

    private static string GetDigitText(int digit)
        => digit >= 0
            ? digit.ToString(CultureInfo.InvariantCulture)
            : AutoDigitOption;

    /// <summary>
    /// The automatic option and any text that is not an integer give -1. Numbers are clamped, so
    /// "12" becomes 8, "-3" becomes 0 and "5" stays 5.
    /// </summary>
    private static int ResolveDigit(string? value)
        => !string.Equals(value, AutoDigitOption, StringComparison.Ordinal)
           && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? Math.Clamp(parsed, 0, 8)
            : -1;

    private static string[] ParseExtraYAxisValues(string? extraYAxisLines)
    {
        // Null becomes an empty string, which splits into one empty part. Parts after the fourth
        // are dropped, and missing slots are filled with empty text. For example, " 1, 2" gives
        // ["1","2","",""].
        var parts = (extraYAxisLines ?? string.Empty).Split(',');
        var values = new string[4];
        for (var index = 0; index < values.Length; index++)
        {
            values[index] = index < parts.Length ? parts[index].Trim() : string.Empty;
        }

        return values;
    }

    /// <summary>
    /// Empty boxes are kept as empty slots to hold their positions. For example, boxes "1", "",
    /// "3", "" join to "1,,3,".
    /// </summary>
    private string BuildExtraYAxisValueText()
        => string.Join(",", _extraYAxisEditors.Select(editor => editor.Text?.Trim() ?? string.Empty));

    /// <summary>
    /// The joined text is produced even when the method returns false. The error message and editor
    /// come from the first box, in grid order, that fails numeric validation, and later boxes are
    /// not checked.
    /// </summary>
    private bool TryBuildExtraYAxisValueText(out string valueText, out string errorMessage, out FxTextBox? invalidEditor)
    {
        valueText = BuildExtraYAxisValueText();
        errorMessage = string.Empty;
        invalidEditor = null;
        foreach (var editor in _extraYAxisEditors)
        {
            if (TryValidateNumericInput(editor.Text ?? string.Empty, out _, out errorMessage))
            {
                continue;
            }

            invalidEditor = editor;
            return false;
        }

        return true;
    }

    private static Control BuildPropertyRow(string labelText, Control editor)
    {
        // There are three columns: the shared label width, a fixed 20-unit gap, and the editor,
        // which takes the rest. The 30-unit row height matches the single-line editor height.
        var row = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions($"{PropertyLabelColumnWidth},{20d},*"),
            Height = 30,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        var label = CreateMetadataLabel(labelText);
        Grid.SetColumn(label, 0);
        row.Children.Add(label);

        Grid.SetColumn(editor, 2);
        row.Children.Add(editor);
        return row;
    }

    private static FxTextBox CreatePropertyTextBox(
        string text,
        bool canEdit,
        bool multiline = false)
    {
        // A non-editable box is both disabled and read-only. A multiline box gets NaN height so it
        // sizes to its layout, while single-line boxes are fixed at 30.
        var editor = new FxTextBox
        {
            Text = text,
            IsEnabled = canEdit,
            IsReadOnly = !canEdit,
            AcceptsReturn = multiline,
            Height = multiline ? double.NaN : 30,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = multiline
                ? VerticalAlignment.Stretch
                : VerticalAlignment.Center,
            VerticalContentAlignment = multiline
                ? VerticalAlignment.Top
                : VerticalAlignment.Center
        };
        editor.SetFontSizeKey(FontKeys.Smaller);
        editor.SetBackgroundKey(DocumentTabAddNormalBackgroundBrushKey);
        // The disabled colour wins over the others. Editable multiline text uses the tertiary
        // colour and editable single-line text uses the primary colour.
        editor.SetForegroundKey(!canEdit
            ? "Brush.TextDisable"
            : multiline
                ? "Brush.TextTertiary"
                : "Brush.TextPrimary");
        editor.SetBorderBrushKey("Brush.Border04");
        editor.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
        editor.Variant = FxTextBoxVariant.Default;
        // Multiline boxes use a fixed radius of 8 and padding of 12. Single-line boxes follow the
        // RadiusSm token and padding metrics instead.
        if (multiline)
        {
            editor.CornerRadius = new CornerRadius(8);
            editor.Padding = new Thickness(12);
        }
        else
        {
            editor.BindThemeTokens(() =>
            {
                editor.CornerRadius = new CornerRadius(ComponentMetricKeys.RadiusSm.EvaluateMetricExpression());
            }, ComponentMetricKeys.RadiusSm);
            editor.SetPaddingMetrics(
                ComponentMetricKeys.PaddingLg,
                ComponentMetricKeys.PaddingXs,
                ComponentMetricKeys.PaddingLg,
                ComponentMetricKeys.PaddingXs);
        }

        // Every property box, including the Y-axis boxes, shares these focus handlers.
        editor.GotFocus += OnPropertyTextBoxGotFocus;
        editor.LostFocus += OnPropertyTextBoxLostFocus;
        return editor;
    }
}
