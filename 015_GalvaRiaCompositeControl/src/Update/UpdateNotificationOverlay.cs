/*
 * Shows one floating update card next to an owner window and swaps its content between the
 * available, downloading, ready, failed and install-result states. The card border is built once
 * and kept; each Show method sets its width, drops any download-progress controls, builds a new
 * child, stores or clears the card-click action, and calls Attach. Attach creates a transparent
 * child window around the card on first use and reuses it, showing and repositioning it on each
 * call. UpdateProgress changes the display only between ShowDownloadingAsync and the next Show,
 * dismiss or dispose, because only that state creates the progress controls. Closing the owner
 * disposes the overlay, and after that no card is shown again.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;
using GalvaRia.Logging;
using System.Threading.Tasks;

namespace GalvaRia.CompositeControl.Update;

/// <summary>
/// Holds one owner, one reusable card and at most one notification window at a time; all Show
/// methods finish synchronously and return completed tasks.
/// </summary>
public sealed class UpdateNotificationOverlay : IDisposable
{
    private const double NotificationWidth = 360;
    private const double ReadyNotificationWidth = 404;
    /// <summary>
    /// Width used for the progress fill while the track has not been measured yet and its bounds
    /// width is still zero.
    /// </summary>
    private const double ProgressTrackFallbackWidth = 286;
    private const double LeadingIconSurfaceSize = 36;
    private const double LeadingIconSize = 22;
    private const double CloseButtonSize = 24;
    private const double ReadyLaterButtonWidth = 76;
    private const double ReadyRestartButtonWidth = 100;
    private const double InstallResultActionButtonWidth = 96;
    /// <summary>
    /// Gap between the card's right edge and the owner's right edge, used in
    /// PositionFloatingModelessWindow.
    /// </summary>
    private const double RightInset = 16;
    /// <summary>
    /// Minimum distance from the owner's top to the card; it also stands in for the title bar
    /// height when the owner gives no usable hint.
    /// </summary>
    private const double TopInset = 52;
    /// <summary>
    /// Fixed body text of the ready card, shown under the ready title.
    /// </summary>
    private const string ReadyDescriptionText = "更新已下载完成，可在方便时重启安装。";

    private readonly Window _owner;
    private readonly FxBorder _card;
    private readonly UpdateNotificationBranding _branding;
    /// <summary>
    /// Null until Attach first creates it; set back to null by Detach or when the window closes by
    /// itself, so the next Attach builds a new one.
    /// </summary>
    private UpdateNotificationWindow _window;
    private bool _disposed;
    /// <summary>
    /// Run when the card body is pressed; only ShowAvailableAsync sets it, and every other state
    /// clears it so the card is not clickable there.
    /// </summary>
    private Action _cardClickAction;

    /// <summary>
    /// These references point into the downloading layout and are non-null only while that layout
    /// is current; ClearDownloadProgressState resets all of them.
    /// </summary>
    private FxBorder _progressTrack;
    private FxBorder _progressFill;
    private FxTextBlock _percentText;
    private FxTextBlock _speedText;
    /// <summary>
    /// Last clamped progress in the range 0 to 1, kept so the fill can be resized again when the
    /// track width changes.
    /// </summary>
    private double _progressFraction;

    public UpdateNotificationOverlay(
        Window owner,
        UpdateNotificationBranding branding = null)
    {
        _owner = owner;
        _branding = branding;
        // Unsubscribed in Dispose, which this handler also triggers, so the overlay never outlives
        // its owner's window.
        _owner.Closed += OnOwnerClosed;
        _card = new FxBorder
        {
            Width = NotificationWidth
        };
        // Turns off clipping to the card's bounds, so its content is not cut off at the card
        // edges.
        _card.ClipToBounds = false;
        _card.PointerPressed += OnCardPointerPressed;
        BindCardChrome(_card);
    }

    /// <summary>
    /// The whole card runs onView when pressed, while the close button runs onClose and marks its
    /// click handled.
    /// </summary>
    public Task ShowAvailableAsync(string version, Action onView, Action onClose)
    {
        // Every Show method sets the width first, because the window's width and position come
        // from the card width when Attach calls ShowNotice.
        SetCardWidth(NotificationWidth);
        ClearDownloadProgressState();
        var titleColumn = CreateTextColumn();
        titleColumn.Children.Add(TitleText(DisplayName + "新版本可用"));
        titleColumn.Children.Add(Sub("发现 " + FormatVersion(version) + "，点击查看更新内容"));
        _card.Child = BuildRow(
            CreateAppLogoIcon(),
            titleColumn,
            CloseGlyph(onClose));
        _cardClickAction = onView;
        Attach();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Has no close button (the row gets two columns) and no card-click action; a cancel link is
    /// added only when onCancel is given.
    /// </summary>
    public Task ShowDownloadingAsync(string version, Action onCancel)
    {
        SetCardWidth(NotificationWidth);
        _cardClickAction = null;
        ClearDownloadProgressState();
        _progressFraction = 0;

        _percentText = Caption("0%", "Brush.TextBrand");
        _percentText.HorizontalAlignment = HorizontalAlignment.Right;
        var header = new FxDockPanel();
        // The percent text is docked right and added before the title, so the title, as the last
        // child, fills the space left over.
        DockPanel.SetDock(_percentText, Dock.Right);
        header.Children.Add(_percentText);
        header.Children.Add(TitleText("正在下载 " + FormatVersion(version)));

        // Starts at zero width and is left-aligned, so the fill grows from the left as
        // UpdateProgressFillWidth sets its width.
        _progressFill = new FxBorder
        {
            Height = 6,
            Width = 0,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        BindBorderChrome(
            _progressFill,
            "Brush.SurfaceButtonBrand",
            ComponentMetricKeys.RadiusFull);
        // Clips its child so the rounded fill never draws past the rounded track.
        _progressTrack = new FxBorder
        {
            Height = 6,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ClipToBounds = true,
            Child = _progressFill
        };
        // Runs the fill calculation again once layout gives the track a real width;
        // ClearDownloadProgressState removes this handler.
        _progressTrack.SizeChanged += OnProgressTrackSizeChanged;
        BindBorderChrome(
            _progressTrack,
            "Brush.Surface08",
            ComponentMetricKeys.RadiusFull);

        // Stays empty until UpdateProgress supplies speed text.
        _speedText = Caption(string.Empty, "Brush.TextTertiary");

        var footer = new FxDockPanel();
        if (onCancel is not null)
        {
            var cancel = LinkText("取消", onCancel, "Brush.TextSecondary");
            DockPanel.SetDock(cancel, Dock.Right);
            footer.Children.Add(cancel);
        }

        footer.Children.Add(_speedText);

        var content = CreateTextColumn();
        content.Children.Add(header);
        content.Children.Add(_progressTrack);
        content.Children.Add(footer);

        _card.Child = BuildRow(CreateAppLogoIcon(), content, null);
        Attach();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Clamps the fraction before storing it, e.g. 0.4567 shows "45.7%" and 1.3 becomes 1 and shows
    /// "100.0%"; when no downloading layout exists the value is stored and the controls are
    /// skipped.
    /// </summary>
    public void UpdateProgress(double fraction, string speedText)
    {
        var next = Math.Clamp(fraction, 0, 1);
        _progressFraction = next;
        UpdateProgressFillWidth();

        if (_percentText is not null)
            _percentText.Text = $"{next * 100:0.0}%";

        if (_speedText is not null)
            _speedText.Text = speedText;
    }

    /// <summary>
    /// Fill width is the fraction times the track width, e.g. 0.5 on an unmeasured track uses the
    /// 286 fallback and gives 143.
    /// </summary>
    private void UpdateProgressFillWidth()
    {
        if (_progressFill is null) return;
        var trackWidth = _progressTrack?.Bounds.Width ?? 0;
        if (trackWidth <= 0)
            trackWidth = ProgressTrackFallbackWidth;
        _progressFill.Width = _progressFraction * trackWidth;
    }

    private void OnProgressTrackSizeChanged(object sender, Avalonia.Controls.SizeChangedEventArgs e) =>
        UpdateProgressFillWidth();

    /// <summary>
    /// Unhooks the size handler before dropping references, so an old track from a replaced layout
    /// stops calling back into the overlay.
    /// </summary>
    private void ClearDownloadProgressState()
    {
        if (_progressTrack is not null)
            _progressTrack.SizeChanged -= OnProgressTrackSizeChanged;
        _progressTrack = null;
        _progressFill = null;
        _percentText = null;
        _speedText = null;
        _progressFraction = 0;
    }

    /// <summary>
    /// Uses the wider card and has no close button: onClose is passed as the "later" button's
    /// action and onRestartNow as the restart button's action.
    /// </summary>
    public Task ShowReadyAsync(
        string version,
        Action onRestartNow,
        Action onClose)
    {
        SetCardWidth(ReadyNotificationWidth);
        _cardClickAction = null;
        ClearDownloadProgressState();

        _card.Child = BuildReadyContent(onRestartNow, onClose);
        Attach();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The message becomes a wrapping, normal-weight title, and a site link is added only when
    /// onSite is given.
    /// </summary>
    public Task ShowFailedAsync(string message, Action onSite, Action onClose)
    {
        SetCardWidth(NotificationWidth);
        _cardClickAction = null;
        ClearDownloadProgressState();
        var column = CreateTextColumn();
        var title = TitleText(message);
        title.FontWeight = FontWeight.Normal;
        title.TextWrapping = TextWrapping.Wrap;
        column.Children.Add(title);
        if (onSite is not null)
            column.Children.Add(LinkText(
                "去官网下载 ›",
                onSite,
                "Brush.BrandPrimary"));

        _card.Child = BuildRow(
            CreateStatusIcon(
                IconKeys.CommonReport,
                "Brush.StatusWarning10",
                "Brush.StatusWarning100"),
            column,
            CloseGlyph(onClose));
        Attach();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Uses the wider card; the content builder picks the icon from success and adds the action
    /// button only when both the text and the action are present.
    /// </summary>
    public Task ShowInstallResultAsync(
        string title,
        string description,
        bool success,
        string primaryActionText,
        Action primaryAction,
        Action onClose)
    {
        SetCardWidth(ReadyNotificationWidth);
        _cardClickAction = null;
        ClearDownloadProgressState();

        _card.Child = BuildInstallResultContent(
            title,
            description,
            success,
            primaryActionText,
            primaryAction,
            onClose);
        Attach();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Install-result card used by UpdateFlowCoordinator. A non-null <paramref name="primary"/>
    /// marks success and becomes the "检查更新" button; otherwise <paramref name="site"/> (if any)
    /// becomes "前往官网". Closing runs <paramref name="alt"/>, or just dismisses the card.
    /// </summary>
    public Task ShowResultAsync(string title, string detail, Action? primary, Action? site, Action? alt)
    {
        bool success = primary is not null;
        // When no alt callback is given, closing just dismisses this overlay; the returned task is
        // discarded because DismissAsync completes at once.
        Action onClose = alt ?? (() => _ = DismissAsync("install-result-close"));
        Action? action = primary ?? site;
        // When both primary and site are null, the text is empty, so BuildInstallResultContent
        // adds no button and the null action is never called.
        string actionText = primary is not null ? "检查更新" : site is not null ? "前往官网" : string.Empty;
        return ShowInstallResultAsync(title, detail, success, actionText, action!, onClose);
    }

    /// <summary>
    /// Logs the reason, closes the window and drops progress controls; the overlay stays usable, so
    /// a later Show call opens a new window.
    /// </summary>
    public Task DismissAsync(string reason)
    {
        LogHelper.Quote.LogInfo($"UpdateNotification dismiss: {reason}");
        Detach();
        ClearDownloadProgressState();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Falls back to the fixed default name when there is no branding or its name is null.
    /// </summary>
    private string DisplayName => _branding?.DisplayName ?? "客户端";

    /// <summary>
    /// Returns false once disposed, even for the same owner.
    /// </summary>
    internal bool IsOwnedBy(Window owner)
    {
        return !_disposed && ReferenceEquals(_owner, owner);
    }

    /// <summary>
    /// Returns early when disposed or when the owner is hidden; the card content is still replaced,
    /// so a later Show call while the owner is visible will display it.
    /// </summary>
    private void Attach()
    {
        if (_disposed || !_owner.IsVisible)
            return;

        if (_window is null)
        {
            _window = new UpdateNotificationWindow(_owner, _card);
            _window.Closed += OnNotificationClosed;
        }

        _window.ShowNotice();
    }

    /// <summary>
    /// Clears the field first and unhooks Closed before closing, so OnNotificationClosed does not
    /// run for a close this code started itself.
    /// </summary>
    private void Detach()
    {
        var window = _window;
        _window = null;
        if (window is null)
            return;

        window.Closed -= OnNotificationClosed;
        window.CloseAndDispose();
    }

    /// <summary>
    /// Handles a window closed by any route other than Detach, so the next Attach does not try to
    /// reuse a closed window.
    /// </summary>
    private void OnNotificationClosed(object sender, EventArgs e)
    {
        if (sender is UpdateNotificationWindow window)
            window.Closed -= OnNotificationClosed;
        _window = null;
    }

    private void OnOwnerClosed(object sender, EventArgs e)
    {
        Dispose();
    }

    /// <summary>
    /// Safe to call more than once because of the flag; the card is kept but emptied, and later
    /// Show calls fill it again without displaying it because Attach returns early.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _owner.Closed -= OnOwnerClosed;
        Detach();
        ClearDownloadProgressState();
        _cardClickAction = null;
        _card.PointerPressed -= OnCardPointerPressed;
        _card.Child = null;
    }

    /// <summary>
    /// Ignores presses already marked handled, such as those from link texts, whose handlers set
    /// Handled before the event bubbles up to the card.
    /// </summary>
    private void OnCardPointerPressed(object sender, PointerPressedEventArgs e)
    {
        var action = _cardClickAction;
        if (e.Handled || action is null)
            return;

        e.Handled = true;
        action();
    }

    /// <summary>
    /// Passes ApplyCardChrome together with every theme key it reads to BindThemeTokens.
    /// </summary>
    private static void BindCardChrome(FxBorder card)
    {
        card.BindThemeTokens(
            () => ApplyCardChrome(card),
            "Brush.SurfaceTertiary",
            "Brush.Border04",
            "ShadowLgColor",
            ComponentMetricKeys.RadiusLg,
            ComponentMetricKeys.BorderSm,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.ShadowLgOffsetY,
            ComponentMetricKeys.ShadowLgBlur);
    }

    private static void ApplyCardChrome(FxBorder card)
    {
        card.Background = Themes.Brushes["Brush.SurfaceTertiary"];
        card.BorderBrush = Themes.Brushes["Brush.Border04"];
        card.BorderThickness = new Thickness(Themes.Doubles[ComponentMetricKeys.BorderSm]);
        card.CornerRadius = new CornerRadius(
            Themes.Doubles[ComponentMetricKeys.RadiusLg]);
        // Uses the large padding on the left and right and the medium padding on the top and
        // bottom.
        card.Padding = new Thickness(
            Themes.Doubles[ComponentMetricKeys.PaddingLg],
            Themes.Doubles[ComponentMetricKeys.PaddingMd],
            Themes.Doubles[ComponentMetricKeys.PaddingLg],
            Themes.Doubles[ComponentMetricKeys.PaddingMd]);
        card.BoxShadow = new BoxShadows(new BoxShadow
        {
            OffsetY = Themes.Doubles[ComponentMetricKeys.ShadowLgOffsetY],
            Blur = Themes.Doubles[ComponentMetricKeys.ShadowLgBlur],
            Color = ResourceMap.FindResourceAs<Color>("ShadowLgColor")
        });
    }

    /// <summary>
    /// Builds a grid with an auto-width leading icon, a star-width center column and, only when
    /// trailing is given, an auto-width third column, all centered vertically.
    /// </summary>
    private static Control BuildRow(Control leading, Control center, Control? trailing)
    {
        var grid = new FxGrid
        {
            ColumnDefinitions = trailing is null
                ? new ColumnDefinitions("Auto,*")
                : new ColumnDefinitions("Auto,*,Auto")
        };
        grid.SetColumnSpacingMetric(ComponentMetricKeys.GapSm);
        leading.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(leading, 0);
        grid.Children.Add(leading);
        if (center is Layoutable rowLayoutable)
            rowLayoutable.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(center, 1);
        grid.Children.Add(center);
        if (trailing is not null)
        {
            trailing.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(trailing, 2);
            grid.Children.Add(trailing);
        }

        return grid;
    }

    /// <summary>
    /// Puts a logo and title row above a right-aligned pair of buttons; the later button comes
    /// first and the restart button second, each with its own minimum width.
    /// </summary>
    private Control BuildReadyContent(Action onRestartNow, Action onLater)
    {
        var titleColumn = CreateTextColumn();
        titleColumn.SetSpacingMetric(ComponentMetricKeys.GapSm);
        titleColumn.Children.Add(ReadyTitleText(DisplayName + "新版本已就绪"));
        var sub = Sub(ReadyDescriptionText);
        sub.TextWrapping = TextWrapping.Wrap;
        titleColumn.Children.Add(sub);

        var actions = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        actions.SetSpacingMetric(ComponentMetricKeys.GapSm);
        actions.SetMarginMetrics(
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginSm,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone);
        actions.Children.Add(ActionPill(
            "稍后",
            GalvaRiaButtonVariant.Secondary,
            ReadyLaterButtonWidth,
            onLater));
        actions.Children.Add(ActionPill(
            "立即重启",
            GalvaRiaButtonVariant.Primary,
            ReadyRestartButtonWidth,
            onRestartNow));

        var panel = new FxStackPanel();
        panel.SetSpacingMetric(ComponentMetricKeys.GapSm);
        panel.Children.Add(BuildRow(CreateAppLogoIcon(), titleColumn, null));
        panel.Children.Add(actions);

        return panel;
    }

    /// <summary>
    /// Chooses a checked icon with success brushes when success is true, otherwise a report icon
    /// with warning brushes; the optional button goes inside the text column, under the
    /// description.
    /// </summary>
    private static Control BuildInstallResultContent(
        string title,
        string description,
        bool success,
        string primaryActionText,
        Action primaryAction,
        Action onClose)
    {
        var titleColumn = CreateTextColumn();
        titleColumn.SetSpacingMetric(ComponentMetricKeys.GapSm);
        titleColumn.Children.Add(TitleText(title));
        var sub = Sub(description);
        sub.TextWrapping = TextWrapping.Wrap;
        titleColumn.Children.Add(sub);

        if (!string.IsNullOrWhiteSpace(primaryActionText)
            && primaryAction is not null)
        {
            var actions = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            actions.SetMarginMetrics(
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginSm,
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginNone);
            actions.Children.Add(ActionPill(
                primaryActionText,
                GalvaRiaButtonVariant.Secondary,
                InstallResultActionButtonWidth,
                primaryAction));
            titleColumn.Children.Add(actions);
        }

        return BuildRow(
            success
                ? CreateStatusIcon(
                    IconKeys.CommonChecked,
                    "Brush.StatusSuccess10",
                    "Brush.StatusSuccess100")
                : CreateStatusIcon(
                    IconKeys.CommonReport,
                    "Brush.StatusWarning10",
                    "Brush.StatusWarning100"),
            titleColumn,
            CloseGlyph(onClose));
    }

    private void SetCardWidth(double width)
    {
        _card.Width = width;
    }

    /// <summary>
    /// Vertical, vertically centered stack with extra-small spacing, shared by every state's text
    /// content.
    /// </summary>
    private static FxStackPanel CreateTextColumn()
    {
        var column = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Center
        };
        column.SetSpacingMetric(ComponentMetricKeys.GapXs);
        return column;
    }

    private static FxTextBlock TitleText(string text)
    {
        return MakeText(
            text,
            FontKeys.Normal,
            LineHeightKeys.Height20,
            "Brush.TextPrimary",
            FontWeight.SemiBold);
    }

    private static FxTextBlock ReadyTitleText(string text)
    {
        return MakeText(
            text,
            FontKeys.Big,
            LineHeightKeys.Height24,
            "Brush.TextPrimary",
            FontWeight.SemiBold);
    }

    private static FxTextBlock Sub(string text)
    {
        return MakeText(
            text,
            FontKeys.Small,
            LineHeightKeys.Height18,
            "Brush.TextSecondary",
            FontWeight.Normal);
    }

    private static FxTextBlock Caption(string text, string brushKey)
    {
        return MakeText(
            text,
            FontKeys.Smaller,
            LineHeightKeys.Height16,
            brushKey,
            FontWeight.Normal);
    }

    /// <summary>
    /// Text and weight are set once, while font size, line height and foreground are read from the
    /// theme by key inside the callback passed to BindThemeTokens.
    /// </summary>
    private static FxTextBlock MakeText(
        string text,
        string fontSizeKey,
        string lineHeightKey,
        string brushKey,
        FontWeight weight)
    {
        var block = new FxTextBlock
        {
            Text = text,
            FontWeight = weight
        };
        block.BindThemeTokens(
            () =>
            {
                block.FontSize = Themes.Fonts[fontSizeKey];
                block.LineHeight = Themes.Doubles[lineHeightKey];
                block.Foreground = Themes.Brushes[brushKey];
            },
            fontSizeKey,
            lineHeightKey,
            brushKey);
        return block;
    }

    /// <summary>
    /// Shows a hand cursor and runs onClick on pointer press, marking the event handled so the
    /// card's own press handler skips it.
    /// </summary>
    private static FxTextBlock LinkText(string text, Action onClick, string brushKey)
    {
        var link = MakeText(
            text,
            FontKeys.Small,
            LineHeightKeys.Height18,
            brushKey,
            FontWeight.Normal);
        link.Cursor = new Cursor(StandardCursorType.Hand);
        link.PointerPressed += (_, e) =>
        {
            e.Handled = true;
            onClick();
        };
        return link;
    }

    /// <summary>
    /// Sets MinWidth rather than Width, so a longer label can make the button wider than the given
    /// size.
    /// </summary>
    private static Control ActionPill(
        string text,
        GalvaRiaButtonVariant variant,
        double minWidth,
        Action onClick,
        GalvaRiaControlSize size = GalvaRiaControlSize.Small)
    {
        var button = new FxButton
        {
            Content = text,
            Variant = variant,
            Size = size,
            MinWidth = minWidth,
            VerticalAlignment = VerticalAlignment.Center
        };
        button.Click += (_, e) =>
        {
            e.Handled = true;
            onClick();
        };

        return button;
    }

    /// <summary>
    /// A fixed 24 by 24 icon button that marks its click handled and then runs onClose.
    /// </summary>
    private static Control CloseGlyph(Action onClose)
    {
        var close = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Icon,
            Size = GalvaRiaControlSize.Small,
            IconKey = IconKeys.CommonClose,
            IconFillColorKey = "Brush.IconSecondary",
            Width = CloseButtonSize,
            Height = CloseButtonSize,
            VerticalAlignment = VerticalAlignment.Top
        };
        close.Click += (_, e) =>
        {
            e.Handled = true;
            onClose();
        };
        return close;
    }

    /// <summary>
    /// Centers a 22-unit icon on a 36-unit rounded surface; the same brush key is passed twice to
    /// the icon for both of its brush arguments.
    /// </summary>
    private static Control CreateStatusIcon(
        string iconKey,
        string surfaceBrushKey,
        string iconBrushKey)
    {
        var icon = new GalvaRiaIcon(
            iconKey,
            iconBrushKey,
            iconBrushKey)
        {
            SizePattern = IconSizePattern.Large,
            Width = LeadingIconSize,
            Height = LeadingIconSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var surface = new FxBorder
        {
            Width = LeadingIconSurfaceSize,
            Height = LeadingIconSurfaceSize,
            Child = icon
        };
        BindBorderChrome(surface, surfaceBrushKey, ComponentMetricKeys.RadiusMd);
        return surface;
    }

    /// <summary>
    /// Uses the branding icon at surface size when branding exists and returns one, otherwise a
    /// download icon on a brand-tinted surface.
    /// </summary>
    private Control CreateAppLogoIcon()
    {
        return _branding?.CreateIcon(
            LeadingIconSurfaceSize,
            LeadingIconSurfaceSize)
            ?? CreateStatusIcon(
                IconKeys.CommonDownload,
                "Brush.SurfaceButtonBrand10",
                "Brush.BrandPrimary");
    }

    /// <summary>
    /// The corner radius is applied only when a non-blank key is given; a null key is passed to
    /// BindThemeTokens as an empty string.
    /// </summary>
    private static void BindBorderChrome(
        FxBorder border,
        string backgroundBrushKey,
        string cornerRadiusKey = null)
    {
        border.BindThemeTokens(
            () =>
            {
                border.Background = Themes.Brushes[backgroundBrushKey];
                if (!string.IsNullOrWhiteSpace(cornerRadiusKey))
                    border.CornerRadius = new CornerRadius(Themes.Doubles[cornerRadiusKey]);
            },
            backgroundBrushKey,
            cornerRadiusKey ?? string.Empty);
    }

    /// <summary>
    /// Trims the input and adds a "v" only when it does not already start with one, e.g. "1.2.3"
    /// becomes "v1.2.3", " V2.0 " becomes "V2.0" and null becomes "v".
    /// </summary>
    private static string FormatVersion(string version)
    {
        var trimmed = (version ?? string.Empty).Trim();
        return trimmed.StartsWith('v') || trimmed.StartsWith('V')
            ? trimmed
            : "v" + trimmed;
    }

    /// <summary>
    /// Transparent, non-activating child window that wraps the card in a padded host, so the card's
    /// shadow has room inside the window.
    /// </summary>
    private sealed class UpdateNotificationWindow : GalvaRiaWindow
    {
        private readonly Window _owner;
        private readonly FxBorder _card;
        private readonly FxBorder _shadowHost;
        private double _shadowPadding;

        /// <summary>
        /// Starts with the card's current width; the height follows the content, and
        /// UpdatePlacement sets the width again on each ShowNotice.
        /// </summary>
        public UpdateNotificationWindow(Window owner, FxBorder card)
            : base(
                string.Empty,
                null,
                card.Width,
                1,
                false,
                GalvaRiaWindowCloseMode.Dispose,
                false,
                false)
        {
            _owner = owner;
            _card = card;
            _shadowHost = new FxBorder
            {
                Child = card
            };
            _shadowHost.ClipToBounds = false;
            WindowContent = _shadowHost;
            Height = double.NaN;
            SizeToContent = SizeToContent.Height;
            ShowActivated = false;
            Focusable = false;
            HidesOnDeactivateOnMac = true;
            SetWindowBackgroundKey("Brush.Transparent");
            SetWindowBorderBrushKey("Brush.Transparent");
            SetSystemBarColor(this, new SolidColorBrush(Colors.Transparent, 1));
            _shadowHost.BindThemeTokens(
                () =>
                {
                    // Padding is the shadow's absolute vertical offset plus its blur, rounded up,
                    // e.g. offset -4 and blur 12.5 give 17; placement is then recomputed with the
                    // new padding.
                    _shadowPadding = Math.Ceiling(Math.Abs(Themes.Doubles[ComponentMetricKeys.ShadowLgOffsetY]) + Themes.Doubles[ComponentMetricKeys.ShadowLgBlur]);
                    UpdatePlacement();
                },
                ComponentMetricKeys.ShadowLgBlur,
                ComponentMetricKeys.ShadowLgOffsetY);
            // Repositions the card whenever the owner is resized; OnDisposingWindow removes this
            // handler.
            _owner.SizeChanged += OnOwnerSizeChanged;
        }

        protected override bool ReuseDetachedModelessWindow => false;
        protected override bool KeepMacChildWindowAboveSiblingWindows => true;
        protected override bool UseTransparentChromeHost => true;
        protected override bool AlwaysUseCustomTitleBar => true;

        /// <summary>
        /// Always recomputes the size and position, but opens the window only when it is not
        /// already visible.
        /// </summary>
        public void ShowNotice()
        {
            UpdatePlacement();
            if (IsVisible)
                return;
            ShowDetachedModeless(_owner);
        }

        /// <summary>
        /// Puts the card 16 units from the owner's right edge, e.g. owner width 1200 and card width
        /// 360 give left 824; the result is clamped at 0.
        /// </summary>
        protected override void PositionFloatingModelessWindow(Window anchorWindow)
        {
            var left = Math.Max(
                0,
                anchorWindow.Bounds.Width - _card.Width - RightInset);
            var extendedTitleBarHeight = anchorWindow.ExtendClientAreaTitleBarHeightHint;
            // Uses the owner's title bar height hint only when it is finite and not negative,
            // otherwise TopInset.
            var titleBarInset = double.IsFinite(extendedTitleBarHeight) && extendedTitleBarHeight >= 0
                ? extendedTitleBarHeight
                : TopInset;
            var topEdge = Math.Max(TopInset, titleBarInset);
            // The top shadow padding is limited to the space between the title bar and the card,
            // e.g. hint 40 with padding 20 gives 12, so the window never starts above the title
            // bar.
            var topShadowPadding = Math.Min(_shadowPadding, topEdge - titleBarInset);
            _shadowHost.Padding = new Thickness(
                _shadowPadding,
                topShadowPadding,
                _shadowPadding,
                _shadowPadding);
            // Moves the window up and left by its padding, so the card itself lands at (left,
            // topEdge) in owner coordinates before conversion to screen coordinates.
            Position = anchorWindow.PointToScreen(new Point(
                left - _shadowPadding,
                topEdge - topShadowPadding));
        }

        private void UpdatePlacement()
        {
            // Window width is the card width plus padding on both sides, e.g. 360 with padding 17
            // gives 394.
            Width = _card.Width + _shadowPadding * 2;
            PositionFloatingModelessWindow(_owner);
        }

        private void OnOwnerSizeChanged(object sender, Avalonia.Controls.SizeChangedEventArgs e)
        {
            UpdatePlacement();
        }

        protected override void OnDisposingWindow()
        {
            _owner.SizeChanged -= OnOwnerSizeChanged;
            // Removes the card from the host, because a control can have only one visual parent
            // and the same card is placed in the next window Attach creates.
            _shadowHost.Child = null;
            base.OnDisposingWindow();
        }
    }
}
