/*
 * Implements a modal dialog window with a custom title bar, a configurable footer of action
 * buttons and a dimming backdrop over the application's other windows.
 * ConfigureStandardDialogContent builds the body and footer and registers each footer button with
 * its action. It also links an optional content behavior, whose state changes re-evaluate button
 * text and enablement; a click runs ExecuteFooterActionAsync, which may confirm, restore defaults
 * or close. CreateBackdropLayers gives each visible target window a layer of borderless
 * semi-transparent windows with holes cut where higher windows overlap, and ShowBackdropWindows
 * shows them as an owner chain. Handlers on those anchor windows keep the masks and the dialog
 * position in step, hide everything when an anchor is hidden, and close the dialog when an anchor
 * closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace GalvaRia.UI;

public partial class GalvaRiaModalDialogWindow : GalvaRiaWindow
{
    /// <summary>
    /// Read together with the lifetime's windows by GetShowingModalDialogs; entries count only
    /// while their _isShowingWithBackdrop flag is set.
    /// </summary>
    private static readonly List<GalvaRiaModalDialogWindow> s_showingModalDialogs = new();
    /// <summary>
    /// The visible title strip is 28 units tall inside a 36-unit host; the remaining 8 come from
    /// the host's top padding area, since the strip is bottom-aligned.
    /// </summary>
    private const double ModalTitleBarVisualHeight = 28;
    private const double ModalTitleBarHostHeight = 36;
    /// <summary>
    /// Footer buttons use the large gap metric as left and right padding, with no vertical padding.
    /// </summary>
    private static readonly string ModalFooterButtonHorizontalPaddingKey = ComponentMetricKeys.GapLg;
    private const string ModalFooterButtonHeightKey = "Component.button.medium.Height";
    /// <summary>
    /// Opacity applied to the black mask of every backdrop window, so the windows beneath stay 70%
    /// visible.
    /// </summary>
    private const double ModalBackdropOpacity = 0.3;
    private static long s_modalShowSequenceSeed;

    private TextBlock? _modalTitleText;
    private Button? _modalCloseButton;
    /// <summary>
    /// The last backdrop window created across all layers, which is the top of the owner chain; on
    /// macOS the dialog itself is attached as its child.
    /// </summary>
    private Window? _primaryBackdropWindow;
    /// <summary>
    /// Window the dialog is centered on; its move, resize and close events are tracked until
    /// CloseBackdropWindows detaches them.
    /// </summary>
    private Window? _dialogAnchor;
    /// <summary>
    /// Optional content behavior consulted for confirm, restore-defaults and enablement; set to
    /// null when the dialog closes, which ExecuteFooterActionAsync uses to detect a close during an
    /// await.
    /// </summary>
    private CalreVioModalDialogContent? _dialogContentBehavior;
    private bool _isShowingWithBackdrop;
    /// <summary>
    /// Sort key used by GetShowingModalDialogs; a higher value places the dialog later in the
    /// stack, and the last one is treated as the top dialog.
    /// </summary>
    private long _modalShowSequence;
    /// <summary>
    /// One layer per backdrop target, ordered bottom to top; each later layer's anchor counts as a
    /// higher window for every earlier layer's cut-outs.
    /// </summary>
    private readonly List<BackdropLayer> _backdropLayers = new();
    /// <summary>
    /// Every button built for the current footer paired with its action, so
    /// RefreshDialogFooterState can re-evaluate text and enablement; cleared when a footer is
    /// rebuilt or the dialog closes.
    /// </summary>
    private readonly List<(FxButton Button, GalvaRiaModalDialogActionConfig Action)> _dialogFooterButtons = new();

    public GalvaRiaModalDialogWindow(
        string title,
        Control content,
        double width = 500,
        double height = 300,
        bool canResize = false,
        GalvaRiaWindowCloseMode closeMode = GalvaRiaWindowCloseMode.Dispose,
        Control? footer = null,
        bool showTitleBar = true)
        : base(title, content, width, height, canResize, closeMode, false, showTitleBar, footer)
    {
        // Modal dialogs default to a left-aligned title with only a close button; minimize and
        // maximize are hidden.
        TitleAlignment = GalvaRiaWindowTitleAlignment.Left;
        TitleBarBottomBorderThickness = 0;
        ShowMinimizeButton = false;
        ShowMaximizeButton = false;
        SetWindowBackgroundKey("Brush.SurfaceTertiary");
        SetWindowShadowMetrics(
            "ShadowLgColor",
            ComponentMetricKeys.ShadowLgOffsetY,
            ComponentMetricKeys.ShadowLgBlur);
    }

    protected override bool AlwaysUseCustomTitleBar => true;

    protected override bool IsModalLayoutDiagnosticsTarget => true;

    /// <summary>
    /// Without a title bar, the chrome host is transparent so only the dialog content and its own
    /// background show.
    /// </summary>
    protected override bool UseTransparentChromeHost => !ShowTitleBar;

    protected override double GetTitleBarHeight()
    {
        return ModalTitleBarHostHeight;
    }

    protected virtual string GetModalTitleFontSizeKey()
    {
        return FontKeys.Normal;
    }

    protected virtual string GetFooterActionFontSizeKey(GalvaRiaModalDialogActionConfig action)
    {
        return FontKeys.Normal;
    }

    protected virtual string? GetFooterActionForegroundBrushKey(GalvaRiaModalDialogActionConfig action)
    {
        return null;
    }

    protected override string GetTitleBarHorizontalPaddingMetricKey()
    {
        return ComponentMetricKeys.PaddingSm;
    }

    protected virtual double GetTitleBarVisualHeight()
    {
        return ModalTitleBarVisualHeight;
    }

    protected virtual FontWeight GetTitleBarFontWeight()
    {
        return FontWeight.Normal;
    }

    protected virtual string GetChromeBackgroundKey()
    {
        return "Brush.SurfaceTertiary";
    }

    /// <summary>
    /// Subclasses returning true dim only the owner window instead of every visible application
    /// window.
    /// </summary>
    protected virtual bool UseOwnerOnlyBackdrop => false;

    protected override CornerRadius GetWindowCornerRadius()
    {
        return new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusMd));
    }

    /// <summary>
    /// Re-syncs every showing dialog in show order; only the last one gets isTopDialog true, so
    /// only the newest dialog may be activated. Does nothing outside the classic desktop lifetime.
    /// </summary>
    internal static void SyncAllShowingModalDialogs()
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return;
        }

        var dialogs = GetShowingModalDialogs(lifetime);
        for (var index = 0; index < dialogs.Length; index++)
        {
            dialogs[index].SyncModalWindowStateWithBackdropAnchors(index == dialogs.Length - 1);
        }
    }

    /// <summary>
    /// Flattens all layers' backdrop windows in layer order, for inspection.
    /// </summary>
    internal Window[] GetBackdropWindowsForTest()
    {
        return _backdropLayers.SelectMany(layer => layer.Windows).ToArray();
    }

    internal Window[] GetBackdropAnchorsForTest()
    {
        // Returns one anchor per layer, bottom to top.
        return _backdropLayers.Select(layer => layer.Anchor).ToArray();
    }

    internal void SyncModalWindowStateForTest(bool isTopDialog = true)
    {
        SyncModalWindowStateWithBackdropAnchors(isTopDialog);
    }

    /// <summary>
    /// Delegates to ShowModalDialogAsync, which controls showing, backdrop creation and completion
    /// of the task.
    /// </summary>
    public Task ShowDialog(Window? owner)
    {
        return ShowModalDialogAsync(owner);
    }

    public Task<TResult?> ShowDialog<TResult>(Window? owner)
    {
        return ShowModalDialogAsync<TResult>(owner);
    }

    /// <summary>
    /// Replaces the window content with a padded body plus an optional footer. It may be called
    /// again: the previous behavior's handler is detached first, and Loaded and Closed are removed
    /// before being added, so repeated calls leave a single subscription each.
    /// </summary>
    public void ConfigureStandardDialogContent(
        Control content,
        GalvaRiaModalDialogFooterConfig footerConfig,
        CalreVioModalDialogContent? contentBehavior = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(footerConfig);

        if (_dialogContentBehavior is not null)
        {
            _dialogContentBehavior.DialogStateChanged -= OnDialogContentStateChanged;
        }

        // An explicit behavior wins; otherwise the content itself is used if it implements the
        // behavior type, and null means footer actions fall back to their own callbacks and
        // defaults.
        _dialogContentBehavior = contentBehavior ?? content as CalreVioModalDialogContent;
        if (_dialogContentBehavior is not null)
        {
            _dialogContentBehavior.DialogStateChanged += OnDialogContentStateChanged;
        }

        WindowContent = BuildStandardDialogShell(content, footerConfig);
        Loaded -= OnStandardDialogLoaded;
        Loaded += OnStandardDialogLoaded;
        Closed -= OnStandardDialogClosed;
        Closed += OnStandardDialogClosed;
        // Sets initial button enablement and text right away, before the window has loaded.
        RefreshDialogFooterState();
    }

    /// <summary>
    /// Builds a three-column title row with the bound title text and a close button in the right
    /// column. The row sits in a bottom-aligned strip of GetTitleBarVisualHeight inside a host of
    /// GetTitleBarHeight, and the host has medium padding on every side except the bottom.
    /// </summary>
    protected override Control BuildTitleBar()
    {
        var titleGrid = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        var titleText = new FxTextBlock
        {
            FontWeight = GetTitleBarFontWeight(),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = false
        };
        titleText.SetForegroundKey("Brush.TextPrimary");
        titleText.SetFontSizeKey(GetModalTitleFontSizeKey());
        // Binding to this window's Title keeps the text current when the title changes after
        // construction.
        titleText.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(Title)) { Source = this });
        _modalTitleText = titleText;

        _modalCloseButton = CreateModalCloseButton();
        _modalCloseButton.Click += (_, _) => Close();
        // Places the title text now that both title text and close button exist; earlier calls
        // from the base class find _modalTitleText null and return.
        ApplyModalTitleAlignment();
        Grid.SetColumn(_modalCloseButton, 2);

        titleGrid.Children.Add(titleText);
        titleGrid.Children.Add(_modalCloseButton);

        var contentPadding = GetTitleBarHorizontalPaddingMetricKey();
        var titleBarContent = new FxBorder
        {
            Height = GetTitleBarVisualHeight(),
            BorderThickness = new Thickness(0),
            Child = titleGrid,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        titleBarContent.SetBackgroundKey(GetChromeBackgroundKey());
        titleBarContent.SetPaddingMetrics(
            contentPadding,
            contentPadding,
            contentPadding,
            contentPadding);

        var titleBarHost = new FxBorder
        {
            Height = GetTitleBarHeight(),
            BorderThickness = new Thickness(0),
            Child = titleBarContent
        };
        titleBarHost.SetPaddingMetrics(
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingNone);

        return titleBarHost;
    }

    /// <summary>
    /// Mirrors the base ShowCloseButton setting onto the custom close button, which the base class
    /// does not manage.
    /// </summary>
    protected override void UpdateCaptionButtonVisibility()
    {
        base.UpdateCaptionButtonVisibility();
        if (_modalCloseButton is not null)
        {
            _modalCloseButton.IsVisible = ShowCloseButton;
        }
    }

    protected override void UpdateTitleAlignment()
    {
        base.UpdateTitleAlignment();
        ApplyModalTitleAlignment();
    }

    /// <summary>
    /// Left alignment keeps the title in the first column only. Center or right alignment spans all
    /// three columns with 32-unit side margins, so the text is placed relative to the whole bar
    /// while keeping clear of the close button.
    /// </summary>
    private void ApplyModalTitleAlignment()
    {
        if (_modalTitleText is null)
        {
            return;
        }

        _modalTitleText.TextAlignment = TitleAlignment switch
        {
            GalvaRiaWindowTitleAlignment.Left => TextAlignment.Left,
            GalvaRiaWindowTitleAlignment.Right => TextAlignment.Right,
            _ => TextAlignment.Center
        };
        _modalTitleText.HorizontalAlignment = TitleAlignment switch
        {
            GalvaRiaWindowTitleAlignment.Left => HorizontalAlignment.Left,
            GalvaRiaWindowTitleAlignment.Right => HorizontalAlignment.Right,
            _ => HorizontalAlignment.Center
        };
        if (TitleAlignment == GalvaRiaWindowTitleAlignment.Left)
        {
            Grid.SetColumn(_modalTitleText, 0);
            Grid.SetColumnSpan(_modalTitleText, 1);
            _modalTitleText.Margin = new Thickness(0);
            return;
        }

        Grid.SetColumn(_modalTitleText, 0);
        Grid.SetColumnSpan(_modalTitleText, 3);
        _modalTitleText.Margin = new Thickness(32, 0, 32, 0);
    }

    /// <summary>
    /// Sizes the button and its icon from the bordered-icon theme metrics; the background switches
    /// to the hover brush on pointer enter and back to transparent on exit.
    /// </summary>
    private static Button CreateModalCloseButton()
    {
        var buttonSize = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey("avalonia.media.icon.bordered", nameof(IconBorder.Width)));
        var iconSize = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey("avalonia.media.icon.bordered", nameof(IconBorder.IconSize)));
        var closeButton = new Button
        {
            Width = buttonSize,
            Height = buttonSize,
            MinWidth = buttonSize,
            MinHeight = buttonSize,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Content = new GalvaRiaIcon(FigmaIconKeys.CommonClose24, "Brush.IconSecondary", "Brush.IconSecondary")
            {
                Width = iconSize,
                Height = iconSize,
                IsHitTestVisible = false,
                SizePattern = IconSizePattern.Control
            }
        };
        closeButton.SetBackgroundKey("Brush.Transparent");
        closeButton.PointerEntered += (_, _) => closeButton.SetBackgroundKey("Brush.SurfaceHover");
        closeButton.PointerExited += (_, _) =>
        {
            // The local value set on hover is cleared before the transparent key is reapplied, so
            // the hover brush does not remain.
            closeButton.ClearValue(TemplatedControl.BackgroundProperty);
            closeButton.SetBackgroundKey("Brush.Transparent");
        };
        return closeButton;
    }

    /// <summary>
    /// Lets the content behavior run its opening logic, then refreshes the footer, since the
    /// behavior's state may have changed.
    /// </summary>
    private void OnStandardDialogLoaded(object? sender, RoutedEventArgs e)
    {
        _dialogContentBehavior?.OnDialogOpened();
        RefreshDialogFooterState();
    }

    /// <summary>
    /// Detaches every handler ConfigureStandardDialogContent attached and drops the behavior and
    /// button list, so a later refresh or a completed await sees no content and no buttons.
    /// </summary>
    private void OnStandardDialogClosed(object? sender, EventArgs e)
    {
        if (_dialogContentBehavior is not null)
        {
            _dialogContentBehavior.DialogStateChanged -= OnDialogContentStateChanged;
        }

        Loaded -= OnStandardDialogLoaded;
        Closed -= OnStandardDialogClosed;
        _dialogContentBehavior = null;
        _dialogFooterButtons.Clear();
    }

    private void OnDialogContentStateChanged()
    {
        RefreshDialogFooterState();
    }

    /// <summary>
    /// Without a footer the content fills a border with medium padding; with one, a two-row grid
    /// gives the content the remaining height and the footer its natural height, with medium row
    /// spacing between them.
    /// </summary>
    private Control BuildStandardDialogShell(Control content, GalvaRiaModalDialogFooterConfig footerConfig)
    {
        if (!footerConfig.ShowFooter)
        {
            var contentWithoutFooter = new FxBorder
            {
                Child = content,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            contentWithoutFooter.SetPaddingMetrics(
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingMd);

            return contentWithoutFooter;
        }

        var footer = BuildStandardDialogFooter(footerConfig);
        var root = new FxGrid
        {
            RowDefinitions = new RowDefinitions("*,Auto")
        };
        root.SetRowSpacingMetric(ComponentMetricKeys.PaddingMd);
        Grid.SetRow(content, 0);
        Grid.SetRow(footer, 1);
        root.Children.Add(content);
        root.Children.Add(footer);

        var shell = new FxBorder
        {
            Child = root,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        shell.SetPaddingMetrics(
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd);

        return shell;
    }

    /// <summary>
    /// Clears the registered buttons first because BuildFooterActionHost registers each button it
    /// creates. The FilledBar style adds the chrome background and an optional fixed height; a null
    /// height becomes NaN, meaning automatic size.
    /// </summary>
    private Control BuildStandardDialogFooter(GalvaRiaModalDialogFooterConfig footerConfig)
    {
        _dialogFooterButtons.Clear();
        var footerHost = BuildFooterActionHost(footerConfig);
        var footerInset = new FxBorder
        {
            Child = footerHost,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        footerInset.SetPaddingMetrics(
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm);

        if (footerConfig.Style == GalvaRiaModalDialogFooterStyle.FilledBar)
        {
            var footerBar = new FxBorder
            {
                Child = footerInset,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Height = footerConfig.Height ?? double.NaN
            };
            footerBar.SetBackgroundKey(GetChromeBackgroundKey());

            return footerBar;
        }

        return footerInset;
    }

    /// <summary>
    /// When there are no leading actions, no footer text and no leading content, only trailing
    /// buttons are shown, right-aligned, or a single stretching action fills the whole width.
    /// Otherwise a three-column row puts the leading element in column 0, the trailing buttons in
    /// column 2, and leaves the star column between them empty to push the two apart.
    /// </summary>
    private Control BuildFooterActionHost(GalvaRiaModalDialogFooterConfig footerConfig)
    {
        var leadingActions = footerConfig.Actions.Where(action => action.AlignLeading).ToList();
        var trailingActions = footerConfig.Actions.Where(action => !action.AlignLeading).ToList();
        var hasLeadingContent = footerConfig.LeadingContent is not null;
        var hasFooterText = !string.IsNullOrWhiteSpace(footerConfig.FooterText);

        if (leadingActions.Count == 0 && !hasFooterText && !hasLeadingContent)
        {
            if (trailingActions.Count == 1 && trailingActions[0].Stretch)
            {
                var stretchButton = CreateFooterActionButton(trailingActions[0], footerConfig);
                _dialogFooterButtons.Add((stretchButton, trailingActions[0]));
                stretchButton.HorizontalAlignment = HorizontalAlignment.Stretch;
                return WrapFooterInsetIfNeeded(stretchButton, footerConfig.UseInsetPadding);
            }

            return WrapFooterInsetIfNeeded(
                CreateFooterActionPanel(trailingActions, footerConfig, HorizontalAlignment.Right),
                footerConfig.UseInsetPadding);
        }

        var footerRow = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            VerticalAlignment = VerticalAlignment.Center
        };

        // Leading content takes precedence over footer text, which takes precedence over leading
        // actions; when either of the first two exists, leading actions get no buttons and are not
        // registered.
        Control leadingHost = hasLeadingContent
            ? footerConfig.LeadingContent!
            : hasFooterText
                ? CreateFooterTextBlock(footerConfig)
            : CreateFooterActionPanel(leadingActions, footerConfig, HorizontalAlignment.Left);
        leadingHost = WrapFooterInsetIfNeeded(leadingHost, footerConfig.UseInsetPadding);
        if (footerConfig.MinimumLeadingContentWidth is { } minLeadingWidth)
        {
            leadingHost.MinWidth = minLeadingWidth;
        }

        // Spacing size maps Small to the small margin, Large and ExtraLarge to the large margin,
        // and anything else to the medium margin; a null size leaves the grid's column spacing
        // unchanged.
        if (footerConfig.ContentSpacingSize is { } spacingSize)
        {
            footerRow.SetColumnSpacingMetric(spacingSize switch
            {
                GalvaRiaControlSize.Small => ComponentMetricKeys.MarginSm,
                GalvaRiaControlSize.Large or GalvaRiaControlSize.ExtraLarge => ComponentMetricKeys.MarginLg,
                _ => ComponentMetricKeys.MarginMd
            });
        }

        Grid.SetColumn(leadingHost, 0);
        footerRow.Children.Add(leadingHost);

        var trailingHost = WrapFooterInsetIfNeeded(
            CreateFooterActionPanel(trailingActions, footerConfig, HorizontalAlignment.Right),
            footerConfig.UseInsetPadding);
        Grid.SetColumn(trailingHost, 2);
        footerRow.Children.Add(trailingHost);

        return footerRow;
    }

    /// <summary>
    /// Lays out the given actions left to right with medium spacing and registers each new button
    /// in _dialogFooterButtons.
    /// </summary>
    private FxStackPanel CreateFooterActionPanel(
        IReadOnlyList<GalvaRiaModalDialogActionConfig> actions,
        GalvaRiaModalDialogFooterConfig footerConfig,
        HorizontalAlignment alignment)
    {
        var panel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = alignment,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.SetSpacingMetric(ComponentMetricKeys.MarginMd);

        foreach (var action in actions)
        {
            var button = CreateFooterActionButton(action, footerConfig);
            _dialogFooterButtons.Add((button, action));
            panel.Children.Add(button);
        }

        return panel;
    }

    /// <summary>
    /// Wrapping text with an 18-unit line height; brush and font size come from the footer
    /// configuration.
    /// </summary>
    private static Control CreateFooterTextBlock(GalvaRiaModalDialogFooterConfig footerConfig)
    {
        var textBlock = new FxTextBlock
        {
            Text = footerConfig.FooterText ?? string.Empty,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        textBlock.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height18));
        textBlock.SetForegroundKey(footerConfig.FooterTextBrushKey);
        textBlock.SetFontSizeKey(footerConfig.FooterTextFontSizeKey);
        return textBlock;
    }

    /// <summary>
    /// With inset padding enabled, adds small padding on all four sides; otherwise returns the
    /// content unchanged.
    /// </summary>
    private static Control WrapFooterInsetIfNeeded(Control content, bool useInsetPadding)
    {
        if (!useInsetPadding)
        {
            return content;
        }

        var inset = new FxBorder
        {
            Child = content,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        inset.SetPaddingMetrics(
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm);

        return inset;
    }

    /// <summary>
    /// Builds one footer button. Width rules apply in order: MinWidth, then FixedWidth, then
    /// Stretch resets Width to NaN, so a stretching action ignores a fixed width. For example,
    /// FixedWidth 120 with Stretch true ends with automatic width and stretch alignment.
    /// </summary>
    private FxButton CreateFooterActionButton(
        GalvaRiaModalDialogActionConfig action,
        GalvaRiaModalDialogFooterConfig footerConfig)
    {
        // A configured button height overrides the medium button height metric.
        var buttonHeight = footerConfig.ButtonHeight
            ?? ThemeMetricExtension.EvaluateMetricExpression(ModalFooterButtonHeightKey);
        var button = new FxButton
        {
            Content = action.Text,
            Variant = action.Variant,
            Size = footerConfig.ButtonSize,
            HorizontalAlignment = action.Stretch ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Height = buttonHeight,
            MinHeight = buttonHeight,
            Cursor = new Cursor(StandardCursorType.Hand),
            FontWeight = footerConfig.ButtonFontWeight
        };
        // A leading secondary text action renders like a link: no padding, left-aligned text and
        // no minimum width.
        if (action.AlignLeading && action.Variant == GalvaRiaButtonVariant.TextSecondary)
        {
            button.SetPaddingMetrics(
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingNone);
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.MinWidth = 0;
        }
        else
        {
            button.SetPaddingMetrics(
                ModalFooterButtonHorizontalPaddingKey,
                ComponentMetricKeys.PaddingNone,
                ModalFooterButtonHorizontalPaddingKey,
                ComponentMetricKeys.PaddingNone);
        }
        button.CornerRadius = new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm));
        button.SetFontSizeKey(GetFooterActionFontSizeKey(action));
        // Variant brushes are bound before the subclass foreground hook, so a non-blank key from
        // GetFooterActionForegroundBrushKey replaces the variant's normal foreground.
        ApplyFooterButtonVariantOverrides(button, action.Variant);
        var foregroundBrushKey = GetFooterActionForegroundBrushKey(action);
        if (!string.IsNullOrWhiteSpace(foregroundBrushKey))
        {
            button.Bind(FxButton.NormalForegroundProperty, new DynamicResourceExtension(foregroundBrushKey));
        }
        if (action.MinWidth is not null)
        {
            button.MinWidth = action.MinWidth.Value;
        }
        if (action.FixedWidth is not null)
        {
            button.Width = action.FixedWidth.Value;
        }
        button.IsDefault = action.IsDefault;
        if (action.Stretch)
        {
            button.Width = double.NaN;
        }
        // The handler is async void in effect; outcomes are handled inside
        // ExecuteFooterActionAsync.
        button.Click += async (_, _) => await ExecuteFooterActionAsync(action);

        return button;
    }

    /// <summary>
    /// Binds theme brushes for the Primary, Secondary and TextSecondary variants; any other variant
    /// keeps the button's own styling.
    /// </summary>
    private static void ApplyFooterButtonVariantOverrides(FxButton button, GalvaRiaButtonVariant variant)
    {
        switch (variant)
        {
            case GalvaRiaButtonVariant.Primary:
                button.UseHoverOverlay = true;
                button.Bind(FxButton.NormalBackgroundProperty, new DynamicResourceExtension("Brush.SurfaceButtonBrand"));
                button.Bind(FxButton.PressedBackgroundProperty, new DynamicResourceExtension("Brush.SurfaceButtonBrandActive"));
                button.Bind(FxButton.HoverBackgroundProperty, new DynamicResourceExtension("Brush.Interactive.HoverSurface"));
                button.Bind(FxButton.NormalBorderBrushProperty, new DynamicResourceExtension("Brush.SurfaceButtonBrand"));
                button.Bind(FxButton.PressedBorderBrushProperty, new DynamicResourceExtension("Brush.SurfaceButtonBrandActive"));
                button.Bind(FxButton.NormalForegroundProperty, new DynamicResourceExtension("Brush.TextOnColor"));
                button.Bind(FxButton.HoverForegroundProperty, new DynamicResourceExtension("Brush.TextOnColor"));
                break;
            case GalvaRiaButtonVariant.Secondary:
                button.UseHoverOverlay = true;
                button.Bind(FxButton.NormalBackgroundProperty, new DynamicResourceExtension("Brush.SurfaceButtonBase"));
                button.Bind(FxButton.PressedBackgroundProperty, new DynamicResourceExtension("Brush.Interactive.PressedSurface"));
                button.Bind(FxButton.HoverBackgroundProperty, new DynamicResourceExtension("Brush.Interactive.HoverSurface"));
                button.Bind(FxButton.NormalForegroundProperty, new DynamicResourceExtension("Brush.TextPrimary"));
                button.Bind(FxButton.HoverForegroundProperty, new DynamicResourceExtension("Brush.TextPrimary"));
                break;
            case GalvaRiaButtonVariant.TextSecondary:
                button.Bind(FxButton.NormalForegroundProperty, new DynamicResourceExtension("Brush.TextSecondary"));
                button.Bind(FxButton.HoverForegroundProperty, new DynamicResourceExtension("Brush.TextHover"));
                break;
        }
    }

    /// <summary>
    /// Runs a footer action and decides whether to close. Cancel closes; RestoreDefaults asks the
    /// content to restore and stays open; Confirm and Custom await work that may close the window
    /// meanwhile. The content is captured before any await, so a null _dialogContentBehavior
    /// afterwards means the Closed handler ran, and the method returns without touching the footer
    /// or calling Close again.
    /// </summary>
    private async Task ExecuteFooterActionAsync(GalvaRiaModalDialogActionConfig action)
    {
        var closeDialog = false;
        var actionContent = _dialogContentBehavior;

        switch (action.Behavior)
        {
            case GalvaRiaModalDialogActionBehavior.Cancel:
                closeDialog = true;
                break;
            case GalvaRiaModalDialogActionBehavior.RestoreDefaults:
                actionContent?.RestoreDefaults();
                break;
            case GalvaRiaModalDialogActionBehavior.Confirm:
                if (actionContent is null)
                {
                    // Without content behavior, the action's own callback confirms, as for Custom.
                    closeDialog = action.ExecuteAsync is null
                        || await action.ExecuteAsync(actionContent) && action.AutoClose;
                    break;
                }

                var confirmed = await actionContent.ConfirmAsync();
                if (_dialogContentBehavior is null)
                {
                    return;
                }

                // A successful confirm closes only when the content also asks for closing on
                // success.
                closeDialog = confirmed && actionContent.CloseOnConfirmSuccess;
                break;
            case GalvaRiaModalDialogActionBehavior.Custom:
                if (action.ExecuteAsync is not null)
                {
                    // Custom actions without a callback do nothing but refresh the footer.
                    closeDialog = await action.ExecuteAsync(actionContent) && action.AutoClose;
                    if (actionContent is not null && _dialogContentBehavior is null)
                    {
                        return;
                    }
                }

                break;
        }

        // Refreshes before closing so text and enablement reflect state changes made by the
        // action.
        RefreshDialogFooterState();
        if (closeDialog)
        {
            Close();
        }
    }

    /// <summary>
    /// For each registered button, sets enablement and replaces the content with the TextProvider
    /// result when one exists and returns non-null, else the static text.
    /// </summary>
    private void RefreshDialogFooterState()
    {
        foreach (var (button, action) in _dialogFooterButtons)
        {
            button.IsEnabled = ResolveFooterActionEnabled(action);
            button.Content = action.TextProvider?.Invoke(_dialogContentBehavior) ?? action.Text;
        }
    }

    /// <summary>
    /// An action's own CanExecute wins. Otherwise Confirm is enabled unless the content reports it
    /// cannot confirm, RestoreDefaults is enabled only with content that allows it, and every other
    /// behavior is enabled.
    /// </summary>
    private bool ResolveFooterActionEnabled(GalvaRiaModalDialogActionConfig action)
    {
        if (action.CanExecute is not null)
        {
            return action.CanExecute(_dialogContentBehavior);
        }

        return action.Behavior switch
        {
            GalvaRiaModalDialogActionBehavior.Confirm => _dialogContentBehavior?.CanConfirm ?? true,
            GalvaRiaModalDialogActionBehavior.RestoreDefaults => _dialogContentBehavior?.CanRestoreDefaults ?? false,
            _ => true
        };
    }

    /// <summary>
    /// Creates one layer per target, bottom to top, and hooks each anchor's move, resize, property,
    /// close and activation events. The main window's layer is split into two regions; any other
    /// anchor gets one full-size window with 8-unit corners. The final Last() requires that at
    /// least one layer produced a backdrop window.
    /// </summary>
    private void CreateBackdropLayers(Window owner)
    {
        var mainWindow = GetMainWindow();
        var targets = UseOwnerOnlyBackdrop
            ? new Window[] { owner }
            : GetBackdropTargets(owner, mainWindow);
        for (var index = 0; index < targets.Count; index++)
        {
            var anchor = targets[index];
            // Targets after this index lie above this anchor, so their overlap is cut out of this
            // layer's mask and they are not dimmed.
            var higherTargets = targets.Skip(index + 1).ToArray();
            var layer = new BackdropLayer(anchor);
            anchor.PositionChanged += OnBackdropAnchorPositionChanged;
            anchor.Resized += OnBackdropAnchorResized;
            anchor.PropertyChanged += OnBackdropAnchorPropertyChanged;
            anchor.Closed += OnBackdropAnchorClosed;
            anchor.Activated += OnModalWindowActivationChanged;
            anchor.Deactivated += OnModalWindowActivationChanged;

            if (ReferenceEquals(anchor, mainWindow))
            {
                AddMainWindowBackdropRegions(layer, higherTargets);
            }
            else
            {
                layer.Windows.Add(CreateBackdropWindow(
                    anchor,
                    0,
                    0,
                    anchor.Bounds.Width,
                    anchor.Bounds.Height,
                    new CornerRadius(8),
                    higherTargets));
            }

            _backdropLayers.Add(layer);
        }

        _primaryBackdropWindow = _backdropLayers.SelectMany(layer => layer.Windows).Last();
    }

    /// <summary>
    /// Collects the visible main window, visible dialog windows, the owner chain, detached modeless
    /// windows and floating windows together with their chains. The set drops duplicates, and the
    /// list is then ordered with Window.SortWindowsByZOrder.
    /// </summary>
    private static IReadOnlyList<Window> GetBackdropTargets(Window owner, Window? mainWindow)
    {
        var targets = new List<Window>();
        var targetSet = new HashSet<Window>();
        AddVisibleTarget(targets, targetSet, mainWindow);
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            foreach (var window in lifetime.Windows)
            {
                if (window.IsDialog)
                {
                    AddVisibleTarget(targets, targetSet, window);
                }
            }
        }

        AddVisibleWindowChain(targets, targetSet, owner);
        foreach (var window in GalvaRiaWindow.GetVisibleDetachedModelessWindows())
        {
            AddVisibleWindowChain(targets, targetSet, window);
        }
        foreach (var window in GalvaRiaFloatingWindowRegistry.GetVisibleWindows())
        {
            AddVisibleWindowChain(targets, targetSet, window);
        }
        var sortedTargets = targets.ToArray();
        Window.SortWindowsByZOrder(sortedTargets);
        return sortedTargets;
    }

    /// <summary>
    /// Walks from a window toward its anchor or owner, adding each visible window. It stops at
    /// null, at an invisible window, or at one already added, which also ends any loop in the
    /// chain.
    /// </summary>
    private static void AddVisibleWindowChain(
        List<Window> targets,
        HashSet<Window> targetSet,
        Window? window)
    {
        while (window is not null && window.IsVisible && targetSet.Add(window))
        {
            targets.Add(window);
            // GalvaRiaWindow's floating anchor takes precedence over the plain Owner when both
            // exist.
            window = (window as GalvaRiaWindow)?.GetFloatingModelessAnchorWindow() ??
                window.Owner as Window;
        }
    }

    private static void AddVisibleTarget(List<Window> targets, HashSet<Window> targetSet, Window? window)
    {
        if (window?.IsVisible == true && targetSet.Add(window))
        {
            targets.Add(window);
        }
    }

    /// <summary>
    /// Splits the main window's backdrop at 37 units: a top strip with rounded top corners and a
    /// body with rounded bottom corners. For an 800x600 window, the strip is 800x37 at (0,0) and
    /// the body is 800x563 at (0,37); the body height is clamped at 0 for windows shorter than 37.
    /// </summary>
    private void AddMainWindowBackdropRegions(BackdropLayer layer, IReadOnlyList<Window> higherTargets)
    {
        var anchor = layer.Anchor;
        const double anchorTopCornerRadius = 8;
        layer.Windows.Add(CreateBackdropWindow(
            anchor,
            0,
            0,
            anchor.Bounds.Width,
            37,
            new CornerRadius(anchorTopCornerRadius, anchorTopCornerRadius, 0, 0),
            higherTargets));
        layer.Windows.Add(CreateBackdropWindow(
            anchor,
            0,
            37,
            anchor.Bounds.Width,
            Math.Max(0, anchor.Bounds.Height - 37),
            new CornerRadius(0, 0, anchorTopCornerRadius, anchorTopCornerRadius),
            higherTargets));
    }

    /// <summary>
    /// Creates a non-activating, borderless, transparent window showing the mask. It is topmost
    /// except on macOS, where ShowBackdropWindows attaches it as a child window instead. Its
    /// geometry is stored in Tag so later refreshes can rebuild position, size and mask from it.
    /// </summary>
    private Window CreateBackdropWindow(
        Window anchor,
        double offsetX,
        double offsetY,
        double width,
        double height,
        CornerRadius cornerRadius,
        IReadOnlyList<Window> higherTargets)
    {
        var exclusionShapes = BuildBackdropExclusionShapes(anchor, offsetX, offsetY, width, height, higherTargets);
        var content = CreateBackdropMask(width, height, cornerRadius, exclusionShapes);
        var window = new GalvaRiaModalBackdropWindow
        {
            Background = Brushes.Transparent,
            TransparencyBackgroundFallback = Brushes.Transparent,
            CanResize = false,
            Topmost = !OperatingSystem.IsMacOS(),
            Focusable = false,
            ShowActivated = false,
            ShowInTaskbar = false,
            WindowDecorations = WindowDecorations.None,
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
            WindowStartupLocation = WindowStartupLocation.Manual,
            Content = content,
            Tag = new BackdropBounds(offsetX, offsetY, width, height, cornerRadius, exclusionShapes)
        };
        window.Activated += OnBackdropWindowActivated;
        ApplyBackdropBounds(anchor, window);
        return window;
    }

    /// <summary>
    /// Without cut-outs, a rounded black border at 30% opacity covers the region. With cut-outs, an
    /// even-odd geometry combines the outer rectangle with each exclusion rectangle, so the areas
    /// covered by higher windows become holes.
    /// </summary>
    private static Control CreateBackdropMask(
        double width,
        double height,
        CornerRadius cornerRadius,
        IReadOnlyList<BackdropExclusionShape> exclusionShapes)
    {
        if (exclusionShapes.Count == 0)
        {
            var fullRegionMask = new Border
            {
                CornerRadius = cornerRadius,
                ClipToBounds = true,
                Opacity = ModalBackdropOpacity
            };
            fullRegionMask.SetBackgroundKey("Brush.Black1");
            return fullRegionMask;
        }

        var geometry = new GeometryGroup
        {
            FillRule = FillRule.EvenOdd
        };
        geometry.Children.Add(CreateRoundedRectGeometry(new Rect(0, 0, width, height), cornerRadius));
        foreach (var shape in exclusionShapes)
        {
            geometry.Children.Add(CreateRoundedRectGeometry(shape.Rect, shape.CornerRadius));
        }

        var mask = new Path
        {
            Width = width,
            Height = height,
            Data = geometry,
            Opacity = ModalBackdropOpacity
        };
        mask.BindFillBrush("Brush.Black1");
        return mask;
    }

    /// <summary>
    /// Builds a rounded-rectangle path from straight edges and quadratic corner curves. Invariant
    /// culture keeps '.' as the decimal separator for Geometry.Parse. For Rect(0,0,100,50) with
    /// radius 8 the path starts "M 8,0 L 92,0 Q 100,0 100,8".
    /// </summary>
    private static Geometry CreateRoundedRectGeometry(Rect rect, CornerRadius radius)
    {
        string F(double value) => value.ToString(CultureInfo.InvariantCulture);

        return Geometry.Parse(
            $"M {F(rect.X + radius.TopLeft)},{F(rect.Y)} " +
            $"L {F(rect.Right - radius.TopRight)},{F(rect.Y)} " +
            $"Q {F(rect.Right)},{F(rect.Y)} {F(rect.Right)},{F(rect.Y + radius.TopRight)} " +
            $"L {F(rect.Right)},{F(rect.Bottom - radius.BottomRight)} " +
            $"Q {F(rect.Right)},{F(rect.Bottom)} {F(rect.Right - radius.BottomRight)},{F(rect.Bottom)} " +
            $"L {F(rect.X + radius.BottomLeft)},{F(rect.Bottom)} " +
            $"Q {F(rect.X)},{F(rect.Bottom)} {F(rect.X)},{F(rect.Bottom - radius.BottomLeft)} " +
            $"L {F(rect.X)},{F(rect.Y + radius.TopLeft)} " +
            $"Q {F(rect.X)},{F(rect.Y)} {F(rect.X + radius.TopLeft)},{F(rect.Y)} Z");
    }

    /// <summary>
    /// Converts the region's origin to screen coordinates and intersects the region with each
    /// visible higher window, skipping empty overlaps. Each overlap is translated back to local
    /// coordinates. For example, with the region at screen (100,100) sized 800x600 and a target at
    /// (300,200) sized 400x300, the cut-out is (200,100,400,300).
    /// </summary>
    private static BackdropExclusionShape[] BuildBackdropExclusionShapes(
        Window anchor,
        double offsetX,
        double offsetY,
        double width,
        double height,
        IReadOnlyList<Window> higherTargets)
    {
        if (higherTargets.Count == 0)
        {
            return Array.Empty<BackdropExclusionShape>();
        }

        var origin = anchor.PointToScreen(new Point(offsetX, offsetY));
        var requestedRect = new Rect(origin.X, origin.Y, width, height);
        var shapes = new List<BackdropExclusionShape>();
        foreach (var target in higherTargets)
        {
            if (!target.IsVisible)
            {
                continue;
            }

            var targetRect = new Rect(target.Position.X, target.Position.Y, target.Bounds.Width, target.Bounds.Height);
            var intersection = requestedRect.Intersect(targetRect);
            if (intersection.Width <= 0 || intersection.Height <= 0)
            {
                continue;
            }

            var localRect = new Rect(
                intersection.X - requestedRect.X,
                intersection.Y - requestedRect.Y,
                intersection.Width,
                intersection.Height);
            shapes.Add(new BackdropExclusionShape(localRect, ResolveBackdropExclusionCornerRadius(target, targetRect, intersection)));
        }

        return shapes.ToArray();
    }

    private static CornerRadius ResolveBackdropExclusionCornerRadius(
        Window higherTarget,
        Rect higherScreenRect,
        Rect intersection)
    {
        // Non-GalvaRia windows get square cut-outs.
        var targetRadius = (higherTarget as GalvaRiaWindow)?.GetBackdropClipCornerRadius() ?? default;
        // A tolerance of half a unit decides whether an overlap edge lies on the target's own
        // edge; only corners where both adjacent edges match keep the target's radius, and clipped
        // corners stay square.
        var isAtTargetLeft = Math.Abs(intersection.X - higherScreenRect.X) <= 0.5;
        var isAtTargetTop = Math.Abs(intersection.Y - higherScreenRect.Y) <= 0.5;
        var isAtTargetRight = Math.Abs(intersection.Right - higherScreenRect.Right) <= 0.5;
        var isAtTargetBottom = Math.Abs(intersection.Bottom - higherScreenRect.Bottom) <= 0.5;

        var topLeft = isAtTargetLeft && isAtTargetTop ? targetRadius.TopLeft : 0;
        var topRight = isAtTargetRight && isAtTargetTop ? targetRadius.TopRight : 0;
        var bottomRight = isAtTargetRight && isAtTargetBottom ? targetRadius.BottomRight : 0;
        var bottomLeft = isAtTargetLeft && isAtTargetBottom ? targetRadius.BottomLeft : 0;
        return new CornerRadius(topLeft, topRight, bottomRight, bottomLeft);
    }

    /// <summary>
    /// Shows each backdrop owned by the previous backdrop; the first one is owned by its layer's
    /// anchor. This chains all layers so each later window sits above the earlier ones. The macOS
    /// child attachment is posted at Loaded priority, so it runs after the window has been shown.
    /// </summary>
    private void ShowBackdropWindows()
    {
        Window? parentChainMacTarget = null;
        foreach (var layer in _backdropLayers)
        {
            foreach (var backdrop in layer.Windows)
            {
                var parent = parentChainMacTarget ?? layer.Anchor;
                backdrop.Show(parent);
                var capturedOwner = parent;
                var capturedBackdrop = backdrop;
                Dispatcher.UIThread.Post(
                    () => GalvaRiaWindow.AddMacChildWindow(capturedOwner, capturedBackdrop, false),
                    DispatcherPriority.Loaded);
                parentChainMacTarget = backdrop;
            }
        }
    }

    /// <summary>
    /// Runs once, because it unsubscribes itself first; on macOS it attaches the dialog as a child
    /// of the topmost backdrop so the dialog stays above the whole chain.
    /// </summary>
    private void OnMacAttachModalAsChildWindow(object? sender, EventArgs e)
    {
        Opened -= OnMacAttachModalAsChildWindow;
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        var backdrop = _primaryBackdropWindow;
        if (backdrop is null)
        {
            return;
        }

        Dispatcher.UIThread.Post(
            () => GalvaRiaWindow.AddMacChildWindow(backdrop, this, false),
            DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Reapplies the geometry stored in Tag: size clamped to at least 1, position from the anchor's
    /// offset converted to screen coordinates, and a rebuilt mask. A window whose Tag is a
    /// BackdropBounds must be passed a non-null anchor.
    /// </summary>
    private static void ApplyBackdropBounds(Window? anchor, Window window)
    {
        if (window.Tag is not BackdropBounds(var offsetX, var offsetY, var width, var height, var cornerRadius, var exclusionShapes))
        {
            return;
        }

        window.Width = Math.Max(1, width);
        window.Height = Math.Max(1, height);
        window.Position = anchor!.PointToScreen(new Point(offsetX, offsetY));
        window.Content = CreateBackdropMask(width, height, cornerRadius, exclusionShapes);
    }

    /// <summary>
    /// Refreshes every layer rather than just the moved anchor, since moving one window changes the
    /// cut-outs of every layer below it.
    /// </summary>
    private void RefreshBackdropBounds(Window anchor)
    {
        RefreshAllBackdropBounds();
        RepositionDialogToTrackedAnchor();
    }

    /// <summary>
    /// Recomputes each layer's regions with the same split as creation, using the later layers'
    /// anchors as higher targets; the split is applied only when the main window's layer still has
    /// exactly two windows.
    /// </summary>
    private void RefreshAllBackdropBounds()
    {
        var mainWindow = GetMainWindow();
        for (var index = 0; index < _backdropLayers.Count; index++)
        {
            var layer = _backdropLayers[index];
            var anchor = layer.Anchor;
            var higherTargets = _backdropLayers.Skip(index + 1).Select(item => item.Anchor).ToArray();
            if (ReferenceEquals(anchor, mainWindow) && layer.Windows.Count == 2)
            {
                UpdateBackdropBounds(anchor, layer.Windows[0], 0, 0, anchor.Bounds.Width, 37, higherTargets);
                UpdateBackdropBounds(
                    anchor,
                    layer.Windows[1],
                    0,
                    37,
                    anchor.Bounds.Width,
                    Math.Max(0, anchor.Bounds.Height - 37),
                    higherTargets);
            }
            else if (layer.Windows.Count == 1)
            {
                UpdateBackdropBounds(anchor, layer.Windows[0], 0, 0, anchor.Bounds.Width, anchor.Bounds.Height, higherTargets);
            }
        }
    }

    private static void UpdateBackdropBounds(
        Window anchor,
        Window backdrop,
        double offsetX,
        double offsetY,
        double width,
        double height,
        IReadOnlyList<Window> higherTargets)
    {
        // The corner radius kept from creation is reused; only offsets, size and cut-outs are
        // recomputed.
        var cornerRadius = backdrop.Tag is BackdropBounds existing ? existing.CornerRadius : new CornerRadius(0);
        var exclusionShapes = BuildBackdropExclusionShapes(anchor, offsetX, offsetY, width, height, higherTargets);
        backdrop.Tag = new BackdropBounds(offsetX, offsetY, width, height, cornerRadius, exclusionShapes);
        ApplyBackdropBounds(anchor, backdrop);
    }

    /// <summary>
    /// Centers the dialog in the anchor's client area, clamped to its top-left corner. With an
    /// automatic size (NaN), the larger of the current bounds and the minimum size is used. For a
    /// 1000x700 anchor and a 500x300 dialog, the offset is (250,200), converted to screen
    /// coordinates.
    /// </summary>
    private void PositionDialogToAnchor(Window anchor)
    {
        WindowStartupLocation = WindowStartupLocation.Manual;
        var dialogWidth = Width > 0 ? Width : Math.Max(Bounds.Width, MinWidth);
        var dialogHeight = Height > 0 ? Height : Math.Max(Bounds.Height, MinHeight);
        var x = Math.Max(0, (anchor.Bounds.Width - dialogWidth) / 2);
        var y = Math.Max(0, (anchor.Bounds.Height - dialogHeight) / 2);
        Position = anchor.PointToScreen(new Point(x, y));
    }

    /// <summary>
    /// Detaches the dialog-anchor and backdrop-anchor handlers, closes the backdrop windows that
    /// are still visible, and empties the layer list so later syncs find no layers.
    /// </summary>
    private void CloseBackdropWindows()
    {
        if (_dialogAnchor is not null)
        {
            _dialogAnchor.PositionChanged -= OnDialogAnchorPositionChanged;
            _dialogAnchor.Resized -= OnDialogAnchorResized;
            _dialogAnchor.Closed -= OnDialogAnchorClosed;
        }
        _dialogAnchor = null;

        foreach (var layer in _backdropLayers)
        {
            layer.Anchor.PositionChanged -= OnBackdropAnchorPositionChanged;
            layer.Anchor.Resized -= OnBackdropAnchorResized;
            layer.Anchor.PropertyChanged -= OnBackdropAnchorPropertyChanged;
            layer.Anchor.Closed -= OnBackdropAnchorClosed;
            layer.Anchor.Activated -= OnModalWindowActivationChanged;
            layer.Anchor.Deactivated -= OnModalWindowActivationChanged;
            foreach (var backdrop in layer.Windows)
            {
                backdrop.Activated -= OnBackdropWindowActivated;
                if (backdrop.IsVisible)
                {
                    backdrop.Close();
                }
            }
        }

        _backdropLayers.Clear();
        _primaryBackdropWindow = null;
    }

    private void TrackDialogAnchor(Window dialogAnchor)
    {
        _dialogAnchor = dialogAnchor;
        dialogAnchor.PositionChanged += OnDialogAnchorPositionChanged;
        dialogAnchor.Resized += OnDialogAnchorResized;
        dialogAnchor.Closed += OnDialogAnchorClosed;
    }

    /// <summary>
    /// Returns the lifetime's main window only while it is visible; otherwise null, which makes the
    /// main-window split and toast anchoring fall back to other windows.
    /// </summary>
    private static Window? GetMainWindow()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime &&
            lifetime.MainWindow?.IsVisible == true)
        {
            return lifetime.MainWindow;
        }

        return null;
    }

    private void OnBackdropAnchorPositionChanged(object? sender, PixelPointEventArgs e)
    {
        if (sender is Window anchor)
        {
            RefreshBackdropBounds(anchor);
        }
    }

    private void OnBackdropAnchorResized(object? sender, WindowResizedEventArgs e)
    {
        if (sender is Window anchor)
        {
            RefreshBackdropBounds(anchor);
        }
    }

    /// <summary>
    /// Only changes to window state or visibility can hide or reveal an anchor, so other property
    /// changes are ignored.
    /// </summary>
    private void OnBackdropAnchorPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == WindowStateProperty || e.Property == IsVisibleProperty)
        {
            ScheduleModalWindowStateSync();
        }
    }

    /// <summary>
    /// Closing any dimmed window also closes the dialog, whose Closed handling removes its
    /// backdrops.
    /// </summary>
    private void OnBackdropAnchorClosed(object? sender, EventArgs e)
    {
        Close();
    }

    private void OnModalWindowActivationChanged(object? sender, EventArgs e)
    {
        ScheduleModalWindowStateSync();
    }

    /// <summary>
    /// The floating-window sync first runs at Input priority. It is checked again at Background
    /// priority, after pending higher-priority work has run, and repeated only when the application
    /// is then found inactive.
    /// </summary>
    private void ScheduleModalWindowStateSync()
    {
        Dispatcher.UIThread.Post(GalvaRiaWindow.SyncFloatingWindowsForApplicationState, DispatcherPriority.Input);
        Dispatcher.UIThread.Post(() =>
        {
            if (!GalvaRiaWindow.IsApplicationActive())
            {
                GalvaRiaWindow.SyncFloatingWindowsForApplicationState();
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// When an anchor is hidden or minimized, or the application is inactive, bounds are not
    /// refreshed. Apart from macOS, backdrops and dialog are minimized and made fully transparent
    /// only when an anchor is hidden; inactivity alone only drops Topmost. The top dialog is
    /// reactivated only when nothing needs hiding.
    /// </summary>
    private void SyncModalWindowStateWithBackdropAnchors(bool isTopDialog)
    {
        if (!_isShowingWithBackdrop)
        {
            return;
        }

        var anyAnchorHidden = _backdropLayers.Any(layer =>
            !layer.Anchor.IsVisible || layer.Anchor.WindowState == WindowState.Minimized);
        var appInactive = !GalvaRiaWindow.IsApplicationActive();
        var shouldMinimize = anyAnchorHidden || appInactive;

        if (!shouldMinimize)
        {
            RefreshAllBackdropBounds();
            RepositionDialogToTrackedAnchor();
        }

        if (OperatingSystem.IsMacOS())
        {
            return;
        }

        ApplyModalPassiveState(anyAnchorHidden, appInactive);
        if (!shouldMinimize && isTopDialog)
        {
            Activate();
        }
    }

    private void ApplyModalPassiveState(bool shouldMinimize, bool applicationInactive)
    {
        var targetState = shouldMinimize ? WindowState.Minimized : WindowState.Normal;
        var targetOpacity = shouldMinimize ? 0.0 : 1.0;
        // Topmost is kept only while every anchor is shown and the application is active.
        var targetTopmost = !shouldMinimize && !applicationInactive;
        foreach (var window in _backdropLayers.SelectMany(layer => layer.Windows))
        {
            ApplyWindowPassiveVisibility(window, targetState, targetOpacity, targetTopmost);
        }

        ApplyWindowPassiveVisibility(this, targetState, targetOpacity, targetTopmost);
    }

    /// <summary>
    /// Writes only the properties that differ from the target, so windows already in the requested
    /// state are left untouched.
    /// </summary>
    private static void ApplyWindowPassiveVisibility(
        Window window,
        WindowState targetState,
        double targetOpacity,
        bool targetTopmost)
    {
        if (window.Opacity != targetOpacity)
        {
            window.Opacity = targetOpacity;
        }
        if (window.Topmost != targetTopmost)
        {
            window.Topmost = targetTopmost;
        }
        if (window.WindowState != targetState)
        {
            window.WindowState = targetState;
        }
    }

    /// <summary>
    /// A click on a backdrop can activate it; the handler returns focus to the visible modal stack,
    /// but only while this dialog is showing with a backdrop and is visible.
    /// </summary>
    private void OnBackdropWindowActivated(object? sender, EventArgs e)
    {
        if (!_isShowingWithBackdrop || !IsVisible)
        {
            return;
        }

        RestoreShowingModalStack();
    }

    /// <summary>
    /// Posted at Input priority: first activates each dialog's root window (its bottom layer
    /// anchor, else the main window) once, then activates the visible dialogs in show order, so the
    /// newest one is activated last.
    /// </summary>
    private static void RestoreShowingModalStack()
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return;
        }

        var dialogs = GetShowingModalDialogs(lifetime).Where(dialog => dialog.IsVisible).ToArray();
        if (dialogs.Length == 0)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            foreach (var window in dialogs.Select(GetRestoreRootWindow).OfType<Window>().Distinct())
            {
                if (window.IsVisible)
                {
                    window.Activate();
                }
            }

            foreach (var dialog in dialogs)
            {
                if (dialog.IsVisible)
                {
                    dialog.Activate();
                }
            }
        }, DispatcherPriority.Input);
    }

    private static Window? GetRestoreRootWindow(GalvaRiaModalDialogWindow dialog)
    {
        return dialog._backdropLayers.Count > 0 ? dialog._backdropLayers[0].Anchor : GetMainWindow();
    }

    /// <summary>
    /// The dialog's visible anchors, bottom to top without duplicates, captured so they can be
    /// restored after it closes.
    /// </summary>
    private static Window[] GetRestoreAnchorChain(GalvaRiaModalDialogWindow dialog)
    {
        return dialog._backdropLayers
            .Select(layer => layer.Anchor)
            .Where(window => window.IsVisible)
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// Does nothing while another showing dialog is visible. Otherwise it posts work that
    /// un-minimizes and activates each still-visible anchor in bottom-to-top order, so the top
    /// anchor ends up active.
    /// </summary>
    private static void RestoreAnchorChainAfterModalClose(IReadOnlyList<Window> restoreAnchorChain)
    {
        if (restoreAnchorChain.Count == 0)
        {
            return;
        }

        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return;
        }

        if (GetShowingModalDialogs(lifetime).Any(dialog => dialog.IsVisible))
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            foreach (var window in restoreAnchorChain)
            {
                if (!window.IsVisible)
                {
                    continue;
                }

                if (window.WindowState == WindowState.Minimized)
                {
                    window.WindowState = WindowState.Normal;
                }
                window.Activate();
            }
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Merges the static list with the lifetime's dialog windows, keeps those showing with a
    /// backdrop, removes duplicates, and sorts by show sequence in ascending order.
    /// </summary>
    private static GalvaRiaModalDialogWindow[] GetShowingModalDialogs(IClassicDesktopStyleApplicationLifetime? lifetime)
    {
        IEnumerable<GalvaRiaModalDialogWindow> dialogs = s_showingModalDialogs;
        if (lifetime is not null)
        {
            dialogs = dialogs.Concat(lifetime.Windows.OfType<GalvaRiaModalDialogWindow>());
        }

        return dialogs
            .Where(dialog => dialog._isShowingWithBackdrop)
            .Distinct()
            .OrderBy(dialog => dialog._modalShowSequence)
            .ToArray();
    }

    internal static GalvaRiaModalDialogWindow? GetTopShowingModalDialog()
    {
        return GetShowingModalDialogs(
                Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
            .LastOrDefault(dialog => dialog.IsVisible);
    }

    /// <summary>
    /// Toasts follow the visible main window, then the lowest backdrop anchor, then the dialog
    /// itself.
    /// </summary>
    internal Window GetToastPositionAnchor()
    {
        return GetMainWindow() ?? _backdropLayers.FirstOrDefault()?.Anchor ?? this;
    }

    private void OnDialogAnchorPositionChanged(object? sender, PixelPointEventArgs e)
    {
        RepositionDialogToTrackedAnchor();
    }

    private void OnDialogAnchorResized(object? sender, WindowResizedEventArgs e)
    {
        RepositionDialogToTrackedAnchor();
    }

    /// <summary>
    /// Closes the dialog the ordinary way, as its close button does.
    /// </summary>
    protected void CloseByDefault()
    {
        Close();
    }

    private void OnDialogAnchorClosed(object? sender, EventArgs e)
    {
        Close();
    }

    private void RepositionDialogToTrackedAnchor()
    {
        if (_dialogAnchor is { } anchor)
        {
            PositionDialogToAnchor(anchor);
        }
    }

    /// <summary>
    /// One dimmed window and the backdrop windows covering it; the main window's layer holds two
    /// windows, any other layer one.
    /// </summary>
    private sealed class BackdropLayer
    {
        public BackdropLayer(Window anchor)
        {
            Anchor = anchor;
            Windows = new List<Window>();
        }

        public Window Anchor { get; }

        public List<Window> Windows { get; }
    }

    /// <summary>
    /// Stored in each backdrop window's Tag: the region's offset and size relative to its anchor,
    /// its corner radius, and the current cut-outs in local coordinates.
    /// </summary>
    private readonly record struct BackdropBounds(
        double OffsetX,
        double OffsetY,
        double Width,
        double Height,
        CornerRadius CornerRadius,
        BackdropExclusionShape[] ExclusionShapes);

    /// <summary>
    /// A rectangle in the backdrop's local coordinates left undimmed, with per-corner radii
    /// matching the higher window's rounded corners.
    /// </summary>
    private readonly record struct BackdropExclusionShape(Rect Rect, CornerRadius CornerRadius);
}
