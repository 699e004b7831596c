/*
 * Shows one floating update card in the owner window's overlay layer, pinned near the top-right
 * corner, and swaps its content for each update stage: available, downloading with progress, ready
 * to restart, failed, and final install result. The constructor creates the card border once and
 * it is reused. Each Show method resets the width, the card-wide click action and any
 * download-progress state, builds a fresh child tree with the static builders, then calls Attach,
 * which adds the card once and re-applies its position. During a download, UpdateProgress and the
 * track's SizeChanged handler both size the fill from the stored fraction. DismissAsync removes
 * the card; the internal ForTest builders assemble the same content on standalone cards without
 * attaching them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using GalvaRia.Logging;
using GalvaRia.UI;
using Avalonia.Input;

namespace GalvaRia.CompositeControl.Update;

/// <summary>右上浮动更新通知卡（overlay 层）。</summary>
public sealed class UpdateNotificationOverlay
{
    /// <summary>
    /// Card width for the available, downloading and failed states; the ready and install-result
    /// states use the wider ReadyNotificationWidth.
    /// </summary>
    private const double NotificationWidth = 360;
    private const string AppLogoDirectoryName = "res";
    private const string AppLogoImageDirectoryName = "img";
    private const string AppLogoFileName = "qht.png";
    private const double ReadyNotificationWidth = 404;
    /// <summary>
    /// Width the fill is scaled against while the track has not been measured yet, so a progress
    /// update that arrives before the first layout still shows a proportional bar.
    /// </summary>
    private const double ProgressTrackFallbackWidth = 286;
    private const double LeadingIconSurfaceSize = 36;
    private const double LeadingIconSize = 22;
    private const double CloseButtonSize = 24;
    private const double ReadyLaterButtonWidth = 76;
    private const double ReadyRestartButtonWidth = 100;
    private const double InstallResultActionButtonWidth = 96;
    private const double RightInset = 16;
    private const double TopInset = 52;
    private const string ReadyDescriptionText = "暂不重启也没关系，退出应用时将自动完成更新。";
    /// <summary>
    /// Lazy means the logo file is read at most once, when the first card is built. A null result
    /// from a missing or unreadable file is cached as well, so later cards fall back to the
    /// download icon without trying the disk again.
    /// </summary>
    private static readonly Lazy<Bitmap?> CachedAppLogoBitmap = new(LoadAppLogoBitmap);

    private readonly Window _owner;
    private readonly FxBorder _card;
    /// <summary>
    /// Records whether _card is already in the overlay's children, so repeated Show calls do not
    /// add it twice; Detach resets it.
    /// </summary>
    private bool _attached;
    /// <summary>
    /// Runs on a press anywhere on the card. Only the available state sets it; every other state
    /// clears it, so a press on those cards does nothing.
    /// </summary>
    private Action? _cardClickAction;
    /// <summary>
    /// These progress controls exist only while download content is shown.
    /// ClearDownloadProgressState nulls them, so a late UpdateProgress after a state change touches
    /// nothing.
    /// </summary>
    private FxBorder? _progressTrack;
    private FxBorder? _progressFill;
    private FxTextBlock? _percentText;
    private FxTextBlock? _speedText;
    /// <summary>
    /// Last clamped fraction in the range 0 to 1, kept so that a track resize can recompute the
    /// fill without waiting for a new progress call.
    /// </summary>
    private double _progressFraction;

    public UpdateNotificationOverlay(Window owner)
    {
        _owner = owner;
        _card = new FxBorder { Width = NotificationWidth, ClipToBounds = false };
        // Subscribed once for the card's lifetime. The handler reads _cardClickAction on each
        // press, so switching states never needs a new subscription.
        _card.PointerPressed += OnCardPointerPressed;
        // The chrome is bound once here; afterwards only the child and the width change between
        // states.
        BindCardChrome(_card);
    }

    public Task ShowAvailableAsync(string version, Action onView, Action onClose)
    {
        SetCardWidth(NotificationWidth);
        // Drops progress controls left from an earlier download before the card gets new content.
        ClearDownloadProgressState();
        var textColumn = CreateTextColumn();
        textColumn.Children.Add(TitleText("期货通新版本可用"));
        textColumn.Children.Add(Sub("发现 " + FormatVersion(version) + "，点击查看更新内容"));
        _card.Child = BuildRow(CreateAppLogoIcon(), textColumn, CloseGlyph(onClose));
        // Assigned after the content is built, so a press on the card body calls onView. Presses
        // that a child already marked handled are ignored by OnCardPointerPressed.
        _cardClickAction = onView;
        Attach();
        // All the work is synchronous, so the task is already complete.
        return Task.CompletedTask;
    }

    public Task ShowDownloadingAsync(string version, Action? onCancel)
    {
        SetCardWidth(NotificationWidth);
        _cardClickAction = null;
        ClearDownloadProgressState();

        // The new download starts at 0% with a zero-width fill until the first UpdateProgress
        // call.
        _progressFraction = 0;
        _percentText = Caption("0%", "Brush.TextBrand");
        _percentText.HorizontalAlignment = HorizontalAlignment.Right;

        var header = new FxDockPanel();
        // The percent text is docked right and added before the title, so the title, added last,
        // takes the space left over.
        DockPanel.SetDock(_percentText, Dock.Right);
        header.Children.Add(_percentText);
        header.Children.Add(TitleText("正在下载 " + FormatVersion(version)));

        // Left-aligned with width 0, so setting Width makes the fill grow from the track's left
        // edge.
        _progressFill = new FxBorder
        {
            Height = 6,
            Width = 0,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        BindBorderChrome(_progressFill, "Brush.SurfaceButtonBrand", ComponentMetricKeys.RadiusFull);
        // The track stretches across the text column. ClipToBounds keeps the fill, including its
        // rounded ends, inside the track.
        _progressTrack = new FxBorder
        {
            Height = 6,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ClipToBounds = true,
            Child = _progressFill
        };
        // The track's real width is known only after layout, so this handler re-sizes the fill on
        // the first measure and on every later resize. ClearDownloadProgressState removes the
        // subscription.
        _progressTrack.SizeChanged += OnProgressTrackSizeChanged;
        BindBorderChrome(_progressTrack, "Brush.Surface08", ComponentMetricKeys.RadiusFull);

        _speedText = Caption(string.Empty, "Brush.TextTertiary");
        var footer = new FxDockPanel();
        // A cancel link is added only when a callback is given; otherwise the footer holds just
        // the speed text.
        if (onCancel is not null)
        {
            var cancel = LinkText("取消", onCancel, "Brush.TextSecondary");
            DockPanel.SetDock(cancel, Dock.Right);
            footer.Children.Add(cancel);
        }

        footer.Children.Add(_speedText);

        var textColumn = CreateTextColumn();
        textColumn.Children.Add(header);
        textColumn.Children.Add(_progressTrack);
        textColumn.Children.Add(footer);

        // No trailing control is passed, so the row has two columns and no close button while
        // downloading.
        _card.Child = BuildRow(CreateAppLogoIcon(), textColumn, null);
        Attach();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Outside the downloading state every field is null, and the call only stores the fraction.
    /// For example, fraction 0.4567 shows "45.7%", and fraction 1.3 is clamped to 1 and shows
    /// "100.0%".
    /// </summary>
    public void UpdateProgress(double fraction, string speedText)
    {
        // Clamping keeps both the fill width and the percent text inside the track's range, even
        // for out-of-range input.
        var safe = Math.Clamp(fraction, 0, 1);
        _progressFraction = safe;
        UpdateProgressFillWidth();
        if (_percentText is not null)
            _percentText.Text = $"{safe * 100:0.0}%";
        if (_speedText is not null)
            _speedText.Text = speedText;
    }

    /// <summary>进度填充按轨道实测宽度比例定宽。</summary>
    private void UpdateProgressFillWidth()
    {
        if (_progressFill is null)
            return;

        // Bounds.Width is 0 until the track has been arranged, and then the fallback width
        // applies. For example, fraction 0.25 gives 0.25 × 286 = 71.5 before layout; once the
        // track measures 300, SizeChanged sets the fill to 75.
        var trackWidth = _progressTrack?.Bounds.Width ?? 0;
        if (trackWidth <= 0)
            trackWidth = ProgressTrackFallbackWidth;

        _progressFill.Width = _progressFraction * trackWidth;
    }

    private void OnProgressTrackSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateProgressFillWidth();
    }

    private void ClearDownloadProgressState()
    {
        // Unsubscribing before dropping the reference stops a discarded track's resizes from
        // driving the fill sizing of later content.
        if (_progressTrack is not null)
            _progressTrack.SizeChanged -= OnProgressTrackSizeChanged;
        _progressTrack = null;
        _progressFill = null;
        _percentText = null;
        _speedText = null;
        _progressFraction = 0;
    }

    /// <summary>
    /// The onClose callback becomes the action of the "later" button in BuildReadyContent; this
    /// state has no close glyph.
    /// </summary>
    public Task ShowReadyAsync(string version, Action onRestartNow, Action onClose)
    {
        SetCardWidth(ReadyNotificationWidth);
        _cardClickAction = null;
        ClearDownloadProgressState();
        _card.Child = BuildReadyContent(onRestartNow, onClose);
        Attach();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The message is shown as a normal-weight, wrapping title under a warning icon. The site link
    /// appears only when onSite is not null.
    /// </summary>
    public Task ShowFailedAsync(string message, Action? onSite, Action onClose)
    {
        SetCardWidth(NotificationWidth);
        _cardClickAction = null;
        ClearDownloadProgressState();
        var textColumn = CreateTextColumn();
        var titleText = TitleText(message);
        // Weight and wrapping are overridden because the text is a message of arbitrary length
        // rather than a short heading.
        titleText.FontWeight = FontWeight.Normal;
        titleText.TextWrapping = TextWrapping.Wrap;
        textColumn.Children.Add(titleText);
        if (onSite is not null)
            textColumn.Children.Add(LinkText("去官网下载 ›", onSite, "Brush.BrandPrimary"));
        _card.Child = BuildRow(CreateStatusIcon(
                FigmaIconKeys.CommonReport24,
                "Brush.StatusWarning10",
                "Brush.StatusWarning100"),
            textColumn,
            CloseGlyph(onClose));
        Attach();
        return Task.CompletedTask;
    }

    /// <summary>终态安装结果提示。</summary>
    public Task ShowInstallResultAsync(
        string title,
        string description,
        bool success,
        string? primaryActionText,
        Action? primaryAction,
        Action onClose)
    {
        // Install results use the wider card because the description wraps and may carry an action
        // button.
        SetCardWidth(ReadyNotificationWidth);
        _cardClickAction = null;
        ClearDownloadProgressState();
        _card.Child = BuildInstallResultContent(title, description, success, primaryActionText, primaryAction, onClose);
        Attach();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The card object and its last content are kept after dismissal, so a later Show call
    /// re-attaches the same card with new content.
    /// </summary>
    public Task DismissAsync(string reason)
    {
        LogHelper.Quote.LogInfo("UpdateNotification dismiss: " + reason);
        Detach();
        ClearDownloadProgressState();
        return Task.CompletedTask;
    }

    private void Attach()
    {
        // When no overlay layer is found for the owner, the card is not shown and _attached stays
        // false, so the next Show call tries again.
        var layer = OverlayLayer.GetOverlayLayer(_owner);
        if (layer is null)
        {
            LogHelper.Quote.LogWarn("UpdateNotification attach skipped: overlay layer not found");
            return;
        }

        if (!_attached)
        {
            layer.Children.Add(_card);
            _attached = true;
        }

        // The position is re-applied on every call: Canvas right and top offsets keep the card 16
        // from the right edge and 52 from the top of the overlay.
        Canvas.SetRight(_card, RightInset);
        Canvas.SetTop(_card, TopInset);
        LogHelper.Quote.LogInfo($"UpdateNotification attached to overlay (right={RightInset}, top={TopInset})");
    }

    private void Detach()
    {
        // Removal is tried even if the card was never added. _attached is reset either way, so the
        // next Attach adds the card again.
        OverlayLayer.GetOverlayLayer(_owner)?.Children.Remove(_card);
        _attached = false;
    }

    private void OnCardPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses already handled by a child, such as a LinkText, are skipped, so a link press
        // does not also fire the card-wide action.
        if (e.Handled || _cardClickAction is null)
            return;

        e.Handled = true;
        _cardClickAction();
    }

    private static void BindCardChrome(FxBorder card)
    {
        // The listed keys are exactly the tokens that ApplyCardChrome reads.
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
        card.CornerRadius = new CornerRadius(Themes.Doubles[ComponentMetricKeys.RadiusLg]);
        // Horizontal padding uses PaddingLg, and top and bottom use PaddingMd.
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
    /// Lays out the icon, the text column and an optional trailing control in a grid. With a
    /// trailing control the columns are Auto, star, Auto; without one they are Auto, star, so the
    /// text column takes all remaining width.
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

        if (center is Layoutable centerLayout)
            centerLayout.VerticalAlignment = VerticalAlignment.Center;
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
    /// onLater is attached to the outline "later" pill and onRestartNow to the primary restart
    /// pill. The row has no close glyph.
    /// </summary>
    private static Control BuildReadyContent(Action onRestartNow, Action onLater)
    {
        var textColumn = CreateTextColumn();
        // Replaces the GapXs spacing set by CreateTextColumn with the wider GapSm.
        textColumn.SetSpacingMetric(ComponentMetricKeys.GapSm);
        textColumn.Children.Add(ReadyTitleText("期货通新版本已就绪"));

        var description = Sub(ReadyDescriptionText);
        description.TextWrapping = TextWrapping.Wrap;
        textColumn.Children.Add(description);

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
        actions.Children.Add(ActionPill("稍后", GalvaRiaButtonVariant.Outline, ReadyLaterButtonWidth, onLater));
        actions.Children.Add(ActionPill("立即重启", GalvaRiaButtonVariant.Primary, ReadyRestartButtonWidth, onRestartNow));
        textColumn.Children.Add(actions);

        return BuildRow(CreateAppLogoIcon(), textColumn, null);
    }

    private static Control BuildInstallResultContent(
        string title,
        string description,
        bool success,
        string? primaryActionText,
        Action? primaryAction,
        Action onClose)
    {
        var textColumn = CreateTextColumn();
        textColumn.SetSpacingMetric(ComponentMetricKeys.GapSm);
        textColumn.Children.Add(TitleText(title));

        var descriptionView = Sub(description);
        descriptionView.TextWrapping = TextWrapping.Wrap;
        textColumn.Children.Add(descriptionView);

        // The action row appears only when the label is not blank and the action is not null; if
        // either is missing, no button is shown.
        if (!string.IsNullOrWhiteSpace(primaryActionText) && primaryAction is not null)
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
                GalvaRiaButtonVariant.Outline,
                InstallResultActionButtonWidth,
                primaryAction));
            textColumn.Children.Add(actions);
        }

        // A success result gets a checked icon on a success surface; any other result gets the
        // same warning icon that ShowFailedAsync uses.
        Control leading = success
            ? CreateStatusIcon(
                FigmaIconKeys.CommonChecked24,
                "Brush.StatusSuccess10",
                "Brush.StatusSuccess100")
            : CreateStatusIcon(
                FigmaIconKeys.CommonReport24,
                "Brush.StatusWarning10",
                "Brush.StatusWarning100");

        return BuildRow(leading, textColumn, CloseGlyph(onClose));
    }

    private void SetCardWidth(double width)
    {
        _card.Width = width;
    }

    private static FxStackPanel CreateTextColumn()
    {
        var stack = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The default spacing between rows; the ready and install-result builders widen it to
        // GapSm.
        stack.SetSpacingMetric(ComponentMetricKeys.GapXs);
        return stack;
    }

    private static FxTextBlock TitleText(string text) =>
        MakeText(text, FontKeys.Normal, LineHeightKeys.Height20, "Brush.TextPrimary", FontWeight.SemiBold);

    private static FxTextBlock ReadyTitleText(string text) =>
        MakeText(
            text,
            FontKeys.Big,
            LineHeightKeys.Height24,
            "Brush.TextPrimary",
            FontWeight.SemiBold);

    private static FxTextBlock Sub(string text) =>
        MakeText(text, FontKeys.Small, LineHeightKeys.Height18, "Brush.TextSecondary");

    private static FxTextBlock Caption(string text, string brushKey) =>
        MakeText(text, FontKeys.Smaller, LineHeightKeys.Height16, brushKey);

    /// <summary>
    /// The weight is fixed when the block is created. Font size, line height and foreground are
    /// read from theme tokens inside the callback that is bound to those same three keys.
    /// </summary>
    private static FxTextBlock MakeText(
        string text,
        string fontSizeKey,
        string lineHeightKey,
        string brushKey,
        FontWeight weight = FontWeight.Normal)
    {
        var block = new FxTextBlock { Text = text, FontWeight = weight };
        block.BindThemeTokens(() =>
        {
            block.FontSize = Themes.Fonts[fontSizeKey];
            block.LineHeight = Themes.Doubles[lineHeightKey];
            block.Foreground = Themes.Brushes[brushKey];
        }, fontSizeKey, lineHeightKey, brushKey);
        return block;
    }

    /// <summary>
    /// The link marks the press as handled, so the card's own press handler ignores it.
    /// </summary>
    private static FxTextBlock LinkText(string text, Action onClick, string brushKey)
    {
        var block = MakeText(text, FontKeys.Small, LineHeightKeys.Height18, brushKey, FontWeight.Normal);
        block.Cursor = new Cursor(StandardCursorType.Hand);
        block.PointerPressed += (_, e) =>
        {
            e.Handled = true;
            onClick();
        };
        return block;
    }

    /// <summary>
    /// minWidth is a floor rather than a fixed width, so a longer label can widen the pill.
    /// </summary>
    private static Control ActionPill(
        string text,
        GalvaRiaButtonVariant variant,
        double minWidth,
        Action onClick,
        GalvaRiaControlSize size = GalvaRiaControlSize.Medium)
    {
        var btn = new FxButton
        {
            Content = text,
            Variant = variant,
            Size = size,
            MinWidth = minWidth,
            VerticalAlignment = VerticalAlignment.Center
        };
        btn.Click += (_, e) =>
        {
            e.Handled = true;
            onClick();
        };
        return btn;
    }

    /// <summary>
    /// A small text-variant button showing only an icon, 24 by 24. Its Click marks the event
    /// handled and then runs onClose.
    /// </summary>
    private static Control CloseGlyph(Action onClose)
    {
        var btn = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Text,
            Size = GalvaRiaControlSize.Small,
            IconKey = FigmaIconKeys.CommonClose24,
            IconFillColorKey = "Brush.IconSecondary",
            Width = CloseButtonSize,
            Height = CloseButtonSize,
            VerticalAlignment = VerticalAlignment.Top
        };
        btn.Click += (_, e) =>
        {
            e.Handled = true;
            onClose();
        };
        return btn;
    }

    /// <summary>
    /// Centres a 22-unit icon on a 36-unit square surface with RadiusMd corners. The same brush key
    /// is passed for both of the icon's colour arguments.
    /// </summary>
    private static Control CreateStatusIcon(string iconKey, string surfaceBrushKey, string iconBrushKey)
    {
        var icon = new GalvaRiaIcon(iconKey, iconBrushKey, iconBrushKey)
        {
            SizePattern = IconSizePattern.Size24,
            Width = LeadingIconSize,
            Height = LeadingIconSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var border = new FxBorder
        {
            Width = LeadingIconSurfaceSize,
            Height = LeadingIconSurfaceSize,
            Child = icon
        };
        BindBorderChrome(border, surfaceBrushKey, ComponentMetricKeys.RadiusMd);
        return border;
    }

    /// <summary>
    /// Uses the cached bitmap when it loaded; otherwise it falls back to a branded download status
    /// icon of the same 36-unit size.
    /// </summary>
    private static Control CreateAppLogoIcon()
    {
        var bitmap = CachedAppLogoBitmap.Value;
        if (bitmap is null)
            return CreateStatusIcon(
                FigmaIconKeys.CommonDownload24,
                "Brush.SurfaceButtonBrand10",
                "Brush.BrandPrimary");

        Avalonia.Controls.Image image = new Avalonia.Controls.Image()
        {
            Width = LeadingIconSurfaceSize,
            Height = LeadingIconSurfaceSize,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Source = bitmap
        };
        return image;
    }

    private static Bitmap? LoadAppLogoBitmap()
    {
        // The path is built from the application base directory plus the three constants, not from
        // the working directory.
        var logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppLogoDirectoryName, AppLogoImageDirectoryName, AppLogoFileName);
        // A missing file is logged once, and the null result is cached by the Lazy field.
        if (!File.Exists(logoPath))
        {
            LogHelper.Quote.LogWarn("UpdateNotification app logo not found: " + logoPath);
            return null;
        }

        try
        {
            // The using declaration disposes the stream when the method returns, after the Bitmap
            // constructor has run.
            using var stream = File.OpenRead(logoPath);
            return new Bitmap(stream);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn("UpdateNotification app logo load failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The corner radius is applied only when a key is given. When cornerRadiusKey is null, an
    /// empty string takes its place in the bound key list.
    /// </summary>
    private static void BindBorderChrome(FxBorder border, string backgroundBrushKey, string? cornerRadiusKey = null)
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
    /// Trims the input and adds a leading "v" unless one is already there. For example, " 1.2.3 "
    /// gives "v1.2.3", "V2.0" stays "V2.0", and null gives "v".
    /// </summary>
    private static string FormatVersion(string version)
    {
        var v = (version ?? string.Empty).Trim();
        return v.StartsWith('v') || v.StartsWith('V') ? v : "v" + v;
    }

    /// <summary>
    /// Builds the same content as ShowAvailableAsync on a standalone card, with a no-op close
    /// callback. It touches no instance state and attaches nothing.
    /// </summary>
    internal static FxBorder BuildAvailableCardForTest(string version)
    {
        var card = new FxBorder { Width = NotificationWidth, ClipToBounds = false };
        BindCardChrome(card);
        var textColumn = CreateTextColumn();
        textColumn.Children.Add(TitleText("期货通新版本可用"));
        textColumn.Children.Add(Sub("发现 " + FormatVersion(version) + "，点击查看更新内容"));
        card.Child = BuildRow(CreateAppLogoIcon(), textColumn, CloseGlyph(() => { }));
        return card;
    }

    /// <summary>
    /// Missing callbacks are replaced with no-ops, so the buttons can be clicked in tests.
    /// </summary>
    internal static FxBorder BuildReadyCardForTest(Action? onRestartNow = null, Action? onLater = null)
    {
        var card = new FxBorder { Width = ReadyNotificationWidth, ClipToBounds = false };
        BindCardChrome(card);
        card.Child = BuildReadyContent(onRestartNow ?? (() => { }), onLater ?? (() => { }));
        return card;
    }

    internal static FxBorder BuildInstallResultCardForTest(
        string title,
        string description,
        bool success,
        Action? primaryAction = null)
    {
        // The action label is supplied only when an action is given, so tests get the action row
        // exactly when they pass a callback.
        var card = new FxBorder { Width = ReadyNotificationWidth, ClipToBounds = false };
        BindCardChrome(card);
        card.Child = BuildInstallResultContent(
            title,
            description,
            success,
            primaryAction is null ? null : "重新检查",
            primaryAction,
            () => { });
        return card;
    }
}
