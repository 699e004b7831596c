/*
 * Builds and drives one row of a security quote list. The constructor assembles a three-column
 * grid once: name and code with an optional main-contract badge, a center strip of field texts and
 * a trend sparkline, and the latest price with its percentage change. That grid sits between
 * hover, active, flash and selection overlays. Apply pushes a SecurityRowDisplay into texts, brush
 * keys, trend data, the flash fade and automation metadata, while ApplyLayout sets the row height
 * and column widths and rebuilds the center cells only when slot identities change. Cached
 * measurements are held at -1 until recomputed lazily. Pointer and context events are forwarded to
 * the injected handlers together with the row index that SetRowIndex last stored.
 */
using Avalonia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation.Peers;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using GalvaRia.CompositeControl.Plotting;
using GalvaRia.Logging;
using GalvaRia.UI;

namespace GalvaRia.Widgets.FutureSecurityList;

internal sealed partial class SecurityListRowPresenter
{
    /// <summary>
    /// Text shown in the badge; the badge is visible only while the applied display has
    /// IsMainContract set.
    /// </summary>
    private const string MainBadgeText = "主";
    private const double MainBadgeMinWidth = 18d;
    /// <summary>
    /// Edge widths within this tolerance of the current ones count as unchanged. For example,
    /// 120.004 against 120 is skipped, while 120.02 is written to the grid.
    /// </summary>
    private const double NarrowColumnSyncThreshold = 0.01d;

    private readonly SecurityListRowRoot _root;
    private readonly Border _activeOverlay;
    private readonly Border _hoverOverlay;
    private readonly Border _flashOverlay;
    private readonly Border _selectionOverlay;
    private readonly Grid _grid;
    private readonly TextBlock _nameText;
    private readonly TextBlock _codeText;
    private readonly FxTag _mainBadge;
    private readonly TextBlock _latestText;
    private readonly TextBlock _riseText;
    private readonly Border _rightHost;
    private readonly Border _centerHost;
    private readonly Border _trendHost;
    private readonly Grid _centerGrid;
    private readonly SparklinePlot _trendChart;
    /// <summary>
    /// Text blocks of the non-trend center cells, in slot order. ApplyCenterLayout rebuilds this
    /// list, and it is indexed in parallel with _centerBrushKeys.
    /// </summary>
    private readonly List<TextBlock> _centerTexts = [];
    private readonly Action<int> _pressedHandler;
    private readonly Action<int, Control> _contextRequestedHandler;
    private readonly Action<int, Control, PointerPressedEventArgs>? _leftPointerPressedHandler;
    private readonly Action<int, Control, PointerEventArgs>? _pointerMovedHandler;
    private readonly Action<int, Control, PointerReleasedEventArgs>? _pointerReleasedHandler;
    private readonly Action<int, Control, PointerCaptureLostEventArgs>? _pointerCaptureLostHandler;
    private static readonly TimeSpan FlashFadeDuration = TimeSpan.FromMilliseconds(500);
    private int _rowIndex;
    private bool _isSelected;
    private bool _isPointerOver;
    private SecurityRowDisplay _display = SecurityRowDisplay.Empty;
    private string _nameBrushKey = string.Empty;
    private string _codeBrushKey = string.Empty;
    private string _latestBrushKey = string.Empty;
    private string _riseBrushKey = string.Empty;
    /// <summary>
    /// Last brush key bound to each center text, at the same index as _centerTexts. Keys start
    /// empty after a rebuild, so the first non-empty key gets bound.
    /// </summary>
    private readonly List<string> _centerBrushKeys = [];
    /// <summary>
    /// Copy of the slots the center grid was last built from. An empty list means no center
    /// columns, which is the only case SyncNarrowEdgeColumnsBeforeArrange acts on.
    /// </summary>
    private IReadOnlyList<SecurityListFieldSlot> _centerLayoutSlots = [];
    private double _nameColumnWidth;
    private double _priceColumnWidth;
    /// <summary>
    /// Badge width plus its left and right margins; -1 marks the value stale until
    /// GetMainBadgeReservedWidth measures again.
    /// </summary>
    private double _mainBadgeReservedWidth = -1d;
    /// <summary>
    /// Left plus right padding of a center cell; -1 marks the value stale.
    /// </summary>
    private double _centerColumnHorizontalPadding = -1d;
    /// <summary>
    /// Token of the flash last started. The same token arriving again does not restart the fade,
    /// and 0 means no flash is active.
    /// </summary>
    private long _lastFlashToken;
    /// <summary>
    /// Owns the running fade. It is replaced on each new flash and is cancelled and disposed when
    /// the flash is cleared or restarted.
    /// </summary>
    private CancellationTokenSource? _flashAnimationCts;

    public Border Root
    {
        get
        {
            return this._root;
        }
    }

    /// <summary>
    /// The left-press and context handlers are required. The other pointer handlers may be null and
    /// are then skipped. All later calls only change contents, widths and visibility inside this
    /// tree.
    /// </summary>
    public SecurityListRowPresenter(Action<int> pressedHandler, Action<int, Control> contextRequestedHandler, Action<int, Control, PointerPressedEventArgs>? leftPointerPressedHandler = null, Action<int, Control, PointerEventArgs>? pointerMovedHandler = null, Action<int, Control, PointerReleasedEventArgs>? pointerReleasedHandler = null, Action<int, Control, PointerCaptureLostEventArgs>? pointerCaptureLostHandler = null)
    {
        _pressedHandler = pressedHandler;
        _contextRequestedHandler = contextRequestedHandler;
        _leftPointerPressedHandler = leftPointerPressedHandler;
        _pointerMovedHandler = pointerMovedHandler;
        _pointerReleasedHandler = pointerReleasedHandler;
        _pointerCaptureLostHandler = pointerCaptureLostHandler;

        _nameText = MakeText(HorizontalAlignment.Left, FontKeys.Smaller, LineHeightKeys.Height18);
        _codeText = MakeText(HorizontalAlignment.Left, FontKeys.Smallest, LineHeightKeys.Height15);
        _latestText = MakeText(HorizontalAlignment.Right, FontKeys.Smaller, LineHeightKeys.Height16, isBold: true);
        _riseText = MakeText(HorizontalAlignment.Right, FontKeys.Smallest, LineHeightKeys.Height15);
        _centerGrid = new Grid
        {
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // A single sparkline per row; ApplyCenterLayout moves its host into whichever center
        // column holds the trend slot.
        _trendChart = new SparklinePlot
        {
            Height = 31d,
            ClipToBounds = true,
            ShowAreaFill = true,
            CenterReferenceValue = true,
            ReferenceLineColorKey = "Brush.TextTertiary"
        };
        _trendHost = new FxBorder
        {
            ClipToBounds = true,
            Child = _trendChart
        };
        _trendHost.SetPaddingMetrics(ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingNone);
        _centerHost = new FxBorder
        {
            ClipToBounds = true,
            Child = _centerGrid
        };
        _mainBadge = new FxTag
        {
            Variant = FxTagVariant.Label14,
            Content = MainBadgeText,
            MinWidth = MainBadgeMinWidth,
            HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            IsHitTestVisible = false,
            IsVisible = false
        };
        _mainBadge.SetMarginMetrics(ComponentMetricKeys.MarginSm, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone);
        _mainBadge.SetForegroundKey("Brush.BrandBlue1");
        _mainBadge.SetBorderBrushKey("Brush.BrandBlue7");
        _mainBadge.SetBackgroundKey("Brush.BrandBlue10");

        // Name and badge sit side by side in auto columns, so the badge follows the end of the
        // name text. UpdateIdentityTextWidths caps the name so that the pair fits within the name
        // column.
        Grid identityGrid = new Grid
        {
            Margin = new Thickness(0d),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        identityGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        identityGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        Grid.SetColumn(_nameText, 0);
        identityGrid.Children.Add(_nameText);
        Grid.SetColumn(_mainBadge, 1);
        identityGrid.Children.Add(_mainBadge);

        FxDockPanel dockPanel = new FxDockPanel();
        DockPanel.SetDock(_latestText, global::Avalonia.Controls.Dock.Top);
        dockPanel.Children.Add(_latestText);
        dockPanel.Children.Add(_riseText);

        _rightHost = new FxBorder
        {
            Margin = new Thickness(0d),
            Background = Brushes.Transparent,
            Child = dockPanel
        };
        _rightHost.SetPaddingMetrics(ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingNone);

        // Column 0 holds name and code, column 1 is the star-sized center strip, and column 2
        // holds the price. The identity and code rows span columns 0 and 1, and the center host
        // covers column 1 across both rows.
        _grid = new FxGrid
        {
            Margin = new Thickness(0d),
            UseLayoutRounding = false
        };
        _grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        _grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1d, GridUnitType.Star)));
        _grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        _grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        _grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        _grid.AddElement(identityGrid, column: 0, columnSpan: 2, row: 0, rowSpan: 1);
        _grid.AddElement(_codeText, column: 0, columnSpan: 2, row: 1, rowSpan: 1);
        _grid.AddElement(_centerHost, column: 1, columnSpan: 1, row: 0, rowSpan: 2);
        _grid.AddElement(_rightHost, column: 2, columnSpan: 1, row: 0, rowSpan: 2);

        // The root is given SyncNarrowEdgeColumnsBeforeArrange, which takes the row width as its
        // argument.
        _root = new SecurityListRowRoot(SyncNarrowEdgeColumnsBeforeArrange)
        {
            ClipToBounds = true,
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0d)
        };
        _root.SetBackgroundKey("Brush.SurfaceSecondary");
        _root.SetPaddingMetrics(ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingSm);

        _activeOverlay = new Border
        {
            IsHitTestVisible = false
        };
        _activeOverlay.SetBackgroundKey("Brush.SurfaceActive");
        _hoverOverlay = new Border
        {
            IsHitTestVisible = false
        };
        _hoverOverlay.SetBackgroundKey("Brush.SurfaceHover");
        _flashOverlay = new Border
        {
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            IsHitTestVisible = false
        };
        // These overlays use negative margins equal to the root padding so they cover the padded
        // area too. For example, if PaddingMd is 12 and PaddingSm is 4, the margin becomes
        // -12,-4,-12,-4.
        _flashOverlay.BindThemeTokens(() =>
        {
            var horizontal = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.PaddingMd);
            var vertical = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.PaddingSm);
            var thickness = new Thickness(-horizontal, -vertical, -horizontal, -vertical);
            _activeOverlay.Margin = thickness;
            _hoverOverlay.Margin = thickness;
            _flashOverlay.Margin = thickness;
        }, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingSm);
        _selectionOverlay = new Border
        {
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            IsHitTestVisible = false
        };
        // The selection overlay gets the same negative margin, plus a border thickness and corner
        // radius taken from theme metrics.
        _selectionOverlay.BindThemeTokens(() =>
        {
            var horizontal = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.PaddingMd);
            var vertical = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.PaddingSm);
            var thickness = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.BorderSm);
            var radius = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusXs);
            _selectionOverlay.Margin = new Thickness(-horizontal, -vertical, -horizontal, -vertical);
            _selectionOverlay.BorderThickness = new Thickness(thickness);
            _selectionOverlay.CornerRadius = new CornerRadius(radius);
        }, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.BorderSm, ComponentMetricKeys.RadiusXs);
        // Marks the cached center padding stale on a PaddingSm theme update, so the next trend
        // width uses the new value.
        _root.BindThemeTokens(() =>
        {
            _centerColumnHorizontalPadding = -1d;
        }, ComponentMetricKeys.PaddingSm);
        // Resets the badge width cache and refits the name width, since the badge size depends on
        // theme values.
        _root.BindThemeTokens(() =>
        {
            _mainBadgeReservedWidth = -1d;
            UpdateIdentityTextWidths();
        });

        // The active fill, hover fill and flash are drawn under the content grid, and the
        // selection border is drawn above it. None of the overlays take hit tests, so pointer
        // input reaches the root.
        Grid rowVisualRoot = new Grid
        {
            ClipToBounds = false,
            Children =
            {
                _activeOverlay,
                _hoverOverlay,
                _flashOverlay,
                _grid,
                _selectionOverlay
            }
        };
        _root.Child = rowVisualRoot;
        _root.PointerPressed += OnPointerPressed;
        _root.ContextRequested += OnContextRequested;
        _root.PointerEntered += OnPointerEntered;
        _root.PointerExited += OnPointerExited;
        _root.PointerMoved += OnPointerMoved;
        _root.PointerReleased += OnPointerReleased;
        _root.PointerCaptureLost += OnPointerCaptureLost;
        _root.DetachedFromVisualTree += OnRootDetachedFromVisualTree;
        _root.SetControl("行情行", "行情列表行", AutomationControlType.ListItem);
        // Sets the initial overlay state: not selected, not hovered, with a transparent selection
        // border.
        RefreshVisualState();
    }

    /// <summary>
    /// _display is stored first because UpdateAutomationMetadata at the end reads it. A change in
    /// badge visibility invalidates the cached badge width before the name width is refit.
    /// </summary>
    public void Apply(SecurityRowDisplay d)
    {
        _display = d;
        SetTextAndTooltip(_nameText, d.Name);
        BindForegroundIfChanged(_nameText, d.NameKey, ref _nameBrushKey);
        SetTextAndTooltip(_codeText, d.Code);
        BindForegroundIfChanged(_codeText, d.CodeKey, ref _codeBrushKey);
        if (_mainBadge.IsVisible != d.IsMainContract)
        {
            _mainBadge.IsVisible = d.IsMainContract;
            _mainBadgeReservedWidth = -1d;
            UpdateIdentityTextWidths();
        }

        SetTextAndTooltip(_latestText, d.Latest);
        BindForegroundIfChanged(_latestText, d.LatestKey, ref _latestBrushKey);
        SetTextAndTooltip(_riseText, d.RisePercentage);
        BindForegroundIfChanged(_riseText, d.RisePctKey, ref _riseBrushKey);
        ApplyCenterFields(d.CenterFields);
        ApplyTrend(d.TrendValues, d.LatestKey, d.PreSettle, d.TrendProgress);
        ApplyFlashBackground(d.FlashBrushKey, d.FlashToken);
        UpdateAutomationMetadata();
    }

    /// <summary>
    /// Returns true only when the center cells were rebuilt rather than resized. The trend width is
    /// computed after the center layout and before the identity widths are refit.
    /// </summary>
    public bool ApplyLayout(SecurityListColumnLayout layout, double rowHeight)
    {
        _root.Height = rowHeight;
        _nameColumnWidth = layout.NameColumnWidth;
        _priceColumnWidth = layout.PriceColumnWidth;
        _grid.ColumnDefinitions[0].Width = new GridLength(layout.NameColumnWidth);
        _grid.ColumnDefinitions[2].Width = new GridLength(layout.PriceColumnWidth);
        // A zero price width hides the price block entirely.
        _rightHost.IsVisible = layout.PriceColumnWidth > 0d;
        var centerLayoutRebuilt = ApplyCenterLayout(layout);
        var trendChartWidth = GetTrendChartWidth(layout);
        _trendChart.Width = trendChartWidth;
        UpdateIdentityTextWidths();
        return centerLayoutRebuilt;
    }

    public void SetRowIndex(int index)
    {
        _rowIndex = index;
        RefreshVisualState();
        UpdateAutomationMetadata();
    }

    public void SetSelected(bool isSelected)
    {
        _isSelected = isSelected;
        RefreshVisualState();
        UpdateAutomationMetadata();
    }

    /// <summary>
    /// When the slot identities match, only the widths are updated in place, which relies on the
    /// grid already having one column per slot. Otherwise columns, children, texts and keys are all
    /// cleared and rebuilt. Returns whether a rebuild happened.
    /// </summary>
    private bool ApplyCenterLayout(SecurityListColumnLayout layout)
    {
        if (SameCenterLayoutIdentity(_centerLayoutSlots, layout.FieldSlots))
        {
            for (int index = 0; index < layout.FieldSlots.Count; index++)
            {
                _centerGrid.ColumnDefinitions[index].Width = new GridLength(layout.FieldSlots[index].Width);
            }

            _centerLayoutSlots = [.. layout.FieldSlots];
            return false;
        }

        _centerGrid.ColumnDefinitions.Clear();
        _centerGrid.Children.Clear();
        _centerTexts.Clear();
        _centerBrushKeys.Clear();
        foreach (var fieldSlot in layout.FieldSlots)
        {
            var column = _centerGrid.ColumnDefinitions.Count;
            _centerGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(fieldSlot.Width)));
            // The shared trend host takes this column without adding a text entry, so text indices
            // skip trend slots.
            if (fieldSlot.IsTrend)
            {
                _centerGrid.AddElement(_trendHost, column, 0);
                continue;
            }

            var fieldText = MakeText(HorizontalAlignment.Center, FontKeys.Smaller, LineHeightKeys.Height18, isBold: true);
            ToolTip.SetTip(fieldText, null);
            var fieldHost = new FxBorder
            {
                ClipToBounds = true,
                Child = fieldText
            };
            fieldHost.SetPaddingMetrics(ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingNone);
            _centerTexts.Add(fieldText);
            // An empty starting key makes the first incoming non-empty key bind.
            _centerBrushKeys.Add(string.Empty);
            _centerGrid.AddElement(fieldHost, column, 0);
        }

        _centerLayoutSlots = [.. layout.FieldSlots];
        return true;
    }

    /// <summary>
    /// Acts only when there are no center columns. It subtracts the root padding and border from
    /// the row width and splits the rest with ResolveEdgeColumnWidths. For example, a width of 300
    /// with padding of 12 on each side and no border leaves 276. Columns are written only if either
    /// width moved past the threshold, and the method returns true exactly then.
    /// </summary>
    private bool SyncNarrowEdgeColumnsBeforeArrange(double rowWidth)
    {
        if (_centerLayoutSlots.Count != 0)
        {
            return false;
        }

        Thickness padding = _root.Padding;
        Thickness borderThickness = _root.BorderThickness;
        double availableWidth = Math.Max(0d, rowWidth - padding.Left - padding.Right - borderThickness.Left - borderThickness.Right);
        SecurityListColumnLayout.ResolveEdgeColumnWidths(availableWidth, out double nameWidth, out double priceWidth);
        if (Math.Abs(nameWidth - _nameColumnWidth) < NarrowColumnSyncThreshold &&
            Math.Abs(priceWidth - _priceColumnWidth) < NarrowColumnSyncThreshold)
        {
            return false;
        }

        _nameColumnWidth = nameWidth;
        _priceColumnWidth = priceWidth;
        _grid.ColumnDefinitions[0].Width = new GridLength(nameWidth);
        _grid.ColumnDefinitions[2].Width = new GridLength(priceWidth);
        _rightHost.IsVisible = priceWidth > 0d;
        UpdateIdentityTextWidths();
        return true;
    }

    private void UpdateAutomationMetadata()
    {
        // Rows without a display or with a blank code fall back to SetRaw.
        if (_display == SecurityRowDisplay.Empty || String.IsNullOrWhiteSpace(_display.Code))
        {
            _root.SetRaw();
            return;
        }

        string selectionPrefix = _isSelected ? "当前选中，" : String.Empty;
        string contractTypeSuffix = _display.IsMainContract ? "，主力合约" : String.Empty;
        // The row number is shown one-based, so index 0 reads as row 1.
        string name = $"{selectionPrefix}第 {_rowIndex + 1} 行，{_display.Name}，{_display.Code}{contractTypeSuffix}";
        string description = $"现价 {_display.Latest}，涨跌幅 {_display.RisePercentage}";
        _root.SetControl(name, description, AutomationControlType.ListItem);
    }

    /// <summary>
    /// Compares the slots position by position using SameIdentity; lists of different length never
    /// match.
    /// </summary>
    private static bool SameCenterLayoutIdentity(IReadOnlyList<SecurityListFieldSlot> left, IReadOnlyList<SecurityListFieldSlot> right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }

        for (int i = 0; i < left.Count; i++)
        {
            if (!left[i].SameIdentity(right[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Fills the text cells in order, skipping trend items. Non-trend items beyond the number of
    /// built cells are ignored.
    /// </summary>
    private void ApplyCenterFields(SecurityListCenterFieldDisplayList displayList)
    {
        int textIndex = 0;
        foreach (var field in displayList.Items)
        {
            if (field.IsTrend)
            {
                continue;
            }

            if (textIndex >= _centerTexts.Count)
            {
                return;
            }

            var textBlock = _centerTexts[textIndex];
            SetTextAndTooltip(textBlock, field.Text);
            // A list element cannot be passed by ref, so the key is copied to a local and then
            // written back.
            var brushKey = _centerBrushKeys[textIndex];
            BindForegroundIfChanged(textBlock, field.BrushKey, ref brushKey);
            _centerBrushKeys[textIndex] = brushKey;
            textIndex++;
        }
    }

    /// <summary>
    /// Uses the trend slot width, or FieldColumnWidth when no slot is a trend, minus padding on
    /// both sides, with a floor of 24. For example, a 100 slot with PaddingSm 8 gives 84, and a 30
    /// slot gives 24.
    /// </summary>
    private double GetTrendChartWidth(SecurityListColumnLayout layout)
    {
        var trendSlot = layout.FieldSlots.FirstOrDefault(slot => slot.IsTrend);
        var fieldWidth = trendSlot == default ? layout.FieldColumnWidth : trendSlot.Width;
        return Math.Max(24d, fieldWidth - GetCenterColumnHorizontalPadding());
    }

    private void RefreshVisualState()
    {
        _activeOverlay.IsVisible = _isSelected;
        _hoverOverlay.IsVisible = _isPointerOver;
        // Only a selected row shows the active border; otherwise the border brush is set to the
        // transparent key.
        BindSelectionBorderIfChanged(_isSelected ? "Brush.BorderActive" : "Brush.Transparent");
    }

    /// <summary>
    /// Maps the rise and fall keys to their 10 variants and uses any other key as is. It then
    /// builds a left-to-right gradient from Black10 to the fill color. The result is transparent
    /// when the key is empty or when either resolved brush is not a solid color brush.
    /// </summary>
    private static IBrush GetFlashBackground(string flashBrushKey)
    {
        if (String.IsNullOrEmpty(flashBrushKey))
        {
            return Brushes.Transparent;
        }

        string fillKey = flashBrushKey switch
        {
            "Brush.DataRise" => "Brush.DataRise10",
            "Brush.DataFall" => "Brush.DataFall10",
            _ => flashBrushKey,
        };
        if (Themes.Brushes[fillKey] is ISolidColorBrush fillBrush
            && Themes.Brushes["Brush.Black10"] is ISolidColorBrush solidBrush)
        {
            Color fillColor = fillBrush.Color;
            Color solidColor = solidBrush.Color;
            var gradient = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0.0, 0.5, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1.0, 0.5, RelativeUnit.Relative),
                GradientStops = new GradientStops
                {
                    new GradientStop(solidColor, 0.0),
                    new GradientStop(fillColor, 1.0),
                }
            };
            return gradient;
        }

        return Brushes.Transparent;
    }

    /// <summary>
    /// An empty key or a non-positive token clears the flash. A token equal to the last one is
    /// ignored, so reapplying the same snapshot does not restart the fade. A new token shows the
    /// gradient at full opacity and restarts the fade.
    /// </summary>
    private void ApplyFlashBackground(string flashBrushKey, long flashToken)
    {
        if (String.IsNullOrEmpty(flashBrushKey) || flashToken <= 0)
        {
            ClearFlashOverlay();
            return;
        }

        if (_lastFlashToken == flashToken)
        {
            return;
        }

        _lastFlashToken = flashToken;
        _flashOverlay.Background = GetFlashBackground(flashBrushKey);
        _flashOverlay.Opacity = 1d;
        RestartFlashAnimation();
    }

    /// <summary>
    /// Any running fade is cancelled first so that only one animation writes the overlay opacity.
    /// The task is discarded because cancellation is caught inside it.
    /// </summary>
    private void RestartFlashAnimation()
    {
        CancelFlashAnimation();
        _flashAnimationCts = new CancellationTokenSource();
        _ = RunFlashFadeAsync(_flashAnimationCts.Token);
    }

    private void ClearFlashOverlay()
    {
        CancelFlashAnimation();
        _flashOverlay.Opacity = 0d;
        _flashOverlay.Background = Brushes.Transparent;
        // Resetting the token means the same token flashes again if it arrives after a clear.
        _lastFlashToken = 0L;
    }

    private void CancelFlashAnimation()
    {
        _flashAnimationCts?.Cancel();
        _flashAnimationCts?.Dispose();
        _flashAnimationCts = null;
    }

    /// <summary>
    /// Fades the opacity from 1 to 0 over FlashFadeDuration. FillMode.None does not hold the final
    /// animated value, so the opacity is set to 0 explicitly once the fade completes. On
    /// cancellation the opacity is left to the code that cancelled.
    /// </summary>
    private async Task RunFlashFadeAsync(CancellationToken cancellationToken)
    {
        Animation animation = new Animation
        {
            Duration = FlashFadeDuration,
            FillMode = FillMode.None,
            Children =
            {
                new KeyFrame
                {
                    Cue = new Cue(0d),
                    Setters =
                    {
                        new Setter(Visual.OpacityProperty, 1d)
                    }
                },
                new KeyFrame
                {
                    Cue = new Cue(1d),
                    Setters =
                    {
                        new Setter(Visual.OpacityProperty, 0d)
                    }
                }
            }
        };

        try
        {
            await animation.RunAsync(_flashOverlay, cancellationToken);
            _flashOverlay.Opacity = 0d;
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Left press calls the pressed handler and then the optional left-press handler. Right
        // press is only logged, because the context action runs through OnContextRequested.
        PointerPointProperties properties = e.GetCurrentPoint(_root).Properties;
        if (properties.IsLeftButtonPressed)
        {
            _pressedHandler(_rowIndex);
            _leftPointerPressedHandler?.Invoke(_rowIndex, _root, e);
            return;
        }

        if (properties.IsRightButtonPressed)
        {
            LogHelper.Quote.LogDebug($"[{nameof(SecurityListRowPresenter)}] RightButtonPressed row={_rowIndex}");
        }
    }

    private void OnContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        LogHelper.Quote.LogDebug($"[{nameof(SecurityListRowPresenter)}] OnContextRequested row={_rowIndex}");
        // Marked handled so the request does not bubble further. The handler receives the row
        // index and the root control.
        e.Handled = true;
        _contextRequestedHandler(_rowIndex, _root);
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        _pointerMovedHandler?.Invoke(_rowIndex, _root, e);
    }

    private void OnPointerEntered(object? sender, PointerEventArgs e)
    {
        _isPointerOver = true;
        RefreshVisualState();
    }

    private void OnPointerExited(object? sender, PointerEventArgs e)
    {
        _isPointerOver = false;
        RefreshVisualState();
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _pointerReleasedHandler?.Invoke(_rowIndex, _root, e);
    }

    private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        _pointerCaptureLostHandler?.Invoke(_rowIndex, _root, e);
    }

    private void OnRootDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Stops any running fade and resets the token when the row leaves the visual tree.
        ClearFlashOverlay();
    }

    /// <summary>
    /// Does nothing when the trend host is not in the center grid, meaning the layout has no trend
    /// slot. Apply passes LatestKey as the line color and preSettle as the reference. Values are
    /// reduced with the Lttb method and a limit argument of 120.
    /// </summary>
    private void ApplyTrend(double[] values, string riseBrushKey, double preSettle, double trendProgress)
    {
        if (_trendHost.Parent != _centerGrid)
        {
            return;
        }

        _trendChart.ColorKey = riseBrushKey;
        _trendChart.ReferenceValue = preSettle;
        _trendChart.DrawProgress = trendProgress;
        _trendChart.SetValues(values, DownsamplingMethod.Lttb, 120);
    }

    /// <summary>
    /// Single-line text trimmed with an ellipsis. Font size, line height and font family follow
    /// theme resources.
    /// </summary>
    private static TextBlock MakeText(HorizontalAlignment align, string fontSizeKey, string lineHeightKey, bool isBold = false)
    {
        TextBlock textBlock = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = align,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            MaxLines = 1
        };
        textBlock.BindFontSize(fontSizeKey);
        textBlock.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(lineHeightKey));
        textBlock.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension(FontKeys.JALSAVANJinRongTi));
        if (isBold)
        {
            BindFontWeight(textBlock, FontWeightKeys.Bold);
        }

        return textBlock;
    }

    private static void BindFontWeight(TextBlock textBlock, string fontWeightKey)
    {
        // Rounds the theme value and clamps it to 1..1000 before casting. For example, 699.6
        // becomes 700 and 1200 becomes 1000.
        textBlock.BindThemeTokens(() =>
        {
            int weight = Math.Clamp((int)Math.Round(Themes.Fonts[fontWeightKey]), 1, 1000);
            textBlock.SetCurrentValue(TextBlock.FontWeightProperty, (FontWeight)weight);
        }, fontWeightKey);
    }

    /// <summary>
    /// The name loses the badge width and is never capped below 0. For example, a 120 column with
    /// an 18 badge and 4 margin gives 98. The code row has no badge, so it gets the full column.
    /// </summary>
    private void UpdateIdentityTextWidths()
    {
        _nameText.MaxWidth = Math.Max(0d, _nameColumnWidth - GetMainBadgeReservedWidth());
        _codeText.MaxWidth = _nameColumnWidth;
    }

    private double GetMainBadgeReservedWidth()
    {
        if (!_mainBadge.IsVisible)
        {
            return 0d;
        }

        if (_mainBadgeReservedWidth < 0d)
        {
            // The badge is measured at unbounded size once after each invalidation, and the result
            // includes its horizontal margins.
            _mainBadge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            _mainBadgeReservedWidth = _mainBadge.DesiredSize.Width + _mainBadge.Margin.Left + _mainBadge.Margin.Right;
        }

        return _mainBadgeReservedWidth;
    }

    private double GetCenterColumnHorizontalPadding()
    {
        if (_centerColumnHorizontalPadding < 0d)
        {
            // Padding on both sides of a center cell, hence the doubling.
            _centerColumnHorizontalPadding = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.PaddingSm) * 2d;
        }

        return _centerColumnHorizontalPadding;
    }

    private static void SetTextAndTooltip(TextBlock textBlock, string text)
    {
        textBlock.Text = text;
        SetTooltipText(textBlock, text);
    }

    /// <summary>
    /// Empty text removes the tooltip. An existing ToolTip is reused, either by updating its text
    /// block or by replacing its content, and a new tip is created only when none exists.
    /// </summary>
    private static void SetTooltipText(Control owner, string text)
    {
        if (String.IsNullOrEmpty(text))
        {
            ToolTip.SetTip(owner, null);
            return;
        }

        if (ToolTip.GetTip(owner) is ToolTip existingTip)
        {
            if (existingTip.Content is TextBlock textBlock)
            {
                textBlock.Text = text;
            }
            else
            {
                existingTip.Content = CreateTooltipText(text);
            }

            return;
        }

        ToolTip.SetTip(owner, CreateTooltip(text));
    }

    private static ToolTip CreateTooltip(string text)
    {
        FxToolTip tip = new FxToolTip
        {
            Content = CreateTooltipText(text)
        };
        // Sets text properties on the tip itself so the content shows in full on one line.
        // MaxLines 0 means no limit, and a NaN line height means the default line height.
        TextBlock.SetTextTrimming(tip, TextTrimming.None);
        TextBlock.SetMaxLines(tip, 0);
        TextBlock.SetTextWrapping(tip, TextWrapping.NoWrap);
        TextBlock.SetLineHeight(tip, double.NaN);
        return tip;
    }

    private static TextBlock CreateTooltipText(string text)
    {
        TextBlock textBlock = new TextBlock
        {
            Text = text,
            TextTrimming = TextTrimming.None,
            TextWrapping = TextWrapping.NoWrap,
            MaxLines = 0
        };
        textBlock.BindFontSize(FontKeys.Normal);
        textBlock.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height18));
        textBlock.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension(FontKeys.Family));
        return textBlock;
    }
}
