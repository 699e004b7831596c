/*
 * Builds an overlay panel that covers its host panel: a scrim behind a bordered surface that holds
 * a title bar with a close button, the content and a footer. Open shows the overlay, raises its
 * opacity to 1 so it fades in, and listens for Escape on the window's top level. Close removes
 * that listener, fades the opacity to 0 and hides the overlay after the fade. A counter shared by
 * Open and Close lets a reopen during the fade cancel the pending hide, so the two can be called
 * in any order.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace GalvaRia.UI.Controls;

/// <summary>
/// Base of the overlays that cover the area of their host panel (FxModal, FxDrawer): a scrim and
/// a surface with a title bar, the content and an optional footer. Hidden until <see cref="Open"/>;
/// Escape closes it when <see cref="CloseOnEscape"/> is set, and closing fades it out.
/// </summary>
public abstract class FxInPlaceOverlay : Panel
{
    /// <summary>
    /// This is both the length of the opacity transition and the delay before Close hides the
    /// overlay, so the overlay is hidden only after the fade has run.
    /// </summary>
    private static readonly TimeSpan FadeDuration = TimeSpan.FromMilliseconds(150);

    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<FxInPlaceOverlay, string?>(nameof(Title));

    public static readonly StyledProperty<object?> ContentProperty =
        AvaloniaProperty.Register<FxInPlaceOverlay, object?>(nameof(Content));

    public static readonly StyledProperty<bool> CloseOnEscapeProperty =
        AvaloniaProperty.Register<FxInPlaceOverlay, bool>(nameof(CloseOnEscape), true);

    private readonly FxBorder _scrim;
    private readonly FxTextBlock _title;
    private readonly ContentControl _content;
    private TopLevel? _keyHost;
    /// <summary>
    /// Open and Close each bump this counter. A pending hide runs only if no Open or Close came
    /// after the Close that scheduled it.
    /// </summary>
    private int _closeVersion;

    static FxInPlaceOverlay()
    {
        // Title and Content are only stored as styled properties. These handlers copy each new
        // value into the title text and the content presenter built in the constructor.
        TitleProperty.Changed.AddClassHandler<FxInPlaceOverlay>((overlay, e) => overlay._title.Text = e.NewValue as string);
        ContentProperty.Changed.AddClassHandler<FxInPlaceOverlay>((overlay, e) => overlay._content.Content = e.NewValue);
    }

    protected FxInPlaceOverlay()
    {
        // The overlay starts hidden and fully transparent, so the first Open fades in from 0.
        IsVisible = false;
        Opacity = 0;
        // Raised above sibling children of the host panel so the overlay covers the host's other
        // content.
        ZIndex = 1000;
        Transitions = new Transitions
        {
            new DoubleTransition { Property = OpacityProperty, Duration = FadeDuration },
        };

        _scrim = new FxBorder();
        _scrim.BindBackgroundBrush(BrushKeys.MaskSecondary);
        // A press on the scrim closes the overlay only when a subclass returns true from
        // CloseOnScrimPressed. The event is marked handled only in that case.
        _scrim.PointerPressed += (_, e) =>
        {
            if (CloseOnScrimPressed)
            {
                Close();
                e.Handled = true;
            }
        };

        _title = new FxTextBlock { VerticalAlignment = VerticalAlignment.Center };
        _title.SetFontSizeKey(FontKeys.Normal);
        _title.SetForegroundKey(BrushKeys.TextPrimary);
        var closeButton = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Icon,
            IconKey = FigmaIconKeys.CommonClose24,
            IconSize = 14,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        closeButton.Click += (_, _) => Close();
        var header = new FxGrid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(closeButton, 1);
        header.Children.Add(_title);
        header.Children.Add(closeButton);

        _content = new ContentControl();
        Footer = new ContentControl { HorizontalAlignment = HorizontalAlignment.Stretch };
        var body = new FxGrid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 12 };
        Grid.SetRow(_content, 1);
        Grid.SetRow(Footer, 2);
        body.Children.Add(header);
        body.Children.Add(_content);
        body.Children.Add(Footer);

        Surface = new FxBorder
        {
            Child = body,
            Padding = new Thickness(16),
            BorderThickness = new Thickness(1),
        };
        Surface.BindBackgroundBrush("Brush.SurfaceTertiary");
        Surface.BindBorderBrush(BrushKeys.Border12);
        // Panel children draw in order, so the surface is painted above the scrim.
        Children.Add(_scrim);
        Children.Add(Surface);
    }

    public event EventHandler? Opened;

    public event EventHandler? Closed;

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public object? Content
    {
        get => GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }

    public bool CloseOnEscape
    {
        get => GetValue(CloseOnEscapeProperty);
        set => SetValue(CloseOnEscapeProperty, value);
    }

    /// <summary>
    /// Both checks are needed because Close sets Opacity to 0 at once but leaves IsVisible true
    /// until the fade ends.
    /// </summary>
    public bool IsOpen => IsVisible && Opacity > 0;

    protected FxBorder Surface { get; }

    protected ContentControl Footer { get; }

    protected virtual bool CloseOnScrimPressed => false;

    public void Open()
    {
        // Cancels any hide still pending from an earlier Close. For example, Close sets the
        // counter to 5, Open within 150 ms makes it 6, and the timer's check of 5 against 6 fails,
        // so the overlay stays shown and Closed is not raised.
        _closeVersion++;
        IsVisible = true;
        Opacity = 1;
        // The key host is looked up when the overlay opens. If the overlay is not in a visual tree
        // yet, this is null and Escape does nothing. Tunnel routing lets the top level see Escape
        // before the focused control inside the overlay does.
        _keyHost = TopLevel.GetTopLevel(this);
        _keyHost?.AddHandler(KeyDownEvent, OnHostKeyDown, RoutingStrategies.Tunnel);
        Opened?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Fades out, then hides; opening again during the fade keeps the overlay shown.
    /// </summary>
    public void Close()
    {
        // An overlay that is already hidden has nothing to fade, and no Closed event is raised. A
        // second Close during the fade passes this check and starts a new delay, which makes the
        // first timer stale.
        if (!IsVisible)
        {
            return;
        }

        // Escape stops working at once, even though the overlay stays visible until the fade ends.
        _keyHost?.RemoveHandler(KeyDownEvent, OnHostKeyDown);
        _keyHost = null;
        Opacity = 0;
        var version = ++_closeVersion;
        DispatcherTimer.RunOnce(() =>
        {
            if (version == _closeVersion)
            {
                IsVisible = false;
                Closed?.Invoke(this, EventArgs.Empty);
            }
        }, FadeDuration);
    }

    private void OnHostKeyDown(object? sender, KeyEventArgs e)
    {
        // The IsVisible check ignores an Escape that arrives after the overlay has been hidden but
        // while the handler is still attached.
        if (e.Key == Key.Escape && CloseOnEscape && IsVisible)
        {
            Close();
            e.Handled = true;
        }
    }
}
