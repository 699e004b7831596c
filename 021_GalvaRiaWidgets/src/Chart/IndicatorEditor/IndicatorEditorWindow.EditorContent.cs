/*
 * Builds the indicator editor window's content in code and checks the parameter rows the user
 * typed in. The home cards show a fixed mock of the editor layout with an action button and can be
 * made clickable. BuildEditorContent wraps BuildEditorContentCore so the `_isRestoringEditor` flag
 * stays true during a build and is put back later through a posted dispatcher callback, with a
 * generation counter deciding which callback may do that. The core build first clears the previous
 * indicator's references and preview, records the new indicator's state, then builds the source
 * pane, a divider and the properties pane, and layers a hidden preview drawer into the shell root.
 * TryBuildParameterJson walks the parameter editor rows, stops at the first invalid one and turns
 * the valid rows into JSON.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using GalvaRia.Business;
using GalvaRia.Model;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

internal sealed partial class IndicatorEditorWindow : GalvaRiaWindow
{
    /// <summary>
    /// Returns a fixed-size card with a mock editor preview on top and a footer button below. When
    /// onClick is null the card is inert: it shows an arrow cursor, gets no hover or tap handlers,
    /// and its button, though enabled, has no click handler.
    /// </summary>
    private FxBorder BuildHomeCard(string title, string actionIconKey, bool sourcePreview, Action? onClick)
    {
        // Row 0 is a 16-pixel header spanning all three columns. Row 1 holds the mock source
        // lines, a 1-pixel divider column and a property column of HomePreviewPropertyWidth.
        var previewLayout = new FxGrid
        {
            RowDefinitions = new RowDefinitions("16,*"),
            ColumnDefinitions = new ColumnDefinitions($"*,1,{HomePreviewPropertyWidth}"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        previewLayout.SetBackgroundKey(BrushKeys.SurfaceSecondary);

        var header = new FxTextBlock
        {
            Text = "源码编辑",
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap
        };
        header.SetFontSizeKey(FontKeys.Smallest);
        header.SetForegroundKey(BrushKeys.TextTertiary);
        header.SetMarginMetrics(ComponentMetricKeys.PaddingXs, ComponentMetricKeys.MarginNone, ComponentMetricKeys.PaddingXs, ComponentMetricKeys.MarginNone);
        Grid.SetColumnSpan(header, 3);
        Grid.SetRow(header, 0);
        previewLayout.Children.Add(header);

        var formulaList = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top
        };
        formulaList.SetSpacingMetric(ComponentMetricKeys.GapXs);
        formulaList.SetMarginMetrics(ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingXs);
        // Both arrays have five entries, so the non-source card still gets five text blocks, four
        // of them empty after DefaultSource.
        var previewLines = sourcePreview
            ? new[] { DefaultSource, "N1:=3;", "N2:=6;", "MA(CLOSE,N1);", "MA(CLOSE,N2);" }
            : new[] { DefaultSource, string.Empty, string.Empty, string.Empty, string.Empty };
        foreach (var line in previewLines)
        {
            var textBlock = new FxTextBlock
            {
                Text = line,
                TextWrapping = TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            textBlock.SetFontSizeKey(FontKeys.Smallest);
            textBlock.SetForegroundKey(BrushKeys.TextTertiary);
            formulaList.Children.Add(textBlock);
        }
        Grid.SetColumn(formulaList, 0);
        Grid.SetRow(formulaList, 1);
        previewLayout.Children.Add(formulaList);

        var divider = new FxBorder
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        divider.SetBackgroundKey(BrushKeys.Border12);
        Grid.SetColumn(divider, 1);
        Grid.SetRow(divider, 1);
        previewLayout.Children.Add(divider);

        var propertyList = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top
        };
        propertyList.SetSpacingMetric(ComponentMetricKeys.GapXs);
        propertyList.SetMarginMetrics(ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingXs);
        // The source preview lists five property names including the remark row; the other card
        // lists the first four only.
        var propertyLines = sourcePreview
            ? new[] { "名称", "类型", "保存至", "参数设置", "备注" }
            : new[] { "名称", "类型", "保存至", "参数设置" };
        foreach (var propertyName in propertyLines)
        {
            var textBlock = new FxTextBlock { Text = propertyName, TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center };
            textBlock.SetFontSizeKey(FontKeys.Smallest);
            textBlock.SetForegroundKey(BrushKeys.TextTertiary);
            propertyList.Children.Add(textBlock);
        }
        Grid.SetColumn(propertyList, 2);
        Grid.SetRow(propertyList, 1);
        previewLayout.Children.Add(propertyList);

        var preview = new FxBorder
        {
            Child = previewLayout,
            Height = HomeCardPreviewHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        preview.SetBackgroundKey(DocumentTabAddNormalBackgroundBrushKey);

        var action = new FxButton
        {
            Content = title,
            Variant = GalvaRiaButtonVariant.TextSecondary,
            LeadingIconKey = actionIconKey,
            IconFillColorKey = DocumentTabActionIconBrushKey,
            IconSize = HomeActionIconSize,
            Size = GalvaRiaControlSize.Medium,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            IsEnabled = true
        };
        action.SetFontSizeKey(FontKeys.Small);
        action.SetForegroundKey(BrushKeys.TextPrimary);
        // Both this Click handler and the card's Tapped handler call onClick. The Tapped handler
        // below ignores taps that come from the button, so one click runs onClick once.
        if (onClick is not null)
        {
            action.Click += (_, _) => onClick();
        }

        var footer = new FxBorder
        {
            Child = action,
            Height = HomeCardFooterHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        footer.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingLg);
        footer.SetBackgroundKey(DocumentTabAddNormalBackgroundBrushKey);

        var card = new FxBorder
        {
            Child = new FxStackPanel
            {
                Orientation = Orientation.Vertical,
                Children = { preview, footer }
            },
            Width = HomeCardWidth,
            Height = HomeCardHeight,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Cursor = onClick is null ? new Cursor(StandardCursorType.Arrow) : new Cursor(StandardCursorType.Hand)
        };
        card.SetBackgroundKey(DocumentTabAddNormalBackgroundBrushKey);
        card.SetBorderBrushKey(BrushKeys.Border12);
        card.SetBorderThicknessMetric(ComponentMetricKeys.BorderSm);
        card.SetCornerRadiusMetric(ComponentMetricKeys.RadiusLg);
        // Keeps the preview and footer from painting outside the card's bounds.
        card.ClipToBounds = true;

        if (onClick is not null)
        {
            card.PointerEntered += (_, _) => ApplyHomeCardHoverVisuals(card, previewLayout, preview, footer, true);
            card.PointerExited += (_, _) => ApplyHomeCardHoverVisuals(card, previewLayout, preview, footer, false);
            // A tap whose source is the button or lies inside it is marked handled and skipped,
            // because the button's Click already ran onClick. Any other tap on the card runs
            // onClick.
            card.Tapped += (_, e) =>
            {
                if (IsHomeCardActionSource(e.Source))
                {
                    e.Handled = true;
                    return;
                }

                e.Handled = true;
                onClick();
            };
        }

        return card;
    }

    /// <summary>
    /// True when the source is an FxButton or has one among its visual ancestors. A source that is
    /// not a Visual, including null, returns false.
    /// </summary>
    private static bool IsHomeCardActionSource(object? source)
    {
        return source is Visual visual && (visual is FxButton || visual.FindAncestorOfType<FxButton>() is not null);
    }

    /// <summary>
    /// Swaps the card, preview and footer between the hover and normal background keys. The preview
    /// grid goes back to SurfaceSecondary rather than the normal key, which matches how
    /// BuildHomeCard first styled it, so leaving hover restores the built look.
    /// </summary>
    private static void ApplyHomeCardHoverVisuals(
        FxBorder card,
        FxGrid previewLayout,
        FxBorder preview,
        FxBorder footer,
        bool isHovered)
    {
        var backgroundKey = isHovered
            ? DocumentTabActionHoverBackgroundBrushKey
            : DocumentTabAddNormalBackgroundBrushKey;
        card.SetBackgroundKey(backgroundKey);
        preview.SetBackgroundKey(backgroundKey);
        footer.SetBackgroundKey(backgroundKey);
        previewLayout.SetBackgroundKey(isHovered
            ? DocumentTabActionHoverBackgroundBrushKey
            : BrushKeys.SurfaceSecondary);
    }

    // Holds the flag value from before the first build whose deferred reset has not run yet, so
    // overlapping builds all restore to that value.
    private bool? _pendingEditorRestoreValue;

    /// <summary>
    /// Keeps `_isRestoringEditor` true while the content is built and restores it in a callback
    /// posted at Loaded priority. Example: the flag is false and build A (generation 1) stores
    /// false in the pending field. Build B (generation 2) starts before A's callback runs, so `??=`
    /// reuses the pending false instead of the true that A set. A's callback then sees 1 != 2 and
    /// does nothing, and B's callback restores false and clears the pending value. Without the
    /// pending field, B would capture true and leave the flag stuck on.
    /// </summary>
    private Control BuildEditorContent(IndicatorModel? model, string indicatorId)
    {
        // Each build bumps the counter, so only the callback of the newest build may restore the
        // flag.
        var restoreGeneration = ++_editorRestoreGeneration;
        var wasRestoringEditor = _pendingEditorRestoreValue ??= _isRestoringEditor;
        _isRestoringEditor = true;
        try
        {
            return BuildEditorContentCore(model, indicatorId);
        }
        finally
        {
            // This is posted from finally, so the restore is scheduled even when the core build
            // throws. It runs later on the UI thread, not before this method returns.
            Dispatcher.UIThread.Post(() =>
            {
                if (restoreGeneration == _editorRestoreGeneration)
                {
                    _isRestoringEditor = wasRestoringEditor;
                    _pendingEditorRestoreValue = null;
                }
            }, DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Old editor references and the old preview are cleared before anything new is built. The
    /// state fields are then set before CanEditCurrentModel and the pane builders run, so those
    /// calls come after the new indicator's id, copy, lock and dirty values are in place.
    /// </summary>
    private Control BuildEditorContentCore(IndicatorModel? model, string indicatorId)
    {
        ResetEditorPropertiesReferences();
        DisposeIndicatorPreview();
        SetShellMode(true);

        // Only a shallow copy is kept as the current model. The panes below still receive the
        // caller's model instance.
        _currentModel = model?.ShallowCopy();
        _currentIndicatorId = indicatorId;
        // With no model this is false, and so is `_isDirty`, since a fresh build starts
        // unmodified.
        _sourceHasTradeFunction = model?.IsBacktesting ?? false;
        _isLocked = ResolveUserLockState(model, FindCatalogItem(indicatorId));
        _isDirty = false;

        var editable = CanEditCurrentModel();
        // Three columns: the source pane takes the remaining width, column 1 is an 8-pixel gap and
        // the properties pane has the fixed PropertyPanelWidth.
        var workspace = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions($"*,8,{PropertyPanelWidth}"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        var sourcePane = BuildSourcePane(model, editable);
        Grid.SetColumn(sourcePane, 0);
        workspace.Children.Add(sourcePane);

        var divider = new FxBorder
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // Only the left edge has thickness, so the 8-pixel column shows a single 1-pixel vertical
        // line.
        divider.BorderThickness = new Thickness(1, 0, 0, 0);
        divider.SetBorderBrushKey(BrushKeys.Border12);
        Grid.SetColumn(divider, 1);
        workspace.Children.Add(divider);

        var propertiesPane = BuildPropertiesPane(model, editable);
        Grid.SetColumn(propertiesPane, 2);
        workspace.Children.Add(propertiesPane);

        var previewHost = BuildIndicatorPreviewLayer();
        // The drawer is only attached when a shell root exists. The host spans shell rows 2 to 4
        // above other content (ZIndex 20), and its IsVisible is bound to the drawer's, so the host
        // is hidden whenever the drawer is hidden.
        if (_shellRoot is not null)
        {
            _previewLayerHost = new FxBorder
            {
                Child = previewHost,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ClipToBounds = true,
                ZIndex = 20
            };
            _previewLayerHost.Bind(IsVisibleProperty, new Binding("IsVisible") { Source = previewHost });
            Grid.SetRow(_previewLayerHost, 2);
            Grid.SetRowSpan(_previewLayerHost, 3);
            _shellRoot.Children.Add(_previewLayerHost);
        }

        ResetEditorStatus();
        // The catalog can list an indicator whose formula model is not loaded. In that case a
        // warning status explains that the page is a read-only placeholder.
        if (model is null)
        {
            ShowStatus("目录中已找到该指标，但当前运行时尚未加载其公式模型；本页暂以只读占位展示。", BrushKeys.StatusWarning100);
        }

        UpdateToolbarState();
        return workspace;
    }

    /// <summary>
    /// Builds the bottom preview drawer: a header row of PreviewHeaderHeight holding the title and
    /// a close button, then a content row. It stores the grid, close button and drawer in fields
    /// for later use, and the drawer starts hidden.
    /// </summary>
    private FxBorder BuildIndicatorPreviewLayer()
    {
        var preview = new FxGrid
        {
            RowDefinitions = new RowDefinitions($"{PreviewHeaderHeight},*"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ClipToBounds = true
        };
        preview.SetBackgroundKey(BrushKeys.SurfaceSecondary);

        var header = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        header.SetBackgroundKey(BrushKeys.SurfaceSecondary);

        var title = CreateMetadataLabel("测试结果");
        title.FontWeight = FontWeight.Medium;
        title.SetFontSizeKey(FontKeys.Big);
        title.SetForegroundKey(BrushKeys.TextPrimary);
        title.Margin = new Thickness(4, 0, 0, 0);
        header.Children.Add(title);
        Grid.SetRow(header, 0);
        preview.Children.Add(header);

        // The button sits in the header's Auto column on the right. Its click hides the drawer
        // through HideIndicatorPreview.
        var closeButton = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Ghost,
            IconKey = FigmaIconKeys.CommonClose24,
            IconFillColorKey = DocumentTabActionIconBrushKey,
            Width = PreviewCloseButtonSize,
            Height = PreviewCloseButtonSize,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 8, 8, 0),
            ZIndex = 2
        };
        ToolTip.SetTip(closeButton, "关闭效果图");
        closeButton.SetBackgroundKey(DocumentTabAddNormalBackgroundBrushKey);
        closeButton.SetBorderBrushKey(BrushKeys.Border04);
        closeButton.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
        closeButton.Click += OnIndicatorPreviewCloseButtonClick;
        _previewCloseButton = closeButton;
        Grid.SetColumn(closeButton, 1);
        header.Children.Add(closeButton);

        _previewContent = preview;
        _previewLayer = new FxBorder
        {
            Child = preview,
            Height = PreviewDrawerHeight,
            Padding = new Thickness(11),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Bottom,
            ClipToBounds = true,
            IsVisible = false,
            ZIndex = 20
        };
        _previewLayer.SetBackgroundKey(BrushKeys.SurfaceSecondary);
        _previewLayer.SetBorderBrushKey(BrushKeys.Border04);
        _previewLayer.BorderThickness = new Thickness(1);
        _previewLayer.CornerRadius = new CornerRadius(8, 8, 0, 0);

        return _previewLayer;
    }

    private void OnIndicatorPreviewCloseButtonClick(object? sender, RoutedEventArgs e)
    {
        HideIndicatorPreview();
    }

    /// <summary>
    /// Same as the overload below, but drops the editor that failed.
    /// </summary>
    private bool TryBuildParameterJson(out string json, out string errorMessage) => TryBuildParameterJson(out json, out errorMessage, out _);

    /// <summary>
    /// Checks rows in editor order and returns false at the first problem, giving a message and the
    /// editor at fault. Parameter names are unique case-insensitively, so "N1" and "n1" clash. On
    /// success each filled row becomes one parameter whose current value starts at its default.
    /// </summary>
    private bool TryBuildParameterJson(out string json, out string errorMessage, out FxTextBox? invalidEditor)
    {
        // On failure json keeps this value: the current model's params, or empty when there is no
        // model.
        json = _currentModel?.Params ?? string.Empty;
        errorMessage = string.Empty;
        invalidEditor = null;

        var parameters = new List<IndicatorParamModel>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in _parameterEditors)
        {
            var name = row.NameEditor.Text?.Trim() ?? string.Empty;
            var minimum = row.MinimumEditor.Text ?? string.Empty;
            var maximum = row.MaximumEditor.Text ?? string.Empty;
            var defaultValue = row.DefaultEditor.Text ?? string.Empty;

            // A row is skipped when the trimmed name and the raw min, max and default texts are
            // all empty. Min, max and default are not trimmed, so a single space counts as filled.
            if (name.Length == 0 && minimum.Length == 0 && maximum.Length == 0 && defaultValue.Length == 0)
            {
                continue;
            }

            if (name.Length == 0 || minimum.Length == 0 || maximum.Length == 0 || defaultValue.Length == 0)
            {
                // Points at the first empty field in the order name, min, max, default. Example:
                // name "N", min "1", max "" and default "2" selects MaximumEditor.
                invalidEditor = name.Length == 0
                    ? row.NameEditor
                    : minimum.Length == 0
                        ? row.MinimumEditor
                        : maximum.Length == 0
                            ? row.MaximumEditor
                            : row.DefaultEditor;
                return SetParameterError("参数名、最小值、最大值和缺省值必须同时填写。", out errorMessage);
            }

            if (!TryValidateParameterNameInput(name, out var nameErrorMessage))
            {
                invalidEditor = row.NameEditor;
                return SetParameterError(nameErrorMessage, out errorMessage);
            }

            // HashSet.Add returns false for a name that was already added under the
            // case-insensitive comparer.
            if (!names.Add(name))
            {
                invalidEditor = row.NameEditor;
                return SetParameterError("参数名不能重复。", out errorMessage);
            }

            // The numeric validator accepts empty text, but the check above has already ruled out
            // empty fields here.
            if (!TryValidateNumericInput(minimum, out var minValue, out var minMessage))
            {
                invalidEditor = row.MinimumEditor;
                return SetParameterError(minMessage, out errorMessage);
            }

            if (!TryValidateNumericInput(maximum, out var maxValue, out var maxMessage))
            {
                invalidEditor = row.MaximumEditor;
                return SetParameterError(maxMessage, out errorMessage);
            }

            if (!TryValidateNumericInput(defaultValue, out var defaultParsedValue, out var defaultMessage))
            {
                invalidEditor = row.DefaultEditor;
                return SetParameterError(defaultMessage, out errorMessage);
            }

            if (!IsParameterDefaultInRange(minValue, maxValue, defaultParsedValue))
            {
                invalidEditor = row.DefaultEditor;
                return SetParameterError("参数必须满足最小值 ≤ 缺省值 ≤ 最大值。", out errorMessage);
            }

            parameters.Add(new IndicatorParamModel
            {
                ParamName = name,
                LowValue = minValue,
                HighValue = maxValue,
                DefaultValue = defaultParsedValue,
                CurrentValue = defaultParsedValue
            });
        }

        // No filled rows gives an empty string rather than a serialized empty list.
        json = parameters.Count == 0
            ? string.Empty
            : JsonHelper.SerializeObjectByModel(parameters);
        return true;
    }

    /// <summary>
    /// Sets the message and returns false, so each failure branch fits in one return statement.
    /// </summary>
    private static bool SetParameterError(string message, out string errorMessage)
    {
        errorMessage = message;
        return false;
    }

    /// <summary>
    /// Parses with the invariant culture, so "1.5" is accepted and "1,5" is not. IsFinite then
    /// rejects NaN, infinities and values such as "1e400" that overflow to infinity.
    /// </summary>
    private static bool TryParseParameterValue(string value, out double result)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) &&
               double.IsFinite(result);
    }

    /// <summary>
    /// Empty input passes here; TryBuildParameterJson enforces required fields on its own. The
    /// length limit is checked before the pattern, so an overlong name gets the length message even
    /// if its characters would also fail.
    /// </summary>
    internal static bool TryValidateParameterNameInput(string? value, out string errorMessage)
    {
        var normalized = value ?? string.Empty;
        errorMessage = string.Empty;
        if (normalized.Length == 0)
        {
            return true;
        }

        if (normalized.Length > ParameterNameMaxLength)
        {
            errorMessage = "最多输入8个字";
            return false;
        }

        if (!ParameterNameRegex.IsMatch(normalized))
        {
            errorMessage = "包含特殊字符或没有以字母和中文开头";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Length is checked before emptiness, and empty input succeeds with result 0. Other input must
    /// match NumericInputRegex and also parse to a finite invariant-culture double, or it fails
    /// with the not-a-number message.
    /// </summary>
    internal static bool TryValidateNumericInput(string? value, out double result, out string errorMessage)
    {
        var normalized = value ?? string.Empty;
        result = 0;
        errorMessage = string.Empty;

        if (normalized.Length > NumericInputMaxLength)
        {
            errorMessage = "超出20个字";
            return false;
        }

        if (normalized.Length == 0)
        {
            return true;
        }

        if (!NumericInputRegex.IsMatch(normalized) || !TryParseParameterValue(normalized, out result))
        {
            errorMessage = "非数字";
            return false;
        }

        return true;
    }
}
