/*
 * Defines the modal content card and the event args for its dismiss request. Seven styled
 * properties describe the title, body, footer, tone, header and dismiss-button visibility, and tab
 * mode. Construction, template application and every change to those properties call
 * InvalidateVisualState. The UpdateVisualState override then pushes current values into the named
 * template parts, skipping any part the template lacks, and sets automation text and
 * pseudo-classes for styling. A click on the dismiss button becomes two events, one of which
 * carries a dismiss reason, so the host can close the overlay.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using System;


namespace GalvaRia.UI
{
    /// <summary>
    /// A Window subclass with only an empty constructor, so it behaves exactly like Window in the
    /// code here.
    /// </summary>
    internal sealed class GalvaRiaModalBackdropWindow : Window
    {
        public GalvaRiaModalBackdropWindow()
        {
        }
    }

    /// <summary>
    /// Modal 内容卡片，承载标题、正文、操作和关闭入口。
    /// </summary>
    public class GalvaRiaOverlayCard : GalvaRiaTemplatedControl
    {
        /// <summary>
        /// The tone pseudo-classes are mutually exclusive; UpdateVisualState sets exactly one of
        /// them for each named tone value. :dismissible follows the dismiss button's actual
        /// visibility, not the raw property.
        /// </summary>
        private const string PseudoNeutral = ":neutral";
        private const string PseudoInfo = ":info";
        private const string PseudoSuccess = ":success";
        private const string PseudoWarning = ":warning";
        private const string PseudoError = ":error";
        private const string PseudoDismissible = ":dismissible";
        /// <summary>
        /// Every part is optional: OnApplyTemplate stores null for a missing name, and
        /// UpdateVisualState skips null parts.
        /// </summary>
        private const string RootPartName = "PART_Root";
        private const string HeaderGridPartName = "PART_HeaderGrid";
        private const string TitlePanelPartName = "PART_TitlePanel";
        private const string ToneIconPartName = "PART_ToneIcon";
        private const string TitleBlockPartName = "PART_TitleBlock";
        private const string DismissButtonPartName = "PART_DismissButton";
        private const string BodyHostPartName = "PART_BodyHost";
        private const string FooterHostPartName = "PART_FooterHost";

        /// <summary>
        /// Registered with no default, so HeaderText starts as null even though the property type
        /// is non-nullable string.
        /// </summary>
        public static readonly StyledProperty<string> HeaderTextProperty =
            AvaloniaProperty.Register<GalvaRiaOverlayCard, string>(
                nameof(HeaderText));

        public static readonly StyledProperty<object> BodyContentProperty =
            AvaloniaProperty.Register<GalvaRiaOverlayCard, object>(
                nameof(BodyContent));

        public static readonly StyledProperty<object> FooterContentProperty =
            AvaloniaProperty.Register<GalvaRiaOverlayCard, object>(
                nameof(FooterContent));

        public static readonly StyledProperty<GalvaRiaOverlayTone> ToneProperty =
            AvaloniaProperty.Register<GalvaRiaOverlayCard, GalvaRiaOverlayTone>(
                nameof(Tone),
                GalvaRiaOverlayTone.Neutral);

        public static readonly StyledProperty<bool> IsDismissButtonVisibleProperty =
            AvaloniaProperty.Register<GalvaRiaOverlayCard, bool>(
                nameof(IsDismissButtonVisible));

        public static readonly StyledProperty<bool> IsHeaderVisibleProperty =
            AvaloniaProperty.Register<GalvaRiaOverlayCard, bool>(
                nameof(IsHeaderVisible),
                true);

        public static readonly StyledProperty<KeyboardNavigationMode> TabNavigationModeProperty =
            AvaloniaProperty.Register<GalvaRiaOverlayCard, KeyboardNavigationMode>(
                nameof(TabNavigationMode),
                KeyboardNavigationMode.Once);

        /// <summary>
        /// These are null until OnApplyTemplate runs. They are replaced on every re-templating.
        /// </summary>
        private Grid? _root;
        private Grid? _headerGrid;
        private StackPanel? _titlePanel;
        private GalvaRiaIcon? _toneIcon;
        private TextBlock? _titleBlock;
        private Button? _dismissButton;
        private ContentControl? _bodyHost;
        private ContentControl? _footerHost;

        /// <summary>
        /// 当关闭按钮被点击时触发。
        /// </summary>
        public event EventHandler? DismissRequested;

        /// <summary>
        /// 当关闭按钮请求关闭该卡片时触发，并携带关闭原因。
        /// </summary>
        public event EventHandler<GalvaRiaOverlayDismissRequestedEventArgs>? OverlayDismissRequested;

        /// <summary>
        /// Each property change re-derives the entire card state rather than only the affected
        /// part, so the order in which properties are set has no effect on the final result.
        /// </summary>
        static GalvaRiaOverlayCard()
        {
            HeaderTextProperty.Changed.AddClassHandler<GalvaRiaOverlayCard>((card, _) => card.InvalidateVisualState());
            BodyContentProperty.Changed.AddClassHandler<GalvaRiaOverlayCard>((card, _) => card.InvalidateVisualState());
            FooterContentProperty.Changed.AddClassHandler<GalvaRiaOverlayCard>((card, _) => card.InvalidateVisualState());
            ToneProperty.Changed.AddClassHandler<GalvaRiaOverlayCard>((card, _) => card.InvalidateVisualState());
            IsDismissButtonVisibleProperty.Changed.AddClassHandler<GalvaRiaOverlayCard>((card, _) => card.InvalidateVisualState());
            IsHeaderVisibleProperty.Changed.AddClassHandler<GalvaRiaOverlayCard>((card, _) => card.InvalidateVisualState());
            TabNavigationModeProperty.Changed.AddClassHandler<GalvaRiaOverlayCard>((card, _) => card.InvalidateVisualState());
        }

        /// <summary>
        /// 获取或设置 Modal 标题文本。
        /// </summary>
        public string HeaderText
        {
            get => GetValue(HeaderTextProperty);
            set => SetValue(HeaderTextProperty, value);
        }

        /// <summary>
        /// 获取或设置 Modal 正文内容。
        /// </summary>
        public object? BodyContent
        {
            get => GetValue(BodyContentProperty);
            set => SetValue(BodyContentProperty, value);
        }

        /// <summary>
        /// 获取或设置 Modal 操作区内容。
        /// </summary>
        public object? FooterContent
        {
            get => GetValue(FooterContentProperty);
            set => SetValue(FooterContentProperty, value);
        }

        /// <summary>
        /// 获取或设置 Modal 语义语气。
        /// </summary>
        public GalvaRiaOverlayTone Tone
        {
            get => GetValue(ToneProperty);
            set => SetValue(ToneProperty, value);
        }

        /// <summary>
        /// 获取或设置关闭按钮是否显示。
        /// </summary>
        public bool IsDismissButtonVisible
        {
            get => GetValue(IsDismissButtonVisibleProperty);
            set => SetValue(IsDismissButtonVisibleProperty, value);
        }

        /// <summary>
        /// 获取或设置卡片头部区域是否显示。
        /// </summary>
        public bool IsHeaderVisible
        {
            get => GetValue(IsHeaderVisibleProperty);
            set => SetValue(IsHeaderVisibleProperty, value);
        }

        /// <summary>
        /// 获取或设置卡片根节点使用的 Tab 导航模式。
        /// </summary>
        public KeyboardNavigationMode TabNavigationMode
        {
            get => GetValue(TabNavigationModeProperty);
            set => SetValue(TabNavigationModeProperty, value);
        }

        /// <summary>
        /// 初始化 Modal 内容卡片并绑定基础样式类。
        /// </summary>
        public GalvaRiaOverlayCard()
        {
            // This runs before any template exists, so every part field is still null here. Only
            // the automation text and pseudo-classes take effect until OnApplyTemplate runs.
            Classes.Set("galvaria-overlay-card", true);
            InvalidateVisualState();
        }

        /// <summary>
        /// 应用控件模板并绑定完整卡片结构中的头部、正文与操作区节点。
        /// </summary>
        /// <param name="e">模板应用事件参数。</param>
        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);

            // Detach from the previous template's button before the field is overwritten.
            // Otherwise a re-templated card keeps a handler on an old button, and repeated
            // template changes could stack handlers.
            if (_dismissButton is not null)
            {
                _dismissButton.Click -= OnDismissButtonClick;
            }

            _root = e.NameScope.Find<Grid>(RootPartName);
            _headerGrid = e.NameScope.Find<Grid>(HeaderGridPartName);
            _titlePanel = e.NameScope.Find<StackPanel>(TitlePanelPartName);
            _toneIcon = e.NameScope.Find<GalvaRiaIcon>(ToneIconPartName);
            _titleBlock = e.NameScope.Find<TextBlock>(TitleBlockPartName);
            _dismissButton = e.NameScope.Find<Button>(DismissButtonPartName);
            _bodyHost = e.NameScope.Find<ContentControl>(BodyHostPartName);
            _footerHost = e.NameScope.Find<ContentControl>(FooterHostPartName);

            // The accessible name and help text are set here as well as in UpdateVisualState, so
            // the button is labeled as soon as it is found.
            if (_dismissButton is not null)
            {
                AutomationProperties.SetName(_dismissButton, "关闭");
                AutomationProperties.SetHelpText(_dismissButton, "关闭当前弹层");
                _dismissButton.Click += OnDismissButtonClick;
            }

            _root?.SetRowSpacingMetric(ComponentMetricKeys.GapMd);
            _titlePanel?.SetSpacingMetric(ComponentMetricKeys.GapXs);

            // Re-run the state pass now that the parts exist; earlier passes had no parts to
            // update.
            InvalidateVisualState();
        }

        protected override void UpdateVisualState()
        {
            // Worked case: HeaderText is whitespace, Tone is Neutral, and both visibility flags
            // are true. Then hasHeaderText and hasTone are false, showsDismiss is true and
            // showsHeaderArea is true, so the header grid shows only the dismiss button and the
            // title panel is hidden. With IsHeaderVisible false, every header part is hidden
            // whatever the other flags say.
            bool hasHeaderText = !string.IsNullOrWhiteSpace(HeaderText);
            bool hasTone = Tone != GalvaRiaOverlayTone.Neutral;
            bool showsDismiss = IsHeaderVisible && IsDismissButtonVisible;
            bool showsHeaderArea = IsHeaderVisible && (hasHeaderText || hasTone || IsDismissButtonVisible);
            if (_titleBlock is not null)
            {
                // The null fallback covers the registered null default of HeaderText.
                _titleBlock.Text = HeaderText ?? string.Empty;
                _titleBlock.IsVisible = IsHeaderVisible && hasHeaderText;
                // NaN needs its own test because NaN <= 0 is false. SetCurrentValue supplies 14
                // without replacing the value's source, so a later style or binding can still
                // override it.
                if (_titleBlock.FontSize <= 0 || double.IsNaN(_titleBlock.FontSize))
                {
                    _titleBlock.SetCurrentValue(TextBlock.FontSizeProperty, 14d);
                }

                // A black brush is applied only when nothing has set a foreground, so theme styles
                // win whenever they exist.
                if (_titleBlock.Foreground is null)
                {
                    _titleBlock.SetCurrentValue(TextBlock.ForegroundProperty, Brushes.Black);
                }
            }

            if (_toneIcon is not null)
            {
                // Neutral maps to an empty key, but the icon is hidden in that case anyway because
                // hasTone is false.
                _toneIcon.IconKey = ResolveToneIconKey(Tone);
                _toneIcon.IsVisible = IsHeaderVisible && hasTone;
            }

            if (_titlePanel is not null)
            {
                _titlePanel.IsVisible = IsHeaderVisible && (hasHeaderText || hasTone);
            }

            if (_headerGrid is not null)
            {
                _headerGrid.IsVisible = showsHeaderArea;
            }

            if (_dismissButton is not null)
            {
                AutomationProperties.SetName(_dismissButton, "关闭");
                AutomationProperties.SetHelpText(_dismissButton, "关闭当前弹层");
                _dismissButton.IsVisible = showsDismiss;
            }

            if (_bodyHost is not null)
            {
                // The body host is never hidden, even when BodyContent is null. Only the footer
                // collapses when empty.
                _bodyHost.Content = BodyContent;
            }

            if (_footerHost is not null)
            {
                _footerHost.Content = FooterContent;
                _footerHost.IsVisible = FooterContent is not null;
            }

            if (_root is not null)
            {
                // The mode is applied to the root grid, not to the card itself, so tab cycling is
                // scoped to the template's content.
                KeyboardNavigation.SetTabNavigation(_root, TabNavigationMode);
            }

            // The automation name reads HeaderText even when IsHeaderVisible hides the title. A
            // hidden but non-blank header still names the card.
            AutomationProperties.SetName(this, ResolveAutomationName(hasHeaderText));
            AutomationProperties.SetHelpText(this, ResolveAutomationHelpText());

            PseudoClasses.Set(PseudoNeutral, Tone == GalvaRiaOverlayTone.Neutral);
            PseudoClasses.Set(PseudoInfo, Tone == GalvaRiaOverlayTone.Info);
            PseudoClasses.Set(PseudoSuccess, Tone == GalvaRiaOverlayTone.Success);
            PseudoClasses.Set(PseudoWarning, Tone == GalvaRiaOverlayTone.Warning);
            PseudoClasses.Set(PseudoError, Tone == GalvaRiaOverlayTone.Error);
            PseudoClasses.Set(PseudoDismissible, showsDismiss);
        }

        /// <summary>
        /// 将 Modal tone 映射到当前阶段允许的内置 icon 键。
        /// </summary>
        private static string ResolveToneIconKey(GalvaRiaOverlayTone tone)
        {
            // Info, Success and Warning use keys from FigmaIconKeys, while Error uses
            // TipIconKeys.Fail. Neutral and any undefined tone value give an empty key.
            return tone switch
            {
                GalvaRiaOverlayTone.Info => FigmaIconKeys.CommonInfo24,
                GalvaRiaOverlayTone.Success => FigmaIconKeys.CommonSuccess24,
                GalvaRiaOverlayTone.Warning => FigmaIconKeys.CommonWarning24,
                GalvaRiaOverlayTone.Error => TipIconKeys.Fail,
                _ => string.Empty
            };
        }

        /// <summary>
        /// 根据标题和语气解析卡片自动化名称。
        /// </summary>
        private string ResolveAutomationName(bool hasHeaderText)
        {
            // Non-blank header text always wins. Otherwise the name falls back to fixed text
            // chosen per tone, with a generic name for Neutral and unknown values.
            if (hasHeaderText)
            {
                return HeaderText;
            }

            return Tone switch
            {
                GalvaRiaOverlayTone.Info => "信息弹层",
                GalvaRiaOverlayTone.Success => "成功弹层",
                GalvaRiaOverlayTone.Warning => "警告弹层",
                GalvaRiaOverlayTone.Error => "错误弹层",
                _ => "弹层"
            };
        }

        /// <summary>
        /// 解析卡片自动化补充说明文本。
        /// </summary>
        private string ResolveAutomationHelpText()
        {
            // Uses the same condition as showsDismiss, so the help text is present exactly when
            // the dismiss button is shown.
            if (IsHeaderVisible && IsDismissButtonVisible)
            {
                return "支持关闭按钮";
            }

            return string.Empty;
        }

        /// <summary>
        /// 响应关闭按钮点击并向上层转发请求。
        /// </summary>
        private void OnDismissButtonClick(object? sender, RoutedEventArgs e)
        {
            // The reason-carrying event fires first and the plain event second. Both fire on every
            // click, so a host subscribed to both would see two requests for one click.
            OverlayDismissRequested?.Invoke(this, new GalvaRiaOverlayDismissRequestedEventArgs(GalvaRiaOverlayDismissReason.DismissButton));
            DismissRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// F2Spec 模态卡片的关闭请求参数。
    /// </summary>
    public sealed class GalvaRiaOverlayDismissRequestedEventArgs : EventArgs
    {
        /// <summary>
        /// 使用关闭请求原因创建参数。
        /// </summary>
        /// <param name="reason">触发关闭请求的原因。</param>
        public GalvaRiaOverlayDismissRequestedEventArgs(GalvaRiaOverlayDismissReason reason)
        {
            // The reason is fixed at construction; the args expose no setter.
            Reason = reason;
        }

        /// <summary>
        /// 获取触发关闭请求的原因。
        /// </summary>
        public GalvaRiaOverlayDismissReason Reason { get; }
    }

}
