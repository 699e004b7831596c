/*
 * Edits one chart indicator at a time in a fixed-size dialog: a left list groups the available
 * indicators into main-chart and sub-chart sections, and the right side shows line-style rows,
 * parameter rows and a description. Selecting an entry resolves the model, parses its params and
 * line-style JSON into working lists, rebuilds the rows and records a serialized snapshot. Every
 * edit passes through one build step that validates the editor text, serializes both lists and
 * compares the result with that snapshot, so only real changes raise the preview and settings
 * events. Typed text is debounced, and restoring defaults runs asynchronously and blocks commits
 * while it runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.CompositeControl;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart {
    /// <summary>指标设置窗口，负责编辑指标参数、线条样式与保存范围。</summary>
	public class IndicatorSettingWindow : GalvaRiaWindow {
        /// <summary>
        /// Spacing values are built as '+'-joined metric key expressions and passed whole to the
        /// metric setters, so these gaps come from the theme's metric keys rather than from fixed
        /// pixel numbers.
        /// </summary>
        private static readonly string ContentHorizontalPaddingMetric =
            ComponentMetricKeys.GapLg + " + " + ComponentMetricKeys.GapXs;
        private static readonly string SectionGapMetric =
            ComponentMetricKeys.GapLg + " + " + ComponentMetricKeys.GapXs;
        private static readonly string SectionTitleGapMetric =
            ComponentMetricKeys.GapMd + " + " + ComponentMetricKeys.PaddingXs;
        private static readonly string SettingsColumnMarginMetric =
            ComponentMetricKeys.GapLg;
        private static readonly string NavChildIndentMetric =
            ComponentMetricKeys.GapLg + " + " + ComponentMetricKeys.PaddingSm
            + " + " + ComponentMetricKeys.PaddingXs;

        /// <summary>
        /// Fixed pixel sizes for the dialog and its rows; CanResize is turned off in the
        /// constructor, so the 800 by 540 layout never has to adapt to another size.
        /// </summary>
        private const double WindowWidth = 800;
        private const double WindowHeight = 540;
        private const double NavPanelWidth = 170;
        private const double FooterHeight = 40;
        private const double SettingRowHeight = 36;
        private const double HeaderRowHeight = 24;
        private const double EditorHeight = 28;
        private const double NumericEditorWidth = 110;
        /// <summary>
        /// Bounds for line width, used both as the stepper range and as the clamp in
        /// TryBuildLineStylesJson, so typed widths such as 0 or 12 end up as 1 or 9.
        /// </summary>
        private const int MinLineThickness = 1;
        private const int MaxLineThickness = 9;
        private const double LineSwitchColumnWidth = 48;
        private const double LineColorColumnWidth = 40;
        private const double SettingsColumnDividerWidth = 1;
        private const double DividerHeight = 1;
        private const double NavItemHeight = 30;
        /// <summary>
        /// Base validation text; range errors append the allowed range to it, and
        /// SetParameterValidationError treats any non-empty message as an error state.
        /// </summary>
        private const string InvalidParameterMessage = "参数非法";
        internal const string SourceEditEntryPoint = "IndicatorSetting.EditSource";
        private const string SettingsInputBackgroundBrushKey = "Brush.SurfaceQuinary";
        private const string SettingsInputBorderBrushKey = "Brush.Border12";

        private readonly ListBox _navListBox;
        private readonly Grid _settingsColumnsHost;
        private readonly StackPanel _lineColumnHost;
        private readonly Border _settingsColumnDivider;
        private readonly StackPanel _paramColumnHost;
        private readonly StackPanel _lineConfigPanel;
        private readonly StackPanel _paramConfigPanel;
        private readonly TextBlock _descriptionText;
        private readonly FxButton _restoreDefaultsButton;
        /// <summary>
        /// Live settings lookup, defaulting to IndicatorConfig.GetIndicatorById; LoadIndicator
        /// reads models from it and RefreshCalculatedLineStyles polls it for styles calculated
        /// after a restore.
        /// </summary>
        private readonly Func<string, IndicatorModel?> _indicatorResolver;
        /// <summary>
        /// Lookup for factory settings, used when restoring defaults and when deciding whether the
        /// restore button should be enabled.
        /// </summary>
        private readonly Func<string, IndicatorModel?> _defaultIndicatorResolver;
        /// <summary>
        /// Asynchronous restore callback keyed by indicator id; a false result is shown as a failed
        /// restore.
        /// </summary>
        private readonly Func<string, Task<bool>> _restoreIndicatorSettings;
        /// <summary>
        /// True while a restore is in flight; commits and debounced commits are ignored meanwhile,
        /// so rebuilding the panels during a restore is not emitted as a user edit.
        /// </summary>
        private bool _isRestoringDefaults;
        /// <summary>
        /// Set by the Closed handler; the asynchronous, timer and refresh paths check it so nothing
        /// is raised or rebuilt after the window is gone.
        /// </summary>
        private bool _isClosed;
        /// <summary>
        /// Set after a restore whose defaults carry no line styles, meaning the styles still have
        /// to be calculated; a raised user commit, a new load or a successful refresh clears it.
        /// </summary>
        private bool _awaitingCalculatedStyles;
        /// <summary>
        /// Last serialized params and line-style JSON that was loaded, restored or emitted; a built
        /// change equal to it is not raised again.
        /// </summary>
        private IndicatorSettingChange? _settingsSnapshot;
        /// <summary>
        /// Ordinal set of indicator ids the list may show; null means every cached indicator is
        /// listed.
        /// </summary>
        private readonly HashSet<string>? _availableIndicatorIds;
        /// <summary>
        /// Debounce timer for typed text; its tick performs the actual commit.
        /// </summary>
        private readonly DispatcherTimer _paramPreviewTimer;
        private string? _currentIndicatorId;
        private IndicatorModel? _currentModel;

        /// <summary>
        /// Preview and settings events are raised together, preview first, on each effective edit;
        /// IndicatorSettingsChanged is also raised alone by the apply-to-all-periods button with
        /// ApplyToAllPeriods set.
        /// </summary>
        public event Action<IndicatorSettingChange?>? IndicatorPreviewChanged;
		public event Action<IndicatorSettingChange>? IndicatorSettingsChanged;
		public event Action<string>? IndicatorSourceEditRequested;

        protected override bool ReuseDetachedModelessWindow => false;

        /// <summary>
        /// Working copies parsed from the current model's JSON; the row closures mutate their
        /// elements in place, and BuildSettingChange serializes them.
        /// </summary>
        private List<IndicatorParamModel> _currentParams = new List<IndicatorParamModel>();
        private List<IndicatorLineStyle> _currentLineStyles = new List<IndicatorLineStyle>();
        private bool _isMainGroupExpanded = true;
        private bool _isViceGroupExpanded = true;
        /// <summary>
        /// Editors kept in the same order as _currentParams and _currentLineStyles, because
        /// validation and serialization pair them by index; BuildConfigPanels clears and refills
        /// both lists together with the rows.
        /// </summary>
        private readonly List<FxNumericStepper> _paramSteppers = new List<FxNumericStepper>();
        private readonly List<FxNumericStepper> _lineThicknessSteppers = new List<FxNumericStepper>();

        /// <summary>
        /// 初始化<see cref="IndicatorSettingWindow"/>的新实例。
        /// </summary>
        public IndicatorSettingWindow(
            string initialIndicatorId,
            Func<string, IndicatorModel?>? indicatorResolver = null,
            IEnumerable<string>? availableIndicatorIds = null,
            Func<string, IndicatorModel?>? defaultIndicatorResolver = null,
            Func<string, Task<bool>>? restoreIndicatorSettings = null,
            string? periodDisplayName = null) {
            _currentIndicatorId = initialIndicatorId;
            _indicatorResolver = indicatorResolver ?? IndicatorConfig.GetIndicatorById;
            _defaultIndicatorResolver = defaultIndicatorResolver ?? IndicatorConfig.GetIndicatorById;
            // Without a callback, restoring asks the located catalog service; when no service is
            // registered the null-conditional chain falls through to a completed false task, which
            // ApplyRestoredDefaults reports as a failed restore.
            _restoreIndicatorSettings = restoreIndicatorSettings ??
                (id => ServiceLocator.TryGetService<IIndicatorCatalogService>()?
                    .RestoreIndicatorSettingsAsync(id) ?? Task.FromResult(false));
            // The id list is copied into an ordinal set once, so later changes to the caller's
            // sequence do not affect filtering.
            _availableIndicatorIds = availableIndicatorIds != null
                ? new HashSet<string>(availableIndicatorIds, StringComparer.Ordinal)
                : null;
            UpdatePeriodDisplayName(periodDisplayName);
            Width = WindowWidth;
            Height = WindowHeight;
            CanResize = false;
            PreferMacNativeTrafficLightsInDialog = true;
            ShowMaximizeButton = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetWindowBackgroundKey("Brush.SurfaceTertiary");
            // Each keystroke restarts this 220 ms timer, and the tick stops it before committing,
            // so one burst of typing produces a single commit.
            _paramPreviewTimer = new DispatcherTimer {
                Interval = TimeSpan.FromMilliseconds(220)
            };
            _paramPreviewTimer.Tick += (_, _) => {
                _paramPreviewTimer.Stop();
                CommitCurrentIndicatorChangeIfPossible();
            };
            // Marks the window closed and drops any pending debounced commit.
            Closed += (_, _) => {
                _isClosed = true;
                _paramPreviewTimer.Stop();
            };
            // Created before the layout because CreateBottomBar places this shared field instead
            // of building its own button, and restore code later relabels and enables it.
            _restoreDefaultsButton = CreateRestoreDefaultsButton();

            // Two columns (navigation, content) and two rows; the navigation spans both rows while
            // the content and footer share the right column.
            var root = new FxGrid {
                ColumnDefinitions = new ColumnDefinitions($"{NavPanelWidth},*"),
                RowDefinitions = new RowDefinitions($"*,{FooterHeight}")
            };
            root.SetBackgroundKey("Brush.SurfaceTertiary");
            root.SetColumnSpacingMetric(ComponentMetricKeys.GapSm);
            root.SetMarginMetrics(
                ComponentMetricKeys.MarginMd,
                ComponentMetricKeys.MarginMd,
                ComponentMetricKeys.MarginMd,
                ComponentMetricKeys.MarginNone);

            _navListBox = CreateNavPanel();
            var navSurface = CreateNavSurface(_navListBox);
            root.Children.Add(navSurface);
            Grid.SetColumn(navSurface, 0);
            Grid.SetRowSpan(navSurface, 2);

            // Only vertical scrolling is allowed, so long descriptions wrap instead of widening
            // the content.
            var scrollViewer = new FxScrollViewer {
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
            };
            scrollViewer.SetBackgroundKey("Brush.Transparent");

            var content = new FxStackPanel();
            content.SetBackgroundKey("Brush.Transparent");
            content.SetSpacingMetric(SectionGapMetric);
            content.SetMarginMetrics(ContentHorizontalPaddingMetric,
                ComponentMetricKeys.GapLg,
                ContentHorizontalPaddingMetric,
                ComponentMetricKeys.GapLg);

            _lineConfigPanel = CreateSettingsContentPanel();
            _paramConfigPanel = CreateSettingsContentPanel();
            _lineColumnHost = CreateSettingsColumn(_lineConfigPanel);
            _paramColumnHost = CreateSettingsColumn(_paramConfigPanel);
            _settingsColumnDivider = CreateSettingsColumnDivider();

            // Holds the line column, divider and parameter column; UpdateSettingsColumnsLayout
            // reassigns their columns and the grid's column definitions every time the panels are
            // rebuilt.
            _settingsColumnsHost = new FxGrid {
                VerticalAlignment = VerticalAlignment.Top
            };
            _settingsColumnsHost.Children.Add(_lineColumnHost);
            _settingsColumnsHost.Children.Add(_settingsColumnDivider);
            _settingsColumnsHost.Children.Add(_paramColumnHost);
            content.Children.Add(CreateSection("指标设置", _settingsColumnsHost));

            _descriptionText = new FxTextBlock {
                TextWrapping = TextWrapping.Wrap
            };
            _descriptionText.SetFontSizeKey(FontKeys.Smaller);
            _descriptionText.SetForegroundKey("Brush.TextTertiary");
            content.Children.Add(CreateSection("指标说明", _descriptionText));

            scrollViewer.Content = content;
            var contentSurface = CreateContentSurface(scrollViewer);
            root.Children.Add(contentSurface);
            Grid.SetColumn(contentSurface, 1);
            Grid.SetRow(contentSurface, 0);

            var bottomBar = CreateBottomBar();
            root.Children.Add(bottomBar);
            Grid.SetColumn(bottomBar, 1);
            Grid.SetRow(bottomBar, 1);

            Content = root;
            // Runs last because selecting an entry fires SelectionChanged, which loads the
            // indicator into the panels, so every panel field must already be assigned.
            PopulateNavList(initialIndicatorId);
        }

        /// <summary>
        /// Rounded surface behind the scrolling settings, drawn with the same brush key as the
        /// input editors.
        /// </summary>
        private static FxBorder CreateContentSurface(Control child) {
            var contentSurface = new FxBorder {
                Child = child,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            contentSurface.SetBackgroundKey(SettingsInputBackgroundBrushKey);
            contentSurface.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
            return contentSurface;
        }

        /// <summary>
        /// Rebuilds both editor panels from the working lists; the stepper registries are cleared
        /// first so their indexes line up with the freshly created rows, and the column layout is
        /// recomputed last.
        /// </summary>
        private void BuildConfigPanels() {
            _lineConfigPanel.Children.Clear();
            _paramConfigPanel.Children.Clear();
            _lineThicknessSteppers.Clear();
            _paramSteppers.Clear();
            BuildLineConfig();
            BuildParamConfig();
            UpdateSettingsColumnsLayout();
        }

        /// <summary>
        /// Placeholder row, given the normal row height so an empty column keeps the same vertical
        /// rhythm.
        /// </summary>
        private static Control CreateEmptyText(string text) {
            var emptyText = new FxTextBlock {
                Text = text,
                Height = SettingRowHeight,
                VerticalAlignment = VerticalAlignment.Center
            };
            emptyText.SetFontSizeKey(FontKeys.Smaller);
            emptyText.SetForegroundKey("Brush.TextTertiary");
            return emptyText;
        }

        /// <summary>
        /// Footer with restore-defaults on the left and edit-source plus apply-to-all-periods
        /// right-aligned in the Auto column.
        /// </summary>
        private Avalonia.Controls.Border CreateBottomBar() {
            var row = new FxGrid {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                VerticalAlignment = VerticalAlignment.Center
            };
            _restoreDefaultsButton.Margin = new Avalonia.Thickness(0);
            row.Children.Add(_restoreDefaultsButton);
            Grid.SetColumn(_restoreDefaultsButton, 0);

            var rightActions = new FxStackPanel {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            rightActions.SetSpacingMetric(ComponentMetricKeys.MarginMd);

            var editSourceButton = CreateEditSourceButton();
            var applyButton = CreateApplyAllPeriodsButton();
            rightActions.Children.Add(editSourceButton);
            rightActions.Children.Add(applyButton);
            row.Children.Add(rightActions);
            Grid.SetColumn(rightActions, 1);

            var bar = new FxBorder {
                Child = row,
                Height = FooterHeight
            };
            bar.SetBackgroundKey("Brush.SurfaceTertiary");
            bar.SetPaddingMetrics(
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingSm);
            return bar;
        }

        /// <summary>
        /// Small button that calls onClick without the event arguments; a minWidth of 0 lets the
        /// button size to its text.
        /// </summary>
        private static FxButton CreateButton(
            string text,
            Action onClick,
            GalvaRiaButtonVariant variant,
            double minWidth) {
            var button = new FxButton {
                Content = text,
                Variant = variant,
                Size = GalvaRiaControlSize.Small,
                MinWidth = minWidth
            };
            button.Click += (_, _) => onClick();
            return button;
        }

        private FxButton CreateRestoreDefaultsButton() {
            var button = CreateButton("恢复默认", OnResetClicked, GalvaRiaButtonVariant.TextPrimary, 0);
            button.HorizontalAlignment = HorizontalAlignment.Left;
            button.SetPaddingMetrics(
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingNone);
            return button;
        }

        private FxButton CreateApplyAllPeriodsButton() {
            var button = CreateButton("应用于全部周期", OnApplyAllClicked,
                GalvaRiaButtonVariant.Secondary, 136);
            ApplySecondaryButtonChrome(button);
            return button;
        }

        private FxButton CreateEditSourceButton() {
            var button = CreateButton("编辑源码", OnEditSourceClicked,
                GalvaRiaButtonVariant.Secondary, 0);
            ApplySecondaryButtonChrome(button);
            return button;
        }

        /// <summary>
        /// Replaces the secondary variant's brushes with theme surface brushes looked up at
        /// creation; normal and hover text share the primary text brush.
        /// </summary>
        private static void ApplySecondaryButtonChrome(FxButton button) {
            button.UseHoverOverlay = true;
            button.NormalBackground = Themes.Brushes["Brush.SurfaceButtonBase"];
            button.HoverBackground = Themes.Brushes["Brush.Interactive.HoverSurface"];
            button.PressedBackground = Themes.Brushes["Brush.Interactive.PressedSurface"];
            button.NormalBorderBrush = Themes.Brushes["Brush.SurfaceButtonBase"];
            button.PressedBorderBrush = Themes.Brushes["Brush.Interactive.PressedSurface"];
            button.NormalForeground = Themes.Brushes["Brush.TextPrimary"];
            button.HoverForeground = Themes.Brushes["Brush.TextPrimary"];
        }

        /// <summary>
        /// Picks a layout from what the indicator has. With both lines and params the grid gets
        /// '*,Auto,*' and the columns sit at 0, 1 and 2. With only params the line column hides and
        /// params move to column 0 of a single '*' column. With only lines, or with neither, just
        /// the line column shows.
        /// </summary>
        private void UpdateSettingsColumnsLayout() {
            var hasLines = _currentLineStyles.Count > 0;
            var hasParams = _currentParams.Count > 0;
            var showDivider = hasLines && hasParams;

            // The line column also stays visible when there are no params, so an indicator with
            // nothing to edit still shows the line panel's empty message.
            _lineColumnHost.IsVisible = hasLines || !hasParams;
            _paramColumnHost.IsVisible = hasParams;
            _settingsColumnDivider.IsVisible = showDivider;

            Grid.SetColumn(_lineColumnHost, 0);
            Grid.SetColumn(_settingsColumnDivider, showDivider ? 1 : 0);
            Grid.SetColumn(_paramColumnHost, showDivider ? 2 : 0);

            _settingsColumnsHost.ColumnDefinitions = showDivider
                ? new ColumnDefinitions("*,Auto,*")
                : new ColumnDefinitions("*");
        }

        /// <summary>
        /// Section made of an accent header above the given content, spaced by the title gap
        /// metric.
        /// </summary>
        private static Control CreateSection(string title, Control content) {
            var section = new FxStackPanel();
            section.Children.Add(CreateSectionHeader(title));
            section.Children.Add(content);
            section.SetSpacingMetric(SectionTitleGapMetric);
            return section;
        }

        /// <summary>
        /// Wraps a content panel so the column host can be shown, hidden and moved independently of
        /// the rows it contains.
        /// </summary>
        private static FxStackPanel CreateSettingsColumn(Control content) {
            var panel = new FxStackPanel {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top
            };
            panel.Children.Add(content);
            return panel;
        }

        private static FxStackPanel CreateSettingsContentPanel() {
            return new FxStackPanel {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top
            };
        }

        /// <summary>
        /// Vertical 1-pixel rule, only visible when both columns are present, with equal margins on
        /// both sides.
        /// </summary>
        private static Avalonia.Controls.Border CreateSettingsColumnDivider() {
            var divider = new FxBorder {
                Width = SettingsColumnDividerWidth,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            divider.SetBackgroundKey("Brush.Border04");
            divider.SetMarginMetrics(
                SettingsColumnMarginMetric,
                ComponentMetricKeys.MarginNone,
                SettingsColumnMarginMetric,
                ComponentMetricKeys.MarginNone);
            return divider;
        }

        /// <summary>
        /// Header row: a 3 by 14 accent bar in a 3-pixel column, then the semibold title in the
        /// remaining width.
        /// </summary>
        private static Control CreateSectionHeader(string title) {
            var accentBar = new FxBorder {
                Width = 3,
                Height = 14,
                VerticalAlignment = VerticalAlignment.Center
            };
            accentBar.SetBackgroundKey("Brush.BorderActive");
            var titleText = new FxTextBlock {
                Text = title,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            titleText.SetFontSizeKey(FontKeys.Smaller);
            titleText.SetForegroundKey("Brush.TextPrimary");
            var row = new FxGrid {
                ColumnDefinitions = new ColumnDefinitions("3,*"),
                Height = 18
            };
            row.SetColumnSpacingMetric(ComponentMetricKeys.GapSm);
            row.Children.Add(accentBar);
            Grid.SetColumn(accentBar, 0);
            row.Children.Add(titleText);
            Grid.SetColumn(titleText, 1);
            return row;
        }

        /// <summary>
        /// Small tertiary-colored label placed in the given grid column; alignment defaults to
        /// left.
        /// </summary>
        private static void AddHeaderCell(Grid grid, string text, int col,
            HorizontalAlignment horizontalAlignment = HorizontalAlignment.Left) {
            var tb = new FxTextBlock {
                Text = text,
                HorizontalAlignment = horizontalAlignment,
                VerticalAlignment = VerticalAlignment.Center
            };
            tb.SetFontSizeKey(FontKeys.Smallest);
            tb.SetForegroundKey("Brush.TextTertiary");
            grid.Children.Add(tb);
            Grid.SetColumn(tb, col);
        }

        private static Control CreateDivider() {
            var divider = new FxBorder {
                Height = DividerHeight,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            divider.SetBackgroundKey("Brush.Border04");
            return divider;
        }

        /// <summary>
        /// Shows either an empty message or a header plus one row per line style, with dividers
        /// between rows but not after the last; header cells use columns 0, 1, 2 and 4 because
        /// column 3 is the gap from CreateLineColumnDefinitions.
        /// </summary>
        private void BuildLineConfig() {
            if (_currentLineStyles.Count == 0) {
                _lineConfigPanel.Children.Add(CreateEmptyText("当前指标没有可配置的指标线"));
                return;
            }

            var headerGrid = new FxGrid {
                ColumnDefinitions = CreateLineColumnDefinitions(),
                Height = HeaderRowHeight
            };
            AddHeaderCell(headerGrid, "开关", 0);
            AddHeaderCell(headerGrid, "指标线", 1);
            AddHeaderCell(headerGrid, "线宽", 2);
            AddHeaderCell(headerGrid, "颜色", 4, HorizontalAlignment.Right);
            _lineConfigPanel.Children.Add(headerGrid);
            _lineConfigPanel.Children.Add(CreateDivider());

            for (var i = 0; i < _currentLineStyles.Count; i++) {
                var row = CreateLineConfigRow(i);
                _lineConfigPanel.Children.Add(row);
                if (i < _currentLineStyles.Count - 1) {
                    _lineConfigPanel.Children.Add(CreateDivider());
                }
            }
        }

        /// <summary>
        /// Builds one line row whose handlers write straight into the captured IndicatorLineStyle
        /// element and then commit; the same object sits in _currentLineStyles, so serialization
        /// sees the edit.
        /// </summary>
        private Avalonia.Controls.Grid CreateLineConfigRow(int index) {
            var row = new FxGrid {
                ColumnDefinitions = CreateLineColumnDefinitions(),
                Height = SettingRowHeight
            };
            var style = _currentLineStyles[index];

            var switchControl = new FxSwitch {
                IsChecked = style.IsVisible,
                Size = GalvaRiaControlSize.Small,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Toggling visibility dims or restores the rest of the row and commits immediately.
            switchControl.IsCheckedChanged += (_, _) => {
                style.IsVisible = switchControl.IsChecked == true;
                ApplyLineRowEnabledState(row, style.IsVisible);
                CommitCurrentIndicatorChangeIfPossible();
            };
            row.Children.Add(switchControl);
            Grid.SetColumn(switchControl, 0);

            var nameText = new FxTextBlock {
                Text = style.LineName,
                VerticalAlignment = VerticalAlignment.Center
            };
            nameText.SetMarginMetrics(
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginMd,
                ComponentMetricKeys.MarginNone);
            nameText.SetFontSizeKey(FontKeys.Small);
            nameText.SetForegroundKey("Brush.TextPrimary");
            row.Children.Add(nameText);
            Grid.SetColumn(nameText, 1);

            var thicknessEditor = CreateLineThicknessEditor(style);
            row.Children.Add(thicknessEditor);
            Grid.SetColumn(thicknessEditor, 2);

            // The selector is declared first so its callbacks can refer to it; initializingColor
            // stays true while the stored key and opacity are pushed in, so those setup calls are
            // not treated as user edits.
            ColorSwatchSelector? colorSelector = null;
            var initializingColor = true;
            colorSelector = new ColorSwatchSelector(
                ChartProtocolPalette.BrushKeys,
                showOpacitySlider: true,
                onSelectionChanged: _ => {
                    // Only a selection that yields a palette key is stored; the swatch opacity is
                    // copied along with it so color and opacity stay in step.
                    if (!initializingColor &&
                        colorSelector!.SelectedBrushKey is { } selectedKey) {
                        style.ColorKey = selectedKey;
                        style.Opacity = colorSelector.SwatchOpacity;
                        CommitCurrentIndicatorChangeIfPossible();
                    }
                },
                onOpacityChanged: opacity => {
                    if (initializingColor) {
                        return;
                    }
                    // An opacity change also refreshes the unselected preview, so a color outside
                    // the palette shows the new opacity.
                    style.Opacity = opacity;
                    RefreshUnselectedPreview();
                    CommitCurrentIndicatorChangeIfPossible();
                },
                colorResolver: key => ((ISolidColorBrush)IndicatorBrushResolver
                    .ResolveLineBrush(key, index))
                    .Color) {
                PreviewSize = EditorHeight,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // The stored key is converted to its runtime form before selecting; when the selector
            // ends up with no selected key, its preview is instead tied to theme changes through
            // RefreshUnselectedPreview.
            colorSelector.ClearSelection();
            var runtimeKey = ChartProtocolBrushKeyConverter.ToRuntime(style.ColorKey);
            colorSelector.SetSelectedKey(runtimeKey);
            colorSelector.SwatchOpacity = style.GetEffectiveOpacity();
            if (colorSelector.SelectedBrushKey == null) {
                colorSelector.BindThemeTokens(RefreshUnselectedPreview);
            }
            initializingColor = false;
            row.Children.Add(colorSelector);
            Grid.SetColumn(colorSelector, 4);

            // Shows the resolved color of the line's key at its effective opacity as the
            // unselected preview; it does nothing once a palette swatch is selected.
            void RefreshUnselectedPreview() {
                if (colorSelector != null &&
                    colorSelector.SelectedBrushKey == null &&
                    IndicatorBrushResolver.ResolveLineBrush(
                        style.ColorKey,
                        index,
                        style.GetEffectiveOpacity()) is ISolidColorBrush brush) {
                    colorSelector.SetUnselectedPreview(brush.Color.ToString());
                }
            }

            // Applied at build time too, so hidden lines start dimmed.
            ApplyLineRowEnabledState(row, style.IsVisible);

            return row;
        }

        /// <summary>
        /// Dims to 0.35 opacity and disables every cell of a hidden line except its switch, which
        /// stays fully enabled so the line can be turned back on.
        /// </summary>
        private static void ApplyLineRowEnabledState(
            Grid row,
            bool isEnabled) {
            foreach (var child in row.Children) {
                if (child is FxSwitch) {
                    child.Opacity = 1;
                    child.IsEnabled = true;
                    continue;
                }
                child.Opacity = isEnabled ? 1 : 0.35;
                child.IsEnabled = isEnabled;
            }
        }

        /// <summary>
        /// Five columns: switch 48, name taking the rest, width editor 110, a theme gap, color 40.
        /// The gap is evaluated from the metric key at each call, so rows built later use the
        /// current theme value.
        /// </summary>
        private static ColumnDefinitions CreateLineColumnDefinitions() {
            var gap = ThemeMetricExtension.EvaluateMetricExpression(
                ComponentMetricKeys.GapMd);
            return new ColumnDefinitions(
                $"{LineSwitchColumnWidth},*,{NumericEditorWidth},{gap},{LineColorColumnWidth}");
        }

        /// <summary>
        /// Typing only schedules the debounced commit, since widths are later read from text; a
        /// ValueChanged stores the width, truncated to int, and commits at once. Registration order
        /// matches the row order of BuildLineConfig.
        /// </summary>
        private Control CreateLineThicknessEditor(
            IndicatorLineStyle style) {
            var thicknessBox = CreateSettingsStepper(
                style.LineThick,
                MinLineThickness,
                MaxLineThickness,
                1,
                0,
                NumericEditorWidth);
            thicknessBox.TextChanged += (_, _) => ScheduleImmediateCommit();
            thicknessBox.ValueChanged += (_, e) => {
                style.LineThick = (int)e.NewValue;
                CommitCurrentIndicatorChangeIfPossible();
            };
            _lineThicknessSteppers.Add(thicknessBox);
            return thicknessBox;
        }

        /// <summary>
        /// Every double goes through ToSafeDecimal because the stepper takes decimal values;
        /// numeric-only input is switched on for all settings editors.
        /// </summary>
        private static FxNumericStepper CreateSettingsStepper(
            double value,
            double min,
            double max,
            double step,
            int decimalPlaces,
            double width) {
            var stepper = new FxNumericStepper {
                Width = width,
                Height = EditorHeight,
                MinHeight = EditorHeight,
                MaxHeight = EditorHeight,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Minimum = ToSafeDecimal(min),
                Maximum = ToSafeDecimal(max),
                Step = ToSafeDecimal(step),
                DecimalPlaces = decimalPlaces,
                Value = ToSafeDecimal(value),
                BackgroundBrushKey = SettingsInputBackgroundBrushKey,
                BorderBrushKey = SettingsInputBorderBrushKey,
                RestrictToNumericInput = true
            };
            return stepper;
        }

        /// <summary>
        /// NaN and infinities become 0 instead of reaching the decimal cast.
        /// </summary>
        private static decimal ToSafeDecimal(double value) {
            if (!double.IsFinite(value)) {
                return 0m;
            }
            return (decimal)value;
        }

        /// <summary>
        /// Reads each width from its stepper text, so debounced typing is picked up. Text must be
        /// an invariant-culture integer: '3' passes, while '2.5' or blank fails the whole build and
        /// is logged. Parsed widths are clamped to 1..9 and written back to both the style and the
        /// stepper, so '15' becomes 9 in both, before the list is serialized with the model's
        /// source code language.
        /// </summary>
        private bool TryBuildLineStylesJson(out string lineStylesJson) {
            for (var i = 0; i < _currentLineStyles.Count && i < _lineThicknessSteppers.Count; i++) {
                if (!int.TryParse(_lineThicknessSteppers[i].Text?.Trim(),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out var thick)) {
                    LogHelper.Quote.LogError(
                        $"[IndicatorSettingWindow] Invalid line thick: indicatorId={_currentIndicatorId}, line={_currentLineStyles[i].LineName}, text={_lineThicknessSteppers[i].Text}");
                    lineStylesJson = string.Empty;
                    return false;
                }
                thick = Math.Clamp(thick, MinLineThickness, MaxLineThickness);
                _currentLineStyles[i].LineThick = thick;
                _lineThicknessSteppers[i].Value = thick;
            }
            lineStylesJson = IndicatorLineStyle.SerializeToCloudJson(_currentLineStyles,
                _currentModel?.SourceCodeLang);
            return true;
        }

        /// <summary>
        /// Blank or null names leave the bare title; otherwise the trimmed name is appended in
        /// full-width parentheses.
        /// </summary>
        internal void UpdatePeriodDisplayName(string? periodDisplayName) {
            Title = string.IsNullOrWhiteSpace(periodDisplayName)
                ? "指标设置"
                : "指标设置（" + periodDisplayName.Trim() + "）";
        }

        /// <summary>
        /// Selects the list entry when the indicator is listed, letting SelectionChanged load it.
        /// Otherwise the matching group is expanded according to IsMainIndicator and the list
        /// rebuilt; if the id is still not listed, for example because the available-id filter
        /// excludes it, PopulateNavList loads it directly without a highlighted entry.
        /// </summary>
        public void SelectIndicator(string indicatorId) {
            if (string.IsNullOrWhiteSpace(indicatorId)) {
                return;
            }
            if (_navListBox.ItemsSource is IEnumerable<ListBoxItem> items) {
                var item = items.FirstOrDefault(item =>
                    item.Tag is NavItem navItem && navItem.IndicatorId == indicatorId);
                if (item is not null) {
                    _navListBox.SelectedItem = item;
                    return;
                }
            }
            if (IndicatorConfig.IsMainIndicator(indicatorId)) {
                _isMainGroupExpanded = true;
            }
            else {
                _isViceGroupExpanded = true;
            }
            PopulateNavList(indicatorId);
        }

        /// <summary>
        /// Reloads only when the id matches the open indicator exactly, rebuilding rows and the
        /// snapshot from the live resolver; other ids and calls after close are ignored.
        /// </summary>
        public void RefreshIndicator(string indicatorId) {
            if (_isClosed || string.IsNullOrWhiteSpace(indicatorId) ||
                !string.Equals(indicatorId, _currentIndicatorId, StringComparison.Ordinal)) {
                return;
            }

            LoadIndicator(indicatorId);
        }

        /// <summary>
        /// Navigation backdrop with a larger bottom padding than the other sides.
        /// </summary>
        private static FxBorder CreateNavSurface(Control child) {
            var surface = new FxBorder {
                Child = child,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            surface.SetBackgroundKey("Brush.SurfaceTertiary");
            surface.SetPaddingMetrics(
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingMd);
            return surface;
        }

        /// <summary>
        /// Selection drives both actions: a category entry toggles its group, an indicator entry
        /// loads that indicator. Selections that are not a ListBoxItem with a NavItem tag are
        /// ignored.
        /// </summary>
        private ListBox CreateNavPanel() {
            var listBox = new FxListBox {
                SelectionMode = SelectionMode.Single,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            listBox.SetBackgroundKey("Brush.Transparent");
            listBox.SetForegroundKey("Brush.TextPrimary");
            listBox.SetBorderThicknessMetric(ComponentMetricKeys.PaddingNone);

            listBox.SelectionChanged += (_, _) => {
                if (listBox.SelectedItem is not ListBoxItem item || item.Tag is not NavItem navItem) {
                    return;
                }
                if (navItem.IsCategory) {
                    ToggleNavCategory(navItem.Category);
                    return;
                }
                LoadIndicator(navItem.IndicatorId);
            };

            return listBox;
        }

        /// <summary>
        /// Rebuilds the whole list from the indicator cache, filtered by _availableIndicatorIds
        /// when set: main header, main indicators if expanded, sub-chart header, then sub-chart
        /// indicators if expanded. The entry whose id equals selectId is selected, which loads it
        /// through SelectionChanged; when none matches, for instance because its group is
        /// collapsed, the indicator is loaded directly so the right side still shows it.
        /// </summary>
        private void PopulateNavList(string? selectId) {
            var all = IndicatorConfig.GetAllIndicatorCache();
            var available = _availableIndicatorIds != null
                ? all.Where(m => _availableIndicatorIds.Contains(m.IndicatorId))
                : all;
            var mainIndicators = available.Where(m => m.IsMain).ToList();
            var viceIndicators = available.Where(m => !m.IsMain).ToList();
            var items = new List<ListBoxItem> {
                CreateNavCategoryItem("主图指标", NavCategory.Main, _isMainGroupExpanded)
            };
            if (_isMainGroupExpanded) {
                items.AddRange(mainIndicators.Select(m => CreateNavIndicatorItem(new NavItem {
                    DisplayName = m.Name,
                    IndicatorId = m.IndicatorId
                })));
            }
            items.Add(CreateNavCategoryItem("副图指标", NavCategory.Vice, _isViceGroupExpanded));
            if (_isViceGroupExpanded) {
                items.AddRange(viceIndicators.Select(m => CreateNavIndicatorItem(new NavItem {
                    DisplayName = m.Name,
                    IndicatorId = m.IndicatorId
                })));
            }
            _navListBox.ItemsSource = items;

            var selectItem = items.FirstOrDefault(item =>
                item.Tag is NavItem navItem && navItem.IndicatorId == selectId);
            if (selectItem != null) {
                _navListBox.SelectedItem = selectItem;
            }
            else {
                LoadIndicator(selectId);
            }
        }

        /// <summary>
        /// Header entries carry a NavItem with IsCategory set; the arrow icon reflects the expanded
        /// state, and the entry is not focusable.
        /// </summary>
        private static ListBoxItem CreateNavCategoryItem(
            string title,
            NavCategory category,
            bool isExpanded) {
            var navItem = new NavItem {
                DisplayName = title,
                IsCategory = true,
                Category = category
            };
            var panel = new FxStackPanel {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.SetSpacingMetric(ComponentMetricKeys.GapXs);
            panel.Children.Add(new GalvaRiaIcon(isExpanded
                    ? FigmaIconKeys.CommonArrowDown12
                    : FigmaIconKeys.CommonArrowRight24,
                "Brush.IconSecondary", "Brush.IconSecondary") {
                VerticalAlignment = VerticalAlignment.Center
            });
            panel.Children.Add(CreateNavText(title, "Brush.TextTertiary", FontKeys.Smallest, FontWeight.Medium));
            var categoryItem = new FxListBoxItem {
                Content = panel,
                Tag = navItem,
                Focusable = false
            };
            categoryItem.SetBackgroundKey("Brush.Transparent");
            categoryItem.SetPaddingMetrics(
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingMd);
            return categoryItem;
        }

        /// <summary>
        /// Flips one group's flag and rebuilds the list, reselecting the open indicator; if it now
        /// sits in a collapsed group the rebuild loads it directly, so the content stays on it.
        /// </summary>
        private void ToggleNavCategory(NavCategory category) {
            if (category == NavCategory.Main) {
                _isMainGroupExpanded = !_isMainGroupExpanded;
            }
            else {
                _isViceGroupExpanded = !_isViceGroupExpanded;
            }
            PopulateNavList(_currentIndicatorId);
        }

        /// <summary>
        /// Leading spaces in the name are trimmed and replaced by a metric-based indent, so
        /// children line up under their header.
        /// </summary>
        private static ListBoxItem CreateNavIndicatorItem(NavItem navItem) {
            var text = CreateNavText(navItem.DisplayName.TrimStart(),
                "Brush.TextPrimary", FontKeys.Smaller, FontWeight.Regular);
            text.SetMarginMetrics(
                NavChildIndentMetric,
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginNone);

            var indicatorItem = new FxListBoxItem {
                Content = text,
                Tag = navItem,
                Height = NavItemHeight
            };
            indicatorItem.SetBackgroundKey("Brush.Transparent");
            indicatorItem.SetPaddingMetrics(
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingNone);
            indicatorItem.SetMarginMetrics(
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginXs,
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginXs);
            return indicatorItem;
        }

        /// <summary>
        /// Single-line label that ends with an ellipsis when the name is wider than the navigation
        /// column.
        /// </summary>
        private static FxTextBlock CreateNavText(string text, string foregroundKey, string fontKey,
            FontWeight fontWeight) {
            var textBlock = new FxTextBlock {
                Text = text,
                FontWeight = fontWeight,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
            };
            textBlock.SetFontSizeKey(fontKey);
            textBlock.SetForegroundKey(foregroundKey);
            return textBlock;
        }

        /// <summary>
        /// Resets per-indicator state before switching: the pending debounce is dropped and any
        /// wait for calculated styles ends. The model comes from the live resolver as a
        /// ShallowCopy; an unknown or null id clears both lists, both panels and the description
        /// instead.
        /// </summary>
        private void LoadIndicator(string? indicatorId) {
            _paramPreviewTimer.Stop();
            _awaitingCalculatedStyles = false;
            _currentIndicatorId = indicatorId;

            _currentModel = _indicatorResolver(indicatorId!)?.ShallowCopy();
            if (_currentModel == null) {
                _currentParams.Clear();
                _currentLineStyles.Clear();
                _lineConfigPanel.Children.Clear();
                _paramConfigPanel.Children.Clear();
                _descriptionText.Text = "";
                UpdateSettingsColumnsLayout();
                return;
            }

            // Panels must exist before the snapshot, because the snapshot is built from stepper
            // texts; taking it here makes the unchanged load count as no change.
            _currentParams = IndicatorParamModel.ParseFromJson(_currentModel.Params);
            _currentLineStyles = IndicatorLineStyle.ParseFromJson(_currentModel.LineStyles);
            BuildConfigPanels();
            CaptureSettingsSnapshot();

            // Turns literal backslash-r-backslash-n sequences and real CRLF pairs into single
            // newlines before display.
            _descriptionText.Text = _currentModel.Description.Replace("\\r\\n", "\n").Replace("\r\n", "\n");
            // The restore button is refreshed after every load so it reflects the newly loaded
            // indicator.
            UpdateRestoreDefaultsButtonState();
        }

        /// <summary>
        /// Same structure as the line panel, with two columns: parameter name and a value editor of
        /// the shared editor width.
        /// </summary>
        private void BuildParamConfig() {
            if (_currentParams.Count == 0) {
                _paramConfigPanel.Children.Add(CreateEmptyText("当前指标没有可配置的参数"));
                return;
            }

            var headerGrid = new FxGrid {
                ColumnDefinitions = new ColumnDefinitions($"*,{NumericEditorWidth}"),
                Height = HeaderRowHeight
            };
            AddHeaderCell(headerGrid, "参数名称", 0);
            AddHeaderCell(headerGrid, "参数值", 1);
            _paramConfigPanel.Children.Add(headerGrid);
            _paramConfigPanel.Children.Add(CreateDivider());

            for (var i = 0; i < _currentParams.Count; i++) {
                var row = CreateParamConfigRow(i);
                _paramConfigPanel.Children.Add(row);
                if (i < _currentParams.Count - 1) {
                    _paramConfigPanel.Children.Add(CreateDivider());
                }
            }
        }

        /// <summary>
        /// The stepper is told not to clamp on commit, so range checks happen here. Typing
        /// re-validates and schedules the debounced commit; ValueChanged stores the value only
        /// inside [LowValue, HighValue] and commits at once. With a range of 1..100, entering 150
        /// keeps CurrentValue, marks the editor, and the commit builds nothing because validation
        /// fails.
        /// </summary>
        private Avalonia.Controls.Grid CreateParamConfigRow(int index) {
            var row = new FxGrid {
                ColumnDefinitions = new ColumnDefinitions($"*,{NumericEditorWidth}"),
                Height = SettingRowHeight
            };

            var param = _currentParams[index];

            var nameText = new FxTextBlock {
                Text = param.ParamName,
                VerticalAlignment = VerticalAlignment.Center
            };
            nameText.SetFontSizeKey(FontKeys.Small);
            nameText.SetForegroundKey("Brush.TextPrimary");
            row.Children.Add(nameText);
            Grid.SetColumn(nameText, 0);

            var valueStepper = CreateSettingsStepper(
                param.CurrentValue,
                param.LowValue,
                param.HighValue,
                1,
                -1,
                NumericEditorWidth);
            valueStepper.ClampValueOnCommit = false;
            valueStepper.TextChanged += (_, _) => {
                UpdateParameterValueValidation(valueStepper, param);
                ScheduleImmediateCommit();
            };
            valueStepper.ValueChanged += (_, e) => {
                if (IsParameterValueInRange((double)e.NewValue, param.LowValue, param.HighValue)) {
                    param.CurrentValue = (double)e.NewValue;
                }
                UpdateParameterValueValidation(valueStepper, param);
                CommitCurrentIndicatorChangeIfPossible();
            };
            // Validates once at build time so a stored value outside its range is flagged as soon
            // as the row appears.
            UpdateParameterValueValidation(valueStepper, param);
            _paramSteppers.Add(valueStepper);
            row.Children.Add(valueStepper);
            Grid.SetColumn(valueStepper, 1);

            return row;
        }

        /// <summary>
        /// Only name, current value and both bounds are serialized, in list order; this string is
        /// also what the snapshot comparison uses for params.
        /// </summary>
        private string SerializeCurrentParams() {
            var payload = _currentParams
                .Select(p => new { ParamName = p.ParamName, CurrentValue = p.CurrentValue, LowValue = p.LowValue, HighValue = p.HighValue })
                .ToList();
            return JsonHelper.SerializeObjectByModel(payload);
        }

        /// <summary>
        /// Checks params in order against their stepper text and stops at the first bad one,
        /// marking only that editor; later editors keep their previous marks. Valid values are
        /// written into _currentParams and their error cleared. In strict mode a failure is also
        /// logged and focus and text selection move to the offending editor.
        /// </summary>
        private bool TryReadParamValues(bool strict) {
            for (var i = 0; i < _currentParams.Count && i < _paramSteppers.Count; i++) {
                if (!TryParseNumericText(_paramSteppers[i].Text, out var value)) {
                    SetParameterValidationError(_paramSteppers[i], InvalidParameterMessage);
                    if (strict) {
                        LogHelper.Quote.LogError(
                            $"[IndicatorSettingWindow] Invalid parameter value: indicatorId={_currentIndicatorId}, param={_currentParams[i].ParamName}, text={_paramSteppers[i].Text}");
                        _paramSteppers[i].FocusInput();
                        _paramSteppers[i].SelectAllText();
                    }
                    return false;
                }

                var parameter = _currentParams[i];
                if (!IsParameterValueInRange(
                        value,
                        parameter.LowValue,
                        parameter.HighValue)) {
                    var rangeError = BuildParameterRangeError(
                        parameter.LowValue,
                        parameter.HighValue);
                    SetParameterValidationError(_paramSteppers[i], rangeError);
                    if (strict) {
                        LogHelper.Quote.LogError(
                            $"[IndicatorSettingWindow] Parameter value out of range: indicatorId={_currentIndicatorId}, param={parameter.ParamName}, value={value}");
                        _paramSteppers[i].FocusInput();
                        _paramSteppers[i].SelectAllText();
                    }
                    return false;
                }

                SetParameterValidationError(
                    _paramSteppers[i],
                    string.Empty);
                _currentParams[i].CurrentValue = value;
            }
            return true;
        }

        /// <summary>
        /// Tries the current culture first, then invariant with thousands separators. Under an
        /// en-US culture '1,500' fails the first parse, which allows no group separators, and
        /// yields 1500 from the second; null or blank text fails both.
        /// </summary>
        private static bool TryParseNumericText(string? text, out double value) {
            text = text?.Trim();
            return double.TryParse(text,
                       NumberStyles.Float,
                       CultureInfo.CurrentCulture,
                       out value) ||
                   double.TryParse(text,
                       NumberStyles.Float | NumberStyles.AllowThousands,
                       CultureInfo.InvariantCulture,
                       out value);
        }

        /// <summary>
        /// Inclusive check; any non-finite input or an inverted range with minimum above maximum is
        /// never in range, so such a parameter always fails validation.
        /// </summary>
        internal static bool IsParameterValueInRange(
            double value,
            double minimum,
            double maximum) {
            if (!double.IsFinite(value) ||
                !double.IsFinite(minimum) ||
                !double.IsFinite(maximum) ||
                minimum > maximum) {
                return false;
            }
            return value >= minimum && value <= maximum;
        }

        /// <summary>
        /// Updates only the error mark, never the stored value: unparsable text gets the base
        /// message, out-of-range values the range message, anything else clears the error.
        /// </summary>
        private static void UpdateParameterValueValidation(FxNumericStepper editor,
            IndicatorParamModel parameter) {
            if (!TryParseNumericText(editor.Text, out var value)) {
                SetParameterValidationError(editor, InvalidParameterMessage);
                return;
            }

            SetParameterValidationError(editor,
                IsParameterValueInRange(value, parameter.LowValue, parameter.HighValue)
                    ? string.Empty
                    : BuildParameterRangeError(parameter.LowValue, parameter.HighValue));
        }

        /// <summary>
        /// Bounds are ordered for display so the message always reads low to high; bounds 2 and 250
        /// produce the base message followed by the range 2～250.
        /// </summary>
        private static string BuildParameterRangeError(double minimum, double maximum) {
            var lowerBound = Math.Min(minimum, maximum);
            var upperBound = Math.Max(minimum, maximum);
            return $"{InvalidParameterMessage}，允许范围：{FormatSettingParameterValue(lowerBound)}～{FormatSettingParameterValue(upperBound)}";
        }

        /// <summary>
        /// Integral values print without decimals, so 5 gives '5'; fractional values use the
        /// invariant general format, so 0.25 gives '0.25'.
        /// </summary>
        private static string FormatSettingParameterValue(double value) {
            if (value != Math.Truncate(value)) {
                return value.ToString("G", CultureInfo.InvariantCulture);
            }
            return value.ToString("F0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An empty message clears the error and removes the tooltip; otherwise an existing
        /// FxToolTip is updated in place or a new one attached.
        /// </summary>
        private static void SetParameterValidationError(
            FxNumericStepper editor,
            string errorMessage) {
            var hasError = errorMessage.Length > 0;
            editor.IsError = hasError;
            if (!hasError) {
                ToolTip.SetTip(editor, null);
                return;
            }
            if (ToolTip.GetTip(editor) is FxToolTip tip) {
                tip.Content = errorMessage;
            }
            else {
                ToolTip.SetTip(editor, new FxToolTip {
                    Content = errorMessage
                });
            }
        }

        /// <summary>
        /// Builds non-strictly and raises preview then settings only when the serialized params or
        /// line styles differ from the snapshot, then moves the snapshot forward. Invalid text
        /// yields null, so nothing is raised, but the restore button state is still refreshed. A
        /// raised change also ends any wait for calculated styles.
        /// </summary>
        private void CommitCurrentIndicatorChangeIfPossible() {
            if (_isRestoringDefaults || _isClosed) {
                return;
            }
            var settings = BuildSettingChange(false, false);
            if (settings != null && !MatchesSettingsSnapshot(settings)) {
                _awaitingCalculatedStyles = false;
                IndicatorPreviewChanged?.Invoke(settings);
                IndicatorSettingsChanged?.Invoke(settings);
                _settingsSnapshot = settings;
            }
            UpdateRestoreDefaultsButtonState();
        }

        private void CaptureSettingsSnapshot() {
            _settingsSnapshot = BuildSettingChange(false, false);
        }

        /// <summary>
        /// Compares only the two JSON strings, so ApplyToAllPeriods plays no part. With no snapshot
        /// yet, both sides are compared against null, so a change carrying JSON text does not
        /// match.
        /// </summary>
        private bool MatchesSettingsSnapshot(IndicatorSettingChange change) {
            return change.ParamsJson == _settingsSnapshot?.ParamsJson &&
                   change.LineStylesJson == _settingsSnapshot?.LineStylesJson;
        }

        /// <summary>
        /// Restarting makes this a trailing debounce: the commit happens 220 ms after the last
        /// keystroke. Calls during a restore or after close are ignored.
        /// </summary>
        private void ScheduleImmediateCommit() {
            if (_isRestoringDefaults || _isClosed) {
                return;
            }
            _paramPreviewTimer.Stop();
            _paramPreviewTimer.Start();
        }

        /// <summary>
        /// Flushes any debounced edit so the current settings are raised before the source-edit
        /// request is sent with the indicator id.
        /// </summary>
        private void OnEditSourceClicked() {
            if (_currentModel == null || string.IsNullOrWhiteSpace(_currentIndicatorId)) {
                return;
            }
            _paramPreviewTimer.Stop();
            CommitCurrentIndicatorChangeIfPossible();
            IndicatorSourceEditRequested?.Invoke(_currentIndicatorId);
        }

        /// <summary>
        /// Fire-and-forget; RestoreDefaultsAsync catches its own errors and resets its own state.
        /// </summary>
        private void OnResetClicked() {
            _ = RestoreDefaultsAsync();
        }

        /// <summary>
        /// Runs one restore at a time, only for an open window with a loaded model. The id is
        /// captured first so a result that arrives after the user switched indicators can be
        /// ignored.
        /// </summary>
        private async Task RestoreDefaultsAsync() {
            if (_isRestoringDefaults || _isClosed || _currentModel == null) {
                return;
            }
            var indicatorId = _currentIndicatorId;
            _isRestoringDefaults = true;
            _paramPreviewTimer.Stop();
            // The whole window content is disabled while the callback runs, so no edits race the
            // restore.
            var content = Content as Control;
            if (content != null) {
                content.IsEnabled = false;
            }
            try {
                var restored = await _restoreIndicatorSettings(indicatorId!);
                // Applying the result is queued on the UI thread at Background priority while
                // _isRestoringDefaults is still true, so the rebuild emits no commits.
                await Dispatcher.UIThread.InvokeAsync(
                    () => ApplyRestoredDefaults(indicatorId!, restored),
                    DispatcherPriority.Background);
            }
            catch (Exception ex) {
                // A thrown restore is logged as a warning and the button is relabelled as a retry;
                // finally always clears the flag and re-enables the content unless the window
                // closed.
                LogHelper.Quote.LogWarn("[IndicatorSettingWindow] 恢复默认失败: indicator=" + indicatorId + ", error=" + ex.Message);
                if (!_isClosed) {
                    _restoreDefaultsButton.Content = "恢复失败，重试";
                }
            }
            finally {
                _isRestoringDefaults = false;
                if (!_isClosed && content != null) {
                    content.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Ignored when closed or when the user moved to another indicator, and a false result only
        /// relabels the button. On success the working lists are reparsed from the default
        /// resolver's model, the panels rebuilt and the snapshot retaken, so the restored state
        /// itself is not raised.
        /// </summary>
        private void ApplyRestoredDefaults(string indicatorId, bool succeeded) {
            if (_isClosed || indicatorId != _currentIndicatorId) {
                return;
            }
            if (!succeeded) {
                _restoreDefaultsButton.Content = "恢复失败，重试";
                return;
            }
            _currentModel = _defaultIndicatorResolver(indicatorId)?.ShallowCopy();
            // With no default model, both lists parse from an empty string.
            _currentParams = IndicatorParamModel.ParseFromJson(_currentModel?.Params ?? "");
            _currentLineStyles = IndicatorLineStyle.ParseFromJson(_currentModel?.LineStyles ?? "");
            // Defaults without line styles mean the styles still have to be calculated, so the
            // window waits for them and tries once right away through RefreshCalculatedLineStyles.
            _awaitingCalculatedStyles = _currentLineStyles.Count == 0;
            BuildConfigPanels();
            CaptureSettingsSnapshot();
            RefreshCalculatedLineStyles();
            _restoreDefaultsButton.Content = "恢复默认";
            UpdateRestoreDefaultsButtonState();
        }

        /// <summary>
        /// Picks up line styles calculated after a restore. Waiting stops once the current settings
        /// differ from the snapshot, which means the user has edited.
        /// </summary>
        internal void RefreshCalculatedLineStyles() {
            if (!_awaitingCalculatedStyles || _isClosed) {
                return;
            }
            var current = BuildSettingChange(false, false);
            if (current == null || !MatchesSettingsSnapshot(current)) {
                _awaitingCalculatedStyles = false;
                return;
            }
            // Keeps waiting, with nothing changed, while the live model is missing or its source
            // code or params differ from the loaded model.
            var latest = _indicatorResolver(_currentIndicatorId!);
            if (latest == null || latest.SourceCode != _currentModel?.SourceCode ||
                latest.Params != _currentModel?.Params) {
                return;
            }
            var lineStyles = IndicatorLineStyle.ParseFromJson(latest.LineStyles);
            // Adopted styles replace the working list and are followed by a rebuild and a new
            // snapshot, so this swap raises no event.
            if (lineStyles.Count > 0) {
                _awaitingCalculatedStyles = false;
                _currentLineStyles = lineStyles;
                BuildConfigPanels();
                CaptureSettingsSnapshot();
                UpdateRestoreDefaultsButtonState();
            }
        }

        /// <summary>
        /// Builds strictly so a bad field is logged and focused. The change is raised only through
        /// IndicatorSettingsChanged with ApplyToAllPeriods set, even when it equals the snapshot,
        /// and the snapshot is not moved.
        /// </summary>
        private void OnApplyAllClicked() {
            _paramPreviewTimer.Stop();
            var settings = BuildSettingChange(true, true);
            if (settings == null) {
                return;
            }

            IndicatorSettingsChanged?.Invoke(settings);
        }

        /// <summary>
        /// Returns null when no model is loaded or any param or width text is invalid. Params are
        /// validated and written back before serialization, then widths are parsed and clamped, so
        /// both JSON strings reflect the editors' visible text.
        /// </summary>
        private IndicatorSettingChange? BuildSettingChange(bool applyToAllPeriods,
            bool strict) {
            if (_currentModel == null) {
                return null;
            }
            if (!TryReadParamValues(strict)) {
                return null;
            }
            var paramsJson = SerializeCurrentParams();
            if (!TryBuildLineStylesJson(out var lineStylesJson)) {
                return null;
            }
            return new IndicatorSettingChange {
                IndicatorId = _currentIndicatorId!,
                ParamsJson = paramsJson,
                LineStylesJson = lineStylesJson,
                ApplyToAllPeriods = applyToAllPeriods
            };
        }

        /// <summary>
        /// The button is enabled only while the indicator differs from its defaults.
        /// </summary>
        private void UpdateRestoreDefaultsButtonState() {
            _restoreDefaultsButton.IsEnabled = !IsCurrentIndicatorAtDefaultState();
        }

        /// <summary>
        /// Checks in order: no default model counts as default, stored overrides count as changed,
        /// and invalid param text counts as changed. Params must then match the defaults by
        /// position in name and value; if the defaults define line styles, each line must match in
        /// name, visibility, width, effective opacity and color key. TryReadParamValues here also
        /// writes parsed values and error marks.
        /// </summary>
        private bool IsCurrentIndicatorAtDefaultState() {
            var defaultModel = _defaultIndicatorResolver(_currentIndicatorId!);
            if (defaultModel == null) {
                return true;
            }
            if (ChartPreferenceService.Shared.HasIndicatorOverrides(_currentIndicatorId!)) {
                return false;
            }
            if (!TryReadParamValues(false)) {
                return false;
            }

            var defaultParams = IndicatorParamModel.ParseFromJson(defaultModel.Params);
            if (defaultParams.Count != _currentParams.Count) {
                return false;
            }
            for (var i = 0; i < defaultParams.Count; i++) {
                if (!string.Equals(defaultParams[i].ParamName, _currentParams[i].ParamName,
                        StringComparison.Ordinal) ||
                    defaultParams[i].CurrentValue != _currentParams[i].CurrentValue) {
                    return false;
                }
            }

            var defaultStyles = IndicatorLineStyle.ParseFromJson(defaultModel.LineStyles);
            // Defaults without line styles skip the line comparison entirely, as happens while
            // calculated styles are still pending after a restore.
            if (defaultStyles.Count == 0) {
                return true;
            }
            if (defaultStyles.Count != _currentLineStyles.Count) {
                return false;
            }
            for (var i = 0; i < defaultStyles.Count; i++) {
                if (!string.Equals(defaultStyles[i].LineName, _currentLineStyles[i].LineName,
                        StringComparison.Ordinal) ||
                    defaultStyles[i].IsVisible != _currentLineStyles[i].IsVisible ||
                    defaultStyles[i].LineThick != _currentLineStyles[i].LineThick ||
                    defaultStyles[i].GetEffectiveOpacity() != _currentLineStyles[i].GetEffectiveOpacity() ||
                    !string.Equals(defaultStyles[i].ColorKey, _currentLineStyles[i].ColorKey,
                        StringComparison.Ordinal)) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Tag payload for list entries; category entries keep an empty IndicatorId, and indicator
        /// entries leave Category at its default. ToString returns the display name.
        /// </summary>
        private class NavItem {
            public string DisplayName { get; set; } = string.Empty;
            public string IndicatorId { get; set; } = string.Empty;
            public bool IsCategory { get; set; }
            public NavCategory Category { get; set; }

            public override string ToString() {
                return DisplayName;
            }
        }

        /// <summary>
        /// The navigation group a category entry toggles.
        /// </summary>
        private enum NavCategory {
            Main,
            Vice
        }
    }
}
