/*
 * Builds a hidden floating toolbox panel with three rows: a draggable title bar, tabbed pages of
 * widget cards fed by WidgetCapabilityCatalog groups, and a footer reset button. The constructor
 * builds the whole tree once, but each tab's card grid is built only when that tab is first
 * selected, and is then cached. Dragging the title bar raises MoveRequested with incremental
 * screen-pixel deltas when it has a subscriber. Otherwise the panel moves itself through Canvas
 * attached properties. Cards relay click and drag events from DraggableToolboxButton as the
 * panel's own events, and the panel keeps the card being dragged so SetDragCursor can reach it
 * until the drag ends or is canceled.
 */
using GalvaRia.UI;
using GalvaRia.Business.AI;
using GalvaRia.CompositeControl.ComponentLibrary;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace GalvaRia.Product.DiyPage;

/// <summary>
/// 可拖动的悬浮工具箱面板
/// </summary>
internal sealed class ToolboxOverlay : Border
{
    private const double CardWidth = 93;
    private const double ThumbnailWidth = 93;
    private const double ThumbnailHeight = 59;
    private const double ToolboxVisibleHorizontalInset = 12;
    private const double ToolboxCardOuterMargin = 4;
    /// <summary>
    /// Each card column is 93 + 4 * 2 = 101 px wide, so a row of three columns takes 303 px inside
    /// the 320 px panel.
    /// </summary>
    private const double ToolboxCardLayoutWidth = ThumbnailWidth + ToolboxCardOuterMargin * 2;
    private const double TabHeaderPaddingHorizontal = 8;
    private const double TabHeaderPaddingVertical = 4;
    private const double TabHeaderSpacing = 8;
    private const double TabHeaderLeft = 12;
    private const double TabHeaderTop = 13;
    private const double TabHeaderBottom = 12;
    private const double ScrollTopFadeHeight = 12;
    private const double ScrollBottomFadeHeight = 16;
    private const double MacTrafficLightSize = 12;
    private const double MacTrafficLightSpacing = 8;
    private const double MacTrafficLightLeft = 12;
    private const double ToolboxCloseButtonWidth = 32;
    /// <summary>
    /// 12 + 12 * 3 + 8 * 2 = 64 px. The same width is reserved on both sides of the title so the
    /// text stays centered between the three dots and the right edge.
    /// </summary>
    private const double MacTrafficLightReservedWidth =
        TabHeaderLeft + MacTrafficLightSize * 3 + MacTrafficLightSpacing * 2;

    /// <summary>
    /// 组件点击事件，参数为 widgetKey
    /// </summary>
    public event EventHandler<string> WidgetClicked;

    /// <summary>
    /// 组件拖拽开始事件，参数为 (widgetKey, 屏幕坐标)
    /// </summary>
    public event Action<string, PixelPoint> WidgetDragStarted;

    /// <summary>
    /// Passes on the PixelPoint from the active card's DragDelta unchanged.
    /// </summary>
    public event Action<PixelPoint> WidgetDragDelta;

    public event Action<PixelPoint> WidgetDragCompleted;

    public event Action WidgetDragCanceled;

    /// <summary>
    /// 窗口移动请求事件，参数为鼠标移动的屏幕相对位移。平台打开时使用它移动平台窗口，而不是 Border 自身。
    /// </summary>
    public event Action<Vector> MoveRequested;

    /// <summary>
    /// 用户请求收起工具箱。非独立窗口的 macOS 红色交通灯通过该事件本地收起面板，不关闭 DIY 页面。
    /// </summary>
    public event Action CloseRequested;

    /// <summary>
    /// 重置请求事件
    /// </summary>
    public event Action ResetLayoutRequested;

    // 内部重置按钮
    private FxButton _resetButton;
    /// <summary>
    /// Set when a card raises DragStarted and cleared on completion or cancel. It is the only
    /// target of SetDragCursor.
    /// </summary>
    private DraggableToolboxButton _activeDragButton;
    /// <summary>
    /// True only between a left-button press on the title bar and its release. It gates
    /// OnTitleBarMoved.
    /// </summary>
    private bool _moving;
    /// <summary>
    /// Pointer position relative to the panel at press time. In the Canvas fallback it is the
    /// offset kept between the pointer and the panel's top-left corner.
    /// </summary>
    private Point _moveStart;
    /// <summary>
    /// Last screen position seen. It is overwritten on every move, so each MoveRequested delta
    /// covers only the step since the previous event.
    /// </summary>
    private PixelPoint _moveStartScreen;

    /// <summary>
    /// 构造 ToolboxOverlay
    /// </summary>
    public ToolboxOverlay()
    {
        // Figma 主工具窗口：320 x 464，不透明面板，小圆角，注意力阴影。
        Width = 320;
        Height = 464;
        ZIndex = 50;
        this.SetCornerRadiusMetric(ComponentMetricKeys.RadiusLg);
        ClipToBounds = true;
        // The panel starts hidden, so the owner must set IsVisible to show it. CloseToolbox hides
        // it again.
        IsVisible = false;
        this.SetBackgroundKey("Brush.SurfaceTertiary");
        this.SetBorderBrushKey("Brush.Border04");
        BorderThickness = new Thickness(1);
        BoxShadow = new BoxShadows(new BoxShadow
        {
            OffsetY = 18,
            Blur = 48,
            Spread = -12,
            Color = Color.FromArgb(0xA0, 0x00, 0x00, 0x00)
        });

        // BuildFooter runs inside this call, so _resetButton is assigned before the constructor
        // returns.
        Child = BuildContent();
    }

    /// <summary>
    /// 设置重置按钮是否可用（Locked 模式下禁用）
    /// </summary>
    public void SetResetEnabled(bool enabled)
    {
        if (_resetButton is not null)
            _resetButton.IsEnabled = enabled;
    }

    /// <summary>
    /// 设置当前正在拖拽的按钮的光标。
    /// </summary>
    public void SetDragCursor(Cursor cursor)
    {
        // Outside an active card drag this does nothing.
        if (_activeDragButton is not null)
            _activeDragButton.Cursor = cursor;
    }

    /// <summary>
    /// Runs from both the DragCompleted and DragCanceled handlers, so a cursor set during a drag is
    /// always dropped when the drag ends.
    /// </summary>
    private void ClearDragCursor()
    {
        if (_activeDragButton is null)
            return;

        // 回退到 null，让光标服从外层设置。
        _activeDragButton.Cursor = null;
        _activeDragButton = null;
    }

    /// <summary>
    /// Row heights: a fixed 36 px title bar, a body that takes the remaining height, and a footer
    /// sized to its button.
    /// </summary>
    private Control BuildContent()
    {
        // 3-Row Grid: titlebar | body(tabs) | footer
        var grid = new FxGrid
        {
            RowDefinitions = new RowDefinitions("36,*,auto")
        };

        // Row 0: Title bar
        var titleBar = BuildTitleBar();
        Grid.SetRow(titleBar, 0);
        grid.Children.Add(titleBar);

        // Row 1: Tab control + tab content
        var tabControl = BuildTabControl();
        Grid.SetRow(tabControl, 1);
        grid.Children.Add(tabControl);

        // Row 2: Footer
        var footer = BuildFooter();
        Grid.SetRow(footer, 2);
        grid.Children.Add(footer);

        return grid;
    }

    // ---- Title Bar ----
    private Control BuildTitleBar()
    {
        // Decides the title bar layout once at construction: three dots on the left on macOS, a
        // close button on the right elsewhere.
        var usesMacTrafficLights = IsMacOs();
        var bar = new FxBorder
        {
            Cursor = new Cursor(StandardCursorType.SizeAll)
        };
        bar.SetBackgroundKey("Brush.SurfaceTertiary");

        // On macOS the columns are 64,*,64. Elsewhere they are *,32, and the title spans both
        // columns so it centers on the full width instead of the space left of the button.
        var inner = new FxGrid
        {
            ColumnDefinitions = usesMacTrafficLights
                ? new ColumnDefinitions($"{MacTrafficLightReservedWidth},*,{MacTrafficLightReservedWidth}")
                : new ColumnDefinitions($"*,{ToolboxCloseButtonWidth}")
        };

        if (usesMacTrafficLights)
        {
            // Only the red control closes the toolbox. The minimize/zoom controls are visual placeholders.
            var trafficLights = BuildMacTrafficLights();
            Grid.SetColumn(trafficLights, 0);
            inner.Children.Add(trafficLights);
        }

        var title = new FxTextBlock
        {
            Text = "组件工具箱",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.SetForegroundKey("Brush.TextPrimary");
        Grid.SetColumn(title, usesMacTrafficLights ? 1 : 0);
        Grid.SetColumnSpan(title, usesMacTrafficLights ? 1 : 2);
        inner.Children.Add(title);

        if (!usesMacTrafficLights)
        {
            var closeBtn = new FxButton
            {
                Variant = GalvaRiaButtonVariant.Text,
                IconKey = FigmaIconKeys.CommonClose24,
                IconSize = 16,
                Width = ToolboxCloseButtonWidth,
                Height = ToolboxCloseButtonWidth,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0)
            };
            closeBtn.Click += (_, _) => CloseToolbox();
            Grid.SetColumn(closeBtn, 1);
            inner.Children.Add(closeBtn);
        }

        bar.Child = inner;

        // The traffic lights mark their PointerPressed as handled, so presses on them never reach
        // these handlers and never start a move.
        bar.PointerPressed += OnTitleBarPressed;
        bar.PointerMoved += OnTitleBarMoved;
        bar.PointerReleased += OnTitleBarReleased;

        return bar;
    }

    private Control BuildMacTrafficLights()
    {
        var dots = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = MacTrafficLightSpacing,
            VerticalAlignment = VerticalAlignment.Center,
            // The parent Grid stretches the traffic-light strip to the full 36px titlebar. A local 12px
            // left inset places the centered 12px control boxes in Figma's left/top = 12 position.
            Margin = new Thickness(MacTrafficLightLeft, 0, 0, 0)
        };

        // Only the first, red dot is given a close action.
        dots.Children.Add(CreateMacTrafficLight("Brush.StatusError100", closesToolbox: true));
        dots.Children.Add(CreateMacTrafficLight("Brush.IconDisable", closesToolbox: false));
        dots.Children.Add(CreateMacTrafficLight("Brush.IconDisable", closesToolbox: false));
        return dots;
    }

    private Border CreateMacTrafficLight(string brushKey, bool closesToolbox)
    {
        var light = new Border
        {
            Width = MacTrafficLightSize,
            Height = MacTrafficLightSize,
            Cursor = new Cursor(closesToolbox ? StandardCursorType.Hand : StandardCursorType.Arrow),
            CornerRadius = new CornerRadius(MacTrafficLightSize / 2)
        };
        light.SetBackgroundKey(brushKey);

        // Prevent dragging the whole floating inspector when a close/minimize/zoom control is pressed.
        light.PointerPressed += (_, e) => e.Handled = true;
        // Closing happens on release rather than press. The press is already swallowed so it
        // cannot start a title-bar move.
        light.PointerReleased += (_, e) =>
        {
            e.Handled = true;

            if (closesToolbox)
                CloseToolbox();
        };

        return light;
    }

    /// <summary>
    /// Hides the panel locally before notifying, so it disappears even when CloseRequested has no
    /// subscriber.
    /// </summary>
    private void CloseToolbox()
    {
        IsVisible = false;
        CloseRequested?.Invoke();
    }

    private static bool IsMacOs()
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
    }

    private void OnTitleBarPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a move.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        if (sender is not Control control)
            return;

        _moving = true;
        _moveStart = e.GetPosition(this);
        _moveStartScreen = GetPointerScreenPosition(e);
        // Capturing the pointer keeps move and release events coming to the bar even when the
        // pointer leaves it during a fast drag.
        e.Pointer.Capture(control);
    }

    private void OnTitleBarMoved(object? sender, PointerEventArgs e)
    {
        if (!_moving)
            return;

        // Example: press at screen (100,200), then move to (110,205). The delta is (10,5), and the
        // stored point becomes (110,205) so the next delta starts from there.
        if (MoveRequested != null)
        {
            var currentScreen = GetPointerScreenPosition(e);
            var delta = new Vector(
                currentScreen.X - _moveStartScreen.X,
                currentScreen.Y - _moveStartScreen.Y);
            _moveStartScreen = currentScreen;
            MoveRequested(delta);
            return;
        }

        // Fallback with no MoveRequested subscriber. Pointer at (300,150) in the parent with
        // _moveStart (40,10) gives Left 260 and Top 140, so the grabbed point stays under the
        // cursor. The attached properties only have an effect when the parent is a Canvas.
        if (Parent is Visual parentVisual)
        {
            var pos = e.GetPosition(parentVisual);
            Canvas.SetLeft(this, pos.X - _moveStart.X);
            Canvas.SetTop(this, pos.Y - _moveStart.Y);
        }
    }

    private PixelPoint GetPointerScreenPosition(PointerEventArgs e)
    {
        // Converts the panel-relative position to screen device pixels, which stay meaningful
        // while the host window itself moves.
        return this.PointToScreen(e.GetPosition(this));
    }

    private void OnTitleBarReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Clears the move state and releases capture on any release, even if no move started.
        _moving = false;
        e.Pointer.Capture(null);
    }

    // ---- Footer ----
    private Control BuildFooter()
    {
        var border = new FxBorder
        {
            BorderThickness = new Thickness(0)
        };
        border.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingLg);
        border.SetBorderBrushKey("Brush.Border04");

        // Kept in a field so SetResetEnabled can toggle it later.
        _resetButton = new FxButton
        {
            Content = "重置当前布局",
            Variant = GalvaRiaButtonVariant.Secondary,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        _resetButton.SetBackgroundKey("Brush.White7");
        _resetButton.Click += (_, _) => ResetLayoutRequested?.Invoke();

        border.Child = _resetButton;

        return border;
    }

    // ---- Tab Control ----
    private Control BuildTabControl()
    {
        // Each catalog group becomes a tuple of (name, sort flag, card array). The flag is always
        // true here, so every tab sorts its cards by label.
        var tabs = WidgetCapabilityCatalog.GetToolboxGroups().Select(group => (
            group.GroupName,
            true,
            group.Items
                .Select(item => (
                    item.DisplayName,
                    item.WidgetKey))
                .ToArray()
        )).ToList();

        var root = new FxGrid
        {
            RowDefinitions = new RowDefinitions("auto,*")
        };
        root.SetBackgroundKey("Brush.SurfaceTertiary");

        // ---- Tab headers ----
        var headerPanel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(TabHeaderLeft, TabHeaderTop, 0, TabHeaderBottom)
        };
        Grid.SetRow(headerPanel, 0);
        root.Children.Add(headerPanel);

        // ---- Tab body(切换显示相应内容) ----
        var body = new ContentControl();
        Grid.SetRow(body, 1);
        root.Children.Add(body);

        // Three arrays indexed by tab position. Entries in tabContents stay null until that tab is
        // first selected.
        var tabButtons = new Border[tabs.Count];
        var tabLabels = new FxTextBlock[tabs.Count];
        var tabContents = new Control[tabs.Count];

        // Restyles every header for the new selection, builds the tab body only on first visit,
        // and then reuses the cached control.
        void SelectTab(int selected)
        {
            for (var i = 0; i < tabButtons.Length; i++)
                ApplyTabHeaderState(tabButtons[i], tabLabels[i], i == selected);

            if (tabContents[selected] == null)
                tabContents[selected] = BuildTabContent(tabs[selected].Item3, tabs[selected].Item2);

            body.Content = tabContents[selected];
        }

        for (var i = 0; i < tabs.Count; i++)
        {
            // Copies the loop variable so each header's handler selects its own tab rather than
            // the final value of i.
            var index = i;
            var (button, label) = CreateTabHeader(tabs[i].Item1);
            tabButtons[i] = button;
            tabLabels[i] = label;
            button.PointerPressed += (_, _) => SelectTab(index);
            headerPanel.Children.Add(button);
        }

        // Selects the first tab at construction. This indexes the arrays, so the catalog must
        // supply at least one group.
        SelectTab(0);

        return root;
    }

    private (Border Button, FxTextBlock Label) CreateTabHeader(string text)
    {
        var label = new FxTextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        label.SetFontSizeKey(FontKeys.Smaller);

        var button = new Border
        {
            Padding = new Thickness(TabHeaderPaddingHorizontal, TabHeaderPaddingVertical),
            BorderThickness = new Thickness(1),
            Child = label,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        // Figma tabs use transparent fields. The inactive outline is a low-contrast ring, not a filled control background.
        button.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        return (button, label);
    }

    private static void ApplyTabHeaderState(Border button, FxTextBlock label, bool selected)
    {
        // Every header stays transparent. Only the outline brush, text color and weight mark the
        // selected tab.
        button.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Brush.Transparent"));
        button.Bind(Border.BorderBrushProperty, new DynamicResourceExtension(selected ? "Brush.Border12" : "Brush.Border04"));
        label.SetForegroundKey(selected ? "Brush.TextPrimary" : "Brush.TextSecondary");
        label.FontWeight = selected ? FontWeight.SemiBold : FontWeight.Normal;
    }

    /// <summary>
    /// Chinese-culture comparison that ignores case. Used only when a tab's items are sorted.
    /// </summary>
    private static readonly StringComparer ToolboxLabelComparer =
        StringComparer.Create(CultureInfo.GetCultureInfo("zh-CN"), ignoreCase: true);

    private Control BuildTabContent((string Label, string WidgetKey)[] items, bool sortByLabel)
    {
        var scrollViewer = new FxScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            AllowAutoHide = true
        };
        FxComponentThemeBinder.SetStyleOwnsVisual(scrollViewer, true);
        scrollViewer.SetBackgroundKey("Brush.SurfaceTertiary");

        // Sorts the caller's array in place. Since the result is cached, this runs once per tab.
        if (sortByLabel)
            Array.Sort(items, (left, right) => ToolboxLabelComparer.Compare(left.Label, right.Label));

        var container = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 0,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        container.SetMarginMetrics(ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone);

        Grid? currentRow = null;
        // Item i goes to row i / 3, column i % 3. Seven items give three rows, with the last card
        // alone in column 0. The i == 0 case creates the first row before any card is added.
        for (var i = 0; i < items.Length; i++)
        {
            if (i % 3 == 0)
            {
                currentRow = CreateToolboxGridRow();
                container.Children.Add(currentRow);
            }

            var (label, widgetKey) = items[i];
            var btn = BuildToolboxCard(label, widgetKey, false);
            Grid.SetColumn(btn, i % 3);
            currentRow.Children.Add(btn);
        }

        scrollViewer.Content = container;

        // The returned control wraps the scroll viewer, so the fades sit above the scrolled cards.
        return BuildScrollViewportWithEdgeFades(scrollViewer);
    }

    /// <summary>
    /// All three children share the single grid cell. Later children draw on top, so the fades
    /// cover the top and bottom edges of the scrolling content.
    /// </summary>
    private static Control BuildScrollViewportWithEdgeFades(Control scrollContent)
    {
        var root = new FxGrid();
        root.ClipToBounds = true;
        root.Children.Add(scrollContent);

        var topFade = CreateScrollEdgeFade(isTop: true);
        topFade.VerticalAlignment = VerticalAlignment.Top;
        root.Children.Add(topFade);

        var bottomFade = CreateScrollEdgeFade(isTop: false);
        bottomFade.VerticalAlignment = VerticalAlignment.Bottom;
        root.Children.Add(bottomFade);

        return root;
    }

    /// <summary>
    /// The mask keeps the surface color opaque at the panel edge and fades it toward the content:
    /// black at the top for the top fade, black at the bottom for the bottom one. Hit testing is
    /// off so clicks and wheel input pass through to the cards.
    /// </summary>
    private static Border CreateScrollEdgeFade(bool isTop)
    {
        var border = new Border
        {
            Height = isTop ? ScrollTopFadeHeight : ScrollBottomFadeHeight,
            IsHitTestVisible = false
        };

        var mask = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops = new GradientStops
            {
                new GradientStop(isTop ? Colors.Black : Colors.Transparent, 0),
                new GradientStop(isTop ? Colors.Transparent : Colors.Black, 1)
            }
        };

        border.OpacityMask = mask;
        border.SetBackgroundKey("Brush.SurfaceTertiary");
        return border;
    }

    /// <summary>
    /// Three fixed 101 px columns, matching the i % 3 placement in BuildTabContent.
    /// </summary>
    private static Grid CreateToolboxGridRow()
    {
        return new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(ToolboxCardLayoutWidth)),
                new ColumnDefinition(new GridLength(ToolboxCardLayoutWidth)),
                new ColumnDefinition(new GridLength(ToolboxCardLayoutWidth))
            }
        };
    }

    // ---- Card button ----
    private Control BuildToolboxCard(string label, string widgetKey, bool isDisabled)
    {
        // 卡片容器：DraggableToolboxButton（支持点击 + 拖拽）
        var btn = new DraggableToolboxButton
        {
            WidgetType = widgetKey,
            Variant = GalvaRiaButtonVariant.Minimal,
            Width = ThumbnailWidth,
            // 4px turns each 93px card into the Figma 101px column, giving the 20px X gap and 36px Y gap.
            Margin = new Thickness(ToolboxCardOuterMargin),
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Cursor = new Cursor(isDisabled ? StandardCursorType.No : StandardCursorType.Hand)
        };

        // ---- 缩略图边框 ----
        var thumbnail = BuildThumbnail(widgetKey, isDisabled);

        // ---- Label ----
        var lbl = new FxTextBlock
        {
            Text = label,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = ThumbnailWidth - 4
        };
        lbl.SetFontSizeKey(FontKeys.Smallest);
        lbl.SetMarginMetrics(
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginXs,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone);
        lbl.SetForegroundKey(isDisabled ? "Brush.TextDisable" : "Brush.TextSecondary");

        // ---- Content stack ----
        var contentStack = new FxStackPanel
        {
            Spacing = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        contentStack.Children.Add(thumbnail);
        contentStack.Children.Add(lbl);
        btn.Content = contentStack;

        // BuildTabContent always passes false, so this path is reached only by other callers. It
        // returns before any events are wired, so disabled cards raise nothing.
        if (isDisabled)
        {
            btn.Opacity = 0.38;
            btn.IsHitTestVisible = false;
            return btn;
        }

        // ---- 事件绑定 ----

        // 点击 → 现有逻辑（addWidget）
        btn.WidgetClicked += (_, key) => WidgetClicked?.Invoke(this, key);

        // 拖拽开始 → 半透明 + 启动拖拽会话
        btn.DragStarted += (key, screenPt) =>
        {
            // The dimmed opacity also tells the hover handler below to skip its highlight while a
            // drag is in progress.
            btn.Opacity = 0.32;
            // Remembered so SetDragCursor can restyle this card until the drag finishes.
            _activeDragButton = btn;
            WidgetDragStarted?.Invoke(key, screenPt);
        };

        // 拖拽移动位置
        btn.DragDelta += pt => WidgetDragDelta?.Invoke(pt);

        // 拖拽完成 → 恢复不透明 + 通知拖拽完成
        btn.DragCompleted += pt =>
        {
            // Restores opacity before clearing the cursor and notifying, so listeners see the card
            // in its normal state.
            btn.Opacity = 1.0;
            ClearDragCursor();
            WidgetDragCompleted?.Invoke(pt);
        };

        // 拖拽取消
        btn.DragCanceled += () =>
        {
            btn.Opacity = 1.0;
            ClearDragCursor();
            WidgetDragCanceled?.Invoke();
        };

        // hover 效果（不遮挡按下动画）
        btn.PointerEntered += (_, _) =>
        {
            // Any opacity below 1, whether from dragging (0.32) or disabling (0.38), suppresses
            // the hover highlight.
            if (btn.Opacity < 1d)
                return;
            thumbnail.SetBorderBrushKey("Brush.BorderActive");
        };
        btn.PointerExited += (_, _) =>
        {
            // Always resets the border, including after a drag where no highlight was applied.
            thumbnail.SetBorderBrushKey("Brush.Border04");
        };

        return btn;
    }

    // ---- Thumbnail ----
    private Border BuildThumbnail(string widgetKey, bool isDisabled)
    {
        // Hit testing is off on the preview so every pointer event reaches the
        // DraggableToolboxButton that handles clicks and drags.
        var preview = ToolboxWidgetPreviewFactory.Build(widgetKey, isDisabled);
        preview.IsHitTestVisible = false;

        // Clipping keeps the preview inside the fixed 93 x 59 box and its rounded corners.
        var border = new FxBorder
        {
            Width = ThumbnailWidth,
            Height = ThumbnailHeight,
            HorizontalAlignment = HorizontalAlignment.Center,
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Child = preview
        };
        border.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        border.SetBackgroundKey("Brush.SurfaceSecondary");
        border.SetBorderBrushKey("Brush.Border04");

        return border;
    }
}
