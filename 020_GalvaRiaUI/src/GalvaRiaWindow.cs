using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace GalvaRia.UI;

/// <summary>
/// GalvaRia 标准窗口：自绘标题栏（标题、附加按钮、最小化/最大化/关闭）、内容区与可选底栏，
/// 统一窗口表面画刷、圆角和阴影；关闭时按 <see cref="CloseMode"/> 释放或隐藏，
/// 并支持以锚点窗口为参照的无模态浮动显示。
/// </summary>
public class GalvaRiaWindow : Window
{
    private const string DefaultWindowBackgroundKey = "Brush.SurfacePrimary";
    private const string DefaultWindowBorderBrushKey = BrushKeys.Border12;
    private const string TitleBarDividerBrushKey = BrushKeys.Divider08;

    /// <summary>
    /// Windows shown through <see cref="ShowDetachedModeless"/>; a window leaves the list when it
    /// is disposed.
    /// </summary>
    private static readonly List<GalvaRiaWindow> s_detachedModelessWindows = new();

    public static readonly StyledProperty<GalvaRiaWindowTitleAlignment> TitleAlignmentProperty =
        AvaloniaProperty.Register<GalvaRiaWindow, GalvaRiaWindowTitleAlignment>(nameof(TitleAlignment), GalvaRiaWindowTitleAlignment.Left);

    public static readonly StyledProperty<bool> ShowMinimizeButtonProperty =
        AvaloniaProperty.Register<GalvaRiaWindow, bool>(nameof(ShowMinimizeButton), true);

    public static readonly StyledProperty<bool> ShowMaximizeButtonProperty =
        AvaloniaProperty.Register<GalvaRiaWindow, bool>(nameof(ShowMaximizeButton), true);

    public static readonly StyledProperty<bool> ShowCloseButtonProperty =
        AvaloniaProperty.Register<GalvaRiaWindow, bool>(nameof(ShowCloseButton), true);

    public static readonly StyledProperty<double> TitleBarBottomBorderThicknessProperty =
        AvaloniaProperty.Register<GalvaRiaWindow, double>(nameof(TitleBarBottomBorderThickness), 1d);

    public static readonly StyledProperty<Control?> WindowContentProperty =
        AvaloniaProperty.Register<GalvaRiaWindow, Control?>(nameof(WindowContent));

    private readonly FxBorder _chromeHost;
    private readonly FxGrid _layoutRoot;
    private readonly FxBorder _titleBarHost;
    private readonly VisualTreeLayoutDiagnosticsHost _contentHost;
    private readonly FxBorder _footerHost;
    private readonly FxStackPanel _titleBarButtons;
    private readonly bool _showTitleBar;
    /// <summary>
    /// The title bar text leads with the application's name ("App - Title"); fixed by the
    /// constructor.
    /// </summary>
    private readonly bool _showAppNameOnTitleBar;
    private FxTextBlock? _titleText;
    private string? _titleFontSizeKey;
    private string? _titleLineHeightKey;
    private FontWeight _titleFontWeight = FontWeight.Normal;
    private FxButton? _minimizeButton;
    private FxButton? _maximizeButton;
    private FxButton? _closeButton;
    private Window? _floatingAnchor;
    private bool _hidesOnDeactivateOnMac;
    private bool _preferMacNativeTrafficLights;
    private bool _forceClose;
    private bool _isDisposed;

    static GalvaRiaWindow()
    {
        ShowMinimizeButtonProperty.Changed.AddClassHandler<GalvaRiaWindow>((window, _) => window.UpdateCaptionButtonVisibility());
        ShowMaximizeButtonProperty.Changed.AddClassHandler<GalvaRiaWindow>((window, _) => window.UpdateCaptionButtonVisibility());
        ShowCloseButtonProperty.Changed.AddClassHandler<GalvaRiaWindow>((window, _) => window.UpdateCaptionButtonVisibility());
        CanResizeProperty.Changed.AddClassHandler<GalvaRiaWindow>((window, _) =>
        {
            window.ApplyWindowDecorations();
            window.UpdateCaptionButtonVisibility();
        });
        TitleAlignmentProperty.Changed.AddClassHandler<GalvaRiaWindow>((window, _) => window.UpdateTitleAlignment());
        TitleBarBottomBorderThicknessProperty.Changed.AddClassHandler<GalvaRiaWindow>((window, _) => window.UpdateTitleBarDivider());
        WindowContentProperty.Changed.AddClassHandler<GalvaRiaWindow>((window, e) =>
            window._contentHost.HostedContent = e.NewValue as Control);
        WindowStateProperty.Changed.AddClassHandler<GalvaRiaWindow>((window, _) => window.UpdateChromeCornerRadius());
    }

    /// <summary>
    /// Every argument is optional, so a window can also be set up through an object initializer;
    /// an unset width or height leaves that size to Avalonia.
    /// </summary>
    public GalvaRiaWindow(
        string title = "",
        Control? content = null,
        double width = double.NaN,
        double height = double.NaN,
        bool canResize = false,
        GalvaRiaWindowCloseMode closeMode = GalvaRiaWindowCloseMode.Dispose,
        bool showInTaskbar = false,
        bool showTitleBar = true,
        Control? footer = null,
        bool showAppNameOnTitleBar = false)
    {
        _showAppNameOnTitleBar = showAppNameOnTitleBar;
        Title = title;
        if (width > 0)
        {
            Width = width;
        }

        if (height > 0)
        {
            Height = height;
        }

        CanResize = canResize;
        CloseMode = closeMode;
        ShowInTaskbar = showInTaskbar;
        _showTitleBar = showTitleBar;
        // A transparent chrome host (a popup, toast or overlay drawing its own surface) gets no
        // title bar either.
        _showTitleBar &= !UseTransparentChromeHost;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };

        _titleBarButtons = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _titleBarButtons.SetSpacingMetric(ComponentMetricKeys.GapXs);

        _titleBarHost = new FxBorder
        {
            IsVisible = _showTitleBar,
        };
        _titleBarHost.BindBorderBrush(TitleBarDividerBrushKey);
        _titleBarHost.AddHandler(PointerPressedEvent, OnTitleBarPointerPressed);
        _titleBarHost.DoubleTapped += OnTitleBarDoubleTapped;

        _contentHost = new VisualTreeLayoutDiagnosticsHost();
        _footerHost = new FxBorder
        {
            Child = footer,
            IsVisible = footer is not null,
        };

        _layoutRoot = new FxGrid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
        };
        Grid.SetRow(_titleBarHost, 0);
        Grid.SetRow(_contentHost, 1);
        Grid.SetRow(_footerHost, 2);
        _layoutRoot.Children.Add(_titleBarHost);
        _layoutRoot.Children.Add(_contentHost);
        _layoutRoot.Children.Add(_footerHost);

        _chromeHost = new FxBorder
        {
            Child = _layoutRoot,
            ClipToBounds = true,
        };
        Content = _chromeHost;

        if (!UseTransparentChromeHost)
        {
            SetWindowBackgroundKey(DefaultWindowBackgroundKey);
            SetWindowBorderBrushKey(DefaultWindowBorderBrushKey);
            _chromeHost.BorderThickness = new Thickness(1);
        }

        if (_showTitleBar)
        {
            _titleBarHost.Height = GetTitleBarHeight();
            _titleBarHost.Child = BuildTitleBar();
        }

        ApplyWindowDecorations();
        UpdateChromeCornerRadius();
        UpdateTitleBarDivider();
        UpdateCaptionButtonVisibility();
        UpdateTitleAlignment();

        WindowContent = content;
        ApplyLayoutDiagnostics(DiyLayoutDiagnostics.Current);
        DiyLayoutDiagnostics.Changed += OnLayoutDiagnosticsChanged;
    }

    public GalvaRiaWindowCloseMode CloseMode { get; set; }

    /// <summary>
    /// Whether the title bar row was created; fixed by the constructor.
    /// </summary>
    public bool ShowTitleBar => _showTitleBar;

    public GalvaRiaWindowTitleAlignment TitleAlignment
    {
        get => GetValue(TitleAlignmentProperty);
        set => SetValue(TitleAlignmentProperty, value);
    }

    public bool ShowMinimizeButton
    {
        get => GetValue(ShowMinimizeButtonProperty);
        set => SetValue(ShowMinimizeButtonProperty, value);
    }

    public bool ShowMaximizeButton
    {
        get => GetValue(ShowMaximizeButtonProperty);
        set => SetValue(ShowMaximizeButtonProperty, value);
    }

    public bool ShowCloseButton
    {
        get => GetValue(ShowCloseButtonProperty);
        set => SetValue(ShowCloseButtonProperty, value);
    }

    private bool _isCloseButtonEnabled = true;

    /// <summary>
    /// Whether the title bar's close button can be clicked; it stays visible either way.
    /// </summary>
    public bool IsCloseButtonEnabled
    {
        get => _isCloseButtonEnabled;
        set
        {
            _isCloseButtonEnabled = value;
            if (_closeButton is not null)
            {
                _closeButton.IsEnabled = value;
            }
        }
    }

    public double TitleBarBottomBorderThickness
    {
        get => GetValue(TitleBarBottomBorderThicknessProperty);
        set => SetValue(TitleBarBottomBorderThicknessProperty, value);
    }

    /// <summary>
    /// The window's own content, shown between the title bar and the footer.
    /// </summary>
    public Control? WindowContent
    {
        get => GetValue(WindowContentProperty);
        set => SetValue(WindowContentProperty, value);
    }

    /// <summary>
    /// On macOS the window hides while the application is inactive, as a floating panel does.
    /// </summary>
    public bool HidesOnDeactivateOnMac
    {
        get => _hidesOnDeactivateOnMac;
        set
        {
            _hidesOnDeactivateOnMac = value;
            MacWindowInterop.SetHidesOnDeactivate(this, value);
        }
    }

    /// <summary>
    /// On macOS the native traffic lights replace the drawn caption buttons even when the window
    /// otherwise always draws its own title bar.
    /// </summary>
    public bool PreferMacNativeTrafficLightsInDialog
    {
        get => _preferMacNativeTrafficLights;
        set
        {
            _preferMacNativeTrafficLights = value;
            ApplyWindowDecorations();
            UpdateCaptionButtonVisibility();
        }
    }

    /// <summary>
    /// When false, the system chrome is used on macOS and the drawn caption buttons are hidden.
    /// </summary>
    protected virtual bool AlwaysUseCustomTitleBar => false;

    /// <summary>
    /// Selects the modal-dialog switch of the layout diagnostics instead of the window switch.
    /// </summary>
    protected virtual bool IsModalLayoutDiagnosticsTarget => false;

    /// <summary>
    /// A transparent chrome host draws no surface, border, corner or shadow of its own.
    /// </summary>
    protected virtual bool UseTransparentChromeHost => false;

    /// <summary>
    /// When true, showing an already visible detached window again only brings it forward.
    /// </summary>
    protected virtual bool ReuseDetachedModelessWindow => true;

    protected virtual bool KeepMacChildWindowAboveSiblingWindows => false;

    private bool UsesNativeMacChrome =>
        OperatingSystem.IsMacOS() && (!AlwaysUseCustomTitleBar || _preferMacNativeTrafficLights);

    protected virtual double GetTitleBarHeight() => GalvaRiaWindowMetrics.TitleBarHeight;

    protected virtual string GetTitleBarHorizontalPaddingMetricKey() => ComponentMetricKeys.PaddingMd;

    protected virtual string GetMacTitleBarButtonRightPaddingMetricKey() => ComponentMetricKeys.PaddingMd;

    protected virtual CornerRadius GetWindowCornerRadius() => new(GalvaRiaWindowMetrics.WindowCornerRadius);

    /// <summary>
    /// Builds the default title bar: title text, the extra title bar buttons and the caption
    /// buttons. Pressing anywhere else on the bar drags the window.
    /// </summary>
    protected virtual Control BuildTitleBar()
    {
        var grid = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
        };

        _titleText = new FxTextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsHitTestVisible = false,
        };
        _titleText.SetForegroundKey("Brush.TextPrimary");
        _titleText.SetFontSizeKey(FontKeys.Normal);
        ApplyTitleTypography();
        _titleText.Bind(TextBlock.TextProperty, _showAppNameOnTitleBar
            ? this.GetObservable(TitleProperty, title => string.IsNullOrEmpty(Application.Current?.Name)
                ? title
                : string.IsNullOrEmpty(title) ? Application.Current.Name : $"{Application.Current.Name} - {title}")
            : this.GetObservable(TitleProperty));
        Grid.SetColumn(_titleText, 0);
        Grid.SetColumnSpan(_titleText, 3);

        Grid.SetColumn(_titleBarButtons, 1);

        var captionButtons = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        captionButtons.SetSpacingMetric(ComponentMetricKeys.GapXs);
        _minimizeButton = CreateTitleBarIconButton(FigmaIconKeys.CommonMinus24);
        _minimizeButton.Click += (_, _) => WindowState = WindowState.Minimized;
        // The icon set has no maximize glyph, so this caption button shows a square character.
        _maximizeButton = CreateTitleBarIconButton(string.Empty);
        _maximizeButton.Content = "\u25A1";
        _maximizeButton.Click += (_, _) => ToggleMaximized();
        _closeButton = CreateTitleBarIconButton(FigmaIconKeys.CommonClose24);
        _closeButton.Click += (_, _) => Close();
        _closeButton.IsEnabled = _isCloseButtonEnabled;
        captionButtons.Children.Add(_minimizeButton);
        captionButtons.Children.Add(_maximizeButton);
        captionButtons.Children.Add(_closeButton);
        Grid.SetColumn(captionButtons, 2);

        grid.Children.Add(_titleText);
        grid.Children.Add(_titleBarButtons);
        grid.Children.Add(captionButtons);

        var horizontalPadding = GetTitleBarHorizontalPaddingMetricKey();
        var host = new FxBorder { Child = grid };
        host.SetPaddingMetrics(
            UsesNativeMacChrome ? GalvaRiaWindowMetrics.MacTrafficLightReservedWidth.ToString(System.Globalization.CultureInfo.InvariantCulture) : horizontalPadding,
            ComponentMetricKeys.PaddingNone,
            UsesNativeMacChrome ? GetMacTitleBarButtonRightPaddingMetricKey() : horizontalPadding,
            ComponentMetricKeys.PaddingNone);
        return host;
    }

    protected virtual void UpdateCaptionButtonVisibility()
    {
        // The native traffic lights stand in for the drawn caption buttons on macOS.
        var drawCaptionButtons = !UsesNativeMacChrome;
        if (_minimizeButton is not null)
        {
            _minimizeButton.IsVisible = drawCaptionButtons && ShowMinimizeButton;
        }

        if (_maximizeButton is not null)
        {
            _maximizeButton.IsVisible = drawCaptionButtons && ShowMaximizeButton && CanResize;
        }

        if (_closeButton is not null)
        {
            _closeButton.IsVisible = drawCaptionButtons && ShowCloseButton;
        }

        CanMinimize = ShowMinimizeButton;
        CanMaximize = ShowMaximizeButton && CanResize;
    }

    protected virtual void UpdateTitleAlignment()
    {
        if (_titleText is null)
        {
            return;
        }

        (_titleText.HorizontalAlignment, _titleText.TextAlignment) = TitleAlignment switch
        {
            GalvaRiaWindowTitleAlignment.Center => (HorizontalAlignment.Center, TextAlignment.Center),
            GalvaRiaWindowTitleAlignment.Right => (HorizontalAlignment.Right, TextAlignment.Right),
            _ => (HorizontalAlignment.Left, TextAlignment.Left),
        };
    }

    /// <summary>
    /// Places a detached window against its anchor; by default it is centred on the anchor.
    /// </summary>
    protected virtual void PositionFloatingModelessWindow(Window anchorWindow)
    {
        var width = Width > 0 ? Width : Math.Max(Bounds.Width, MinWidth);
        var height = Height > 0 ? Height : Math.Max(Bounds.Height, MinHeight);
        var x = Math.Max(0, (anchorWindow.Bounds.Width - width) / 2);
        var y = Math.Max(0, (anchorWindow.Bounds.Height - height) / 2);
        WindowStartupLocation = WindowStartupLocation.Manual;
        Position = anchorWindow.PointToScreen(new Point(x, y));
    }

    /// <summary>
    /// Runs once, when the window really closes (not when a Hide-mode window is hidden). Derived
    /// windows release their handlers here and call the base.
    /// </summary>
    protected virtual void OnDisposingWindow()
    {
        DiyLayoutDiagnostics.Changed -= OnLayoutDiagnosticsChanged;
        lock (s_detachedModelessWindows)
        {
            s_detachedModelessWindows.Remove(this);
        }

        _floatingAnchor = null;
    }

    public void SetWindowBackgroundKey(string brushKey)
    {
        _chromeHost.BindBackgroundBrush(brushKey);
    }

    public void SetWindowBorderBrushKey(string brushKey)
    {
        _chromeHost.BindBorderBrush(brushKey);
    }

    /// <summary>
    /// Sets the title text's font size and line height (theme keys) and its weight. They are kept,
    /// so a title bar built later gets them too.
    /// </summary>
    public void SetTitleTypography(string fontSizeKey, string lineHeightKey, FontWeight fontWeight)
    {
        _titleFontSizeKey = fontSizeKey;
        _titleLineHeightKey = lineHeightKey;
        _titleFontWeight = fontWeight;
        ApplyTitleTypography();
    }

    private void ApplyTitleTypography()
    {
        if (_titleText is null || _titleFontSizeKey is null)
        {
            return;
        }

        _titleText.SetFontSizeKey(_titleFontSizeKey);
        _titleText.Bind(TextBlock.LineHeightProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(_titleLineHeightKey!));
        _titleText.FontWeight = _titleFontWeight;
    }

    public void SetWindowShadowMetrics(string colorKey, string offsetYKey, string blurKey)
    {
        _chromeHost.SetShadowMetrics(colorKey, offsetYKey, blurKey);
    }

    /// <summary>
    /// Adds a control to the title bar, left of the caption buttons.
    /// </summary>
    public void AddTitleBarButton(Control button)
    {
        ArgumentNullException.ThrowIfNull(button);
        _titleBarButtons.Children.Add(button);
    }

    public static FxButton CreateTitleBarIconButton(string iconKey)
    {
        return new FxButton
        {
            Variant = GalvaRiaButtonVariant.Icon,
            Size = GalvaRiaControlSize.Small,
            IconKey = iconKey,
            IconSize = 16,
            IconFillColorKey = "Brush.IconSecondary",
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// Shows the window without blocking its anchor: <paramref name="anchor"/> may be a window or
    /// any control inside one. The window is placed by <see cref="PositionFloatingModelessWindow"/>
    /// and owned by the anchor window, so it stays above it.
    /// </summary>
    public void ShowDetachedModeless(Visual? anchor = null)
    {
        var anchorWindow = anchor as Window ?? (anchor is null ? null : TopLevel.GetTopLevel(anchor) as Window);
        if (IsVisible && ReuseDetachedModelessWindow)
        {
            WindowActivationHelper.BringToFront(this);
            return;
        }

        _floatingAnchor = anchorWindow;
        lock (s_detachedModelessWindows)
        {
            if (!s_detachedModelessWindows.Contains(this))
            {
                s_detachedModelessWindows.Add(this);
            }
        }

        if (anchorWindow is null)
        {
            Show();
            return;
        }

        PositionFloatingModelessWindow(anchorWindow);
        Opened -= OnDetachedModelessOpened;
        Opened += OnDetachedModelessOpened;
        Show(anchorWindow);
    }

    /// <summary>
    /// Closes the window for good, whatever its close mode.
    /// </summary>
    public void CloseAndDispose()
    {
        _forceClose = true;
        if (IsVisible)
        {
            Close();
        }
        else
        {
            DisposeWindow();
        }
    }

    public Window? GetFloatingModelessAnchorWindow() => _floatingAnchor;

    /// <summary>
    /// The corner radius a backdrop must cut out around this window; square while maximized.
    /// </summary>
    public CornerRadius GetBackdropClipCornerRadius()
    {
        return UseTransparentChromeHost || WindowState != WindowState.Normal
            ? default
            : GetWindowCornerRadius();
    }

    public static IReadOnlyList<GalvaRiaWindow> GetVisibleDetachedModelessWindows()
    {
        lock (s_detachedModelessWindows)
        {
            return s_detachedModelessWindows.Where(window => window.IsVisible).ToArray();
        }
    }

    /// <summary>
    /// True while any window of the application is the active one.
    /// </summary>
    public static bool IsApplicationActive()
    {
        return Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime
            && lifetime.Windows.Any(window => window.IsActive);
    }

    /// <summary>
    /// Re-applies the activation-dependent state of floating windows and modal dialogs after the
    /// application was activated or deactivated.
    /// </summary>
    public static void SyncFloatingWindowsForApplicationState()
    {
        GalvaRiaModalDialogWindow.SyncAllShowingModalDialogs();
    }

    /// <summary>
    /// On macOS makes <paramref name="child"/> a native child window of <paramref name="parent"/>,
    /// so it moves and orders with it; elsewhere does nothing.
    /// </summary>
    public static void AddMacChildWindow(Window parent, Window child, bool keepAboveSiblingWindows)
    {
        MacWindowInterop.AddChildWindow(parent, child, keepAboveSiblingWindows);
    }

    /// <summary>
    /// Shows <paramref name="dialog"/> modally over the first visible of <paramref name="owner"/>,
    /// <paramref name="fallbackOwner"/> and the main window; with none it is shown modeless and
    /// the task ends when it closes.
    /// </summary>
    public static Task ShowOwnedDialogAsync(Window dialog, Window? owner, Window? fallbackOwner = null)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        var mainWindow = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var resolvedOwner = new[] { owner, fallbackOwner, mainWindow }
            .FirstOrDefault(window => window is not null && window.IsVisible && !ReferenceEquals(window, dialog));

        if (dialog is GalvaRiaModalDialogWindow modalDialog)
        {
            return modalDialog.ShowModalDialogAsync(resolvedOwner);
        }

        if (resolvedOwner is not null)
        {
            return dialog.ShowDialog(resolvedOwner);
        }

        var closed = new TaskCompletionSource();
        dialog.Closed += (_, _) => closed.TrySetResult();
        dialog.Show();
        return closed.Task;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (_hidesOnDeactivateOnMac)
        {
            MacWindowInterop.SetHidesOnDeactivate(this, true);
        }
    }

    /// <summary>
    /// A Hide-mode window is hidden instead of closed when the user closes it; closing for
    /// shutdown or through <see cref="CloseAndDispose"/> always closes.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel || _forceClose || CloseMode != GalvaRiaWindowCloseMode.Hide)
        {
            return;
        }

        if (e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown)
        {
            return;
        }

        e.Cancel = true;
        Hide();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        DisposeWindow();
    }

    private void DisposeWindow()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        OnDisposingWindow();
    }

    private void OnDetachedModelessOpened(object? sender, EventArgs e)
    {
        Opened -= OnDetachedModelessOpened;
        if (_floatingAnchor is not { } anchor)
        {
            return;
        }

        // The size is known once the window is open, so the position is applied again.
        PositionFloatingModelessWindow(anchor);
        var keepAbove = KeepMacChildWindowAboveSiblingWindows;
        Dispatcher.UIThread.Post(() => AddMacChildWindow(anchor, this, keepAbove), DispatcherPriority.Loaded);
    }

    private void ApplyWindowDecorations()
    {
        if (UsesNativeMacChrome)
        {
            // The native title bar area is kept for the traffic lights and the drawn title bar is
            // laid under it.
            WindowDecorations = WindowDecorations.Full;
            ExtendClientAreaToDecorationsHint = true;
            ExtendClientAreaTitleBarHeightHint = _showTitleBar ? GetTitleBarHeight() : 0;
            return;
        }

        ExtendClientAreaToDecorationsHint = false;
        WindowDecorations = CanResize ? WindowDecorations.BorderOnly : WindowDecorations.None;
    }

    private void UpdateChromeCornerRadius()
    {
        _chromeHost.CornerRadius = GetBackdropClipCornerRadius();
    }

    private void UpdateTitleBarDivider()
    {
        _titleBarHost.BorderThickness = new Thickness(0, 0, 0, Math.Max(0, TitleBarBottomBorderThickness));
    }

    private void ToggleMaximized()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses that a title bar button handles never get here, so only the bar itself drags.
        if (e.Handled || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || e.ClickCount > 1)
        {
            return;
        }

        if (e.Source is Visual source && source.FindAncestorOfType<Button>(includeSelf: true) is not null)
        {
            return;
        }

        BeginMoveDrag(e);
    }

    private void OnTitleBarDoubleTapped(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (CanResize && ShowMaximizeButton && !UsesNativeMacChrome)
        {
            ToggleMaximized();
        }
    }

    private void OnLayoutDiagnosticsChanged(object? sender, DiyLayoutDiagnosticsOptions options)
    {
        Dispatcher.UIThread.Post(() => ApplyLayoutDiagnostics(options));
    }

    private void ApplyLayoutDiagnostics(DiyLayoutDiagnosticsOptions options)
    {
        var isEnabled = IsModalLayoutDiagnosticsTarget ? options.EnableModalDialogs : options.EnableWindows;
        _contentHost.ApplyDiagnostics(isEnabled, options.ComponentFilter, options.MaxBoxes);
    }
}
