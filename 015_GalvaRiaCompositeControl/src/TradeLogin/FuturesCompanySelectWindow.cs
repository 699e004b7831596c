/*
 * Shows a fixed-size modal dialog where the user picks a futures company and then one of its
 * counters, raising Confirm with both. On load it makes sure the company collection is filled,
 * caches spellings of each company name, and calls Refresh. Refresh rebuilds the whole list:
 * companies filtered by the search text, grouped under a letter with a side index when not
 * searching, five buttons per row. Tapping a company marks it selected and opens a popup of that
 * company's counters, and clicking a counter closes the dialog and fires Confirm. Selection lives
 * in _selectedCompany, _selectedCounter and the checked state of the buttons tracked in
 * _companyButtons. It is cleared whenever the popup closes, except while one company tap replaces
 * another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl.TradeLogin
{
    /// <summary>
    /// Modal dialog whose public surface is the Confirm event, ShowAppWindow and Refresh;
    /// everything else is layout building and selection bookkeeping.
    /// </summary>
    public class FuturesCompanySelectWindow : GalvaRiaModalDialogWindow
    {
        /// <summary>
        /// Layout sizes in pixels, and they add up: search row 32, gap 8 and list frame 544 give
        /// 584, and 4 pixels of padding on each side bring the slot to 592. The list frame's
        /// 12-pixel top and bottom padding leaves 520 for the list and the 512-high index.
        /// </summary>
        private const double DialogWidth = 600;
        private const double DialogHeight = 648;
        private const double LayoutGap = 8;
        private const double ContentSlotHeight = 592;
        private const double SearchHeight = 32;
        private const double ContentPadding = 4;
        private const double ListFrameHeight = 544;
        private const double ListVerticalPadding = 12;
        private const double ListAreaWidth = 556;
        private const double IndexWidth = 12;
        private const double ButtonHeight = 32;
        private const double GroupGap = 12;
        private const double SearchIconSize = 12;
        private const double IndexItemHeight = 12;
        private const double IndexItemGap = 8;
        private const double IndexPanelFullHeight = 512;
        private const double CounterPopupWidth = 426;
        private const double CounterPopupButtonWidth = 128;
        private const double CounterPopupButtonHeight = 24;
        private const double CounterPopupButtonHorizontalPadding = 8;
        private const double CounterPopupGap = 8;
        private const double EmptyStateIconSize = 80;
        private const double EmptyStateSpacing = 3.75;
        private const double EmptyStateMaxWidth = 156;
        /// <summary>
        /// Class that the styles added in ApplyLocalTextBoxStyles match on; within this window only
        /// the search box carries it, so other text boxes keep their template look.
        /// </summary>
        private const string SearchTextBoxClass = "futures-company-search-box";
        /// <summary>
        /// Theme resource keys bound through BindBrush as dynamic resources, so button brushes
        /// follow the active theme.
        /// </summary>
        private const string CompanyButtonNormalBackgroundKey = "Brush.SurfaceButtonBase";
        private const string CompanyButtonHoverBackgroundKey = "Brush.SurfaceActive";
        private const string CompanyButtonSelectedBackgroundKey = "Brush.SurfaceButtonBrand10";
        private const string CompanyButtonNormalForegroundKey = "Brush.TextPrimary";
        private const string CompanyButtonSelectedForegroundKey = "Brush.TextBrand";
        private const string CompanyButtonBorderKey = "Brush.Transparent";
        private const string CounterButtonBackgroundKey = "Brush.SurfaceButtonBase";
        private const string CounterButtonHoverBackgroundKey = "Brush.SurfaceActive";
        private const string CounterButtonForegroundKey = "Brush.TextPrimary";
        private const string CounterButtonBorderKey = "Brush.Transparent";

        /// <summary>
        /// Used to exclude futures counters through IsGuoMiCounter; supplied by the constructor and
        /// never null after it.
        /// </summary>
        private readonly ITradeHelper _tradeHelper;
        /// <summary>
        /// Spellings of each company name keyed by CompanyID, filled by BuildPinyinCache. _pyAll
        /// holds the full spelling for prefix matching in search; _pyFirst holds the first-letter
        /// spelling, used for search and for the group letter when a company has no Category.
        /// </summary>
        private readonly Dictionary<string, string> _pyAll = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _pyFirst = new Dictionary<string, string>();
        /// <summary>
        /// Rebuilt on every Refresh: letter to group panel for scrolling and active-letter
        /// tracking, letter to index text, and CompanyID to its button and label so selection can
        /// restyle them. Search mode adds no anchors or index letters.
        /// </summary>
        private readonly Dictionary<string, Control> _groupAnchors = new Dictionary<string, Control>();
        private readonly Dictionary<string, FxTextBlock> _indexLetters = new Dictionary<string, FxTextBlock>();
        private readonly Dictionary<string, (FxToggleButton Button, FxTextBlock Label)> _companyButtons = new Dictionary<string, (FxToggleButton, FxTextBlock)>();

        /// <summary>
        /// Assigned by the build methods the constructor runs, hence the null! initializers; they
        /// live as long as the window.
        /// </summary>
        private TextBox _searchBox = null!;
        private StackPanel _listPanel = null!;
        private ScrollViewer _listScrollViewer = null!;
        private StackPanel _indexPanel = null!;
        private FxPopup _counterPopup = null!;

        /// <summary>
        /// Current choice: the company is set on tap, the counter only by a counter button click,
        /// and DoConfirm needs both.
        /// </summary>
        private ICompany? _selectedCompany;
        private Counter? _selectedCounter;
        /// <summary>
        /// True only during the synchronous popup close in OnCompanyTapped, telling the Closed
        /// handler not to wipe the selection that is about to be replaced.
        /// </summary>
        private bool _isSwitchingCounterPopup;
        /// <summary>
        /// _activeLetter holds the highlighted index letter so SetActiveLetter can skip repeated
        /// calls; _currentQuery is the last query given to Refresh, reused when a deselected label
        /// gets its highlight back.
        /// </summary>
        private string _activeLetter = string.Empty;
        private string _currentQuery = string.Empty;

        /// <summary>
        /// 确认回调：返回选中的期货公司和柜台
        /// </summary>
        public event Action<ICompany, Counter>? Confirm;

        /// <summary>
        /// Resolves the trade helper through ServiceLocator for callers that have none to pass.
        /// </summary>
        public FuturesCompanySelectWindow() : this(ServiceLocator.GetService<GalvaRia.Interface.Trade.ITrade>().TradeHelperService)
        {
        }

        public FuturesCompanySelectWindow(ITradeHelper tradeHelper)
            : base("选择期货公司",
                  null,
                  width: DialogWidth,
                  height: DialogHeight)
        {
            // A null helper fails here rather than later, when counters are filtered.
            _tradeHelper = tradeHelper ?? throw new ArgumentNullException(nameof(tradeHelper));
            ThemeMetricAutoBinder.EnableFor(this);

            Width = DialogWidth;
            Height = DialogHeight;
            CanResize = false;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.Manual;

            ApplyLocalTextBoxStyles();
            // The popup must exist before BuildDialogContentRoot runs, because that method adds it
            // to the root grid.
            _counterPopup = BuildCounterPopup();

            // No footer: confirmation happens by clicking a counter, not through dialog buttons.
            ConfigureStandardDialogContent(
                BuildDialogContentRoot(),
                GalvaRiaModalDialogFooterConfig.CreateNone());

            // Company data is read and the list is built only once the window has loaded.
            Loaded += OnLoaded;
            KeyDown += (_, e) =>
            {
                // Escape is marked handled and closes the window without raising Confirm.
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    Close();
                }
            };
        }

        /// <summary>
        /// Builds the counter popup once; each company tap replaces its Child and PlacementTarget.
        /// Light dismiss lets a click outside close it.
        /// </summary>
        private FxPopup BuildCounterPopup()
        {
            var popup = new FxPopup
            {
                Placement = PlacementMode.BottomEdgeAlignedLeft,
                VerticalOffset = LayoutGap / 2,
                IsLightDismissEnabled = true
            };

            // Any close, including light dismiss or Refresh setting IsOpen to false, clears the
            // selection unless OnCompanyTapped is switching to another company.
            popup.Closed += (_, _) =>
            {
                if (!_isSwitchingCounterPopup)
                {
                    ClearCompanySelectionState();
                }
            };

            return popup;
        }

        /// <summary>
        /// Adds window-level styles that reach into the search box template. The template border is
        /// transparent with zero thickness in both normal and focused states, so only the outer
        /// search host draws a frame. Both placeholder part names get the tertiary text brush, so
        /// either template variant is covered.
        /// </summary>
        private void ApplyLocalTextBoxStyles()
        {
            Styles.Add(new Style(selector => selector
                .OfType<TextBox>()
                .Class(SearchTextBoxClass)
                .Template()
                .OfType<Border>()
                .Name("PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Brushes.Transparent),
                    new Setter(Border.BorderBrushProperty, Brushes.Transparent),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0))
                }
            });

            Styles.Add(new Style(selector => selector
                .OfType<TextBox>()
                .Class(SearchTextBoxClass)
                .Class(":focus")
                .Template()
                .OfType<Border>()
                .Name("PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Brushes.Transparent),
                    new Setter(Border.BorderBrushProperty, Brushes.Transparent),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0))
                }
            });

            Styles.Add(new Style(selector => selector
                .OfType<TextBox>()
                .Class(SearchTextBoxClass)
                .Template()
                .OfType<TextBlock>()
                .Name("PART_Placeholder"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, Themes.Brushes["Brush.TextTertiary"])
                }
            });

            Styles.Add(new Style(selector => selector
                .OfType<TextBox>()
                .Class(SearchTextBoxClass)
                .Template()
                .OfType<TextBlock>()
                .Name("PART_Watermark"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, Themes.Brushes["Brush.TextTertiary"])
                }
            });
        }

        /// <summary>
        /// Fire-and-forget entry point that returns at once; ShowAppWindowAsync logs any failure to
        /// show instead of throwing it to the caller.
        /// </summary>
        public void ShowAppWindow(Window fallbackOwner)
        {
            _ = ShowAppWindowAsync(fallbackOwner);
        }

        private async Task ShowAppWindowAsync(Window fallbackOwner)
        {
            try
            {
                // Prefers a visible main window as owner, so the dialog is modal over it even when
                // the caller passed another window.
                var owner = ResolveApplicationOwner(fallbackOwner);
                // Starts each showing with no company selected, in case the window is shown again
                // after an earlier use.
                ClearCompanySelectionState();
                await ShowModalDialogAsync(owner);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"FuturesCompanySelectWindow show failed: {ex}");
            }
        }

        /// <summary>
        /// Returns the main window of a classic desktop lifetime only when it is visible.
        /// Otherwise, including under other lifetimes, it returns the given fallback.
        /// </summary>
        private static Window? ResolveApplicationOwner(Window fallbackOwner)
        {
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime
                && lifetime.MainWindow is { IsVisible: true } mainWindow)
            {
                return mainWindow;
            }

            return fallbackOwner;
        }

        /// <summary>
        /// async void because it is an event handler; every error is caught so none reaches the
        /// dispatcher.
        /// </summary>
        private async void OnLoaded(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Loads companies only when the collection is missing or empty. A failure here is
                // ignored, and the list then shows whatever is present, possibly the empty state.
                if (CompanyCollection.Companies == null || CompanyCollection.Companies.Count == 0)
                {
                    try { await QuerySupport.InitCompany(); } catch { }
                }

                FuturesLoginWindow.EnsureMoNiCompany();
                // Must run before Refresh, since filtering and the group letters read the spelling
                // caches.
                BuildPinyinCache();
                Refresh();
                // Focus goes to the search box so the user can type at once.
                _searchBox?.Focus();
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"FuturesCompanySelectWindow loaded failed: {ex}");
                // Even after a failure, Refresh rebuilds the list so the window shows companies or
                // the empty state rather than a blank area.
                Refresh();
            }
        }

        /// <summary>
        /// Caches spellings for every eligible company. Existing keys are kept, so a later load
        /// only computes entries for companies not seen before.
        /// </summary>
        private void BuildPinyinCache()
        {
            foreach (var company in GetFuturesCompanies())
            {
                if (!_pyAll.ContainsKey(company.CompanyID))
                {
                    _pyAll[company.CompanyID] = PinYinClass.GetAllSpell(company.CompanyName);
                }

                if (!_pyFirst.ContainsKey(company.CompanyID))
                {
                    _pyFirst[company.CompanyID] = PinYinClass.GetFirstSpell(company.CompanyName);
                }
            }
        }

        /// <summary>
        /// Root grid holding the content and the popup. It is Focusable so a press elsewhere can
        /// take focus from the search box, and its transparent background makes empty areas
        /// hit-testable.
        /// </summary>
        private Control BuildDialogContentRoot()
        {
            var root = new Grid
            {
                Background = Brushes.Transparent,
                Focusable = true,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            // Tunnel routing runs OnRootPointerPressed before the children, so it also sees
            // presses that buttons or the list would mark handled.
            root.AddHandler(
                InputElement.PointerPressedEvent,
                OnRootPointerPressed,
                RoutingStrategies.Tunnel);
            root.Children.Add(BuildContentSlot());
            root.Children.Add(_counterPopup);
            return root;
        }

        private Control BuildContentSlot()
        {
            // Two fixed rows, 32 for search and 544 for the list, with an 8-pixel gap between
            // them.
            var content = new Grid
            {
                RowDefinitions = new RowDefinitions($"{SearchHeight},{ListFrameHeight}"),
                RowSpacing = LayoutGap
            };

            var searchBox = BuildSearchBox();
            var listFrame = BuildListFrame();

            Grid.SetRow(searchBox, 0);
            Grid.SetRow(listFrame, 1);
            content.Children.Add(searchBox);
            content.Children.Add(listFrame);

            var slot = new Border
            {
                Padding = new Thickness(ContentPadding),
                Child = content
            };

            return slot;
        }

        /// <summary>
        /// Builds the search row: icon, a 4-pixel gap column, then the text box. The bordered host
        /// draws the frame, and its border color follows focus.
        /// </summary>
        private Control BuildSearchBox()
        {
            _searchBox = new TextBox
            {
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = Themes.Brushes["Brush.TextPrimary"],
                CaretBrush = Themes.Brushes["Brush.TextActive"],
                PlaceholderText = "请输入期货公司名称",
                Padding = new Thickness(0),
                VerticalContentAlignment = VerticalAlignment.Center,
                MinHeight = 0
            };
            _searchBox.Classes.Add(SearchTextBoxClass);
            _searchBox.SetFontSizeKey(FontKeys.Smaller);
            // Every edit rebuilds the list with the text trimmed, so outer spaces do not affect
            // matching and a space-only entry counts as no query.
            _searchBox.TextChanged += (_, _) => Refresh(_searchBox.Text?.Trim() ?? string.Empty);

            var innerGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(SearchIconSize, GridUnitType.Pixel),
                    new ColumnDefinition(4, GridUnitType.Pixel),
                    new ColumnDefinition(GridLength.Star)
                },
                VerticalAlignment = VerticalAlignment.Center
            };

            var searchIcon = new GalvaRiaIcon(
                FigmaIconKeys.CommonSearch24,
                "Brush.IconSecondary",
                "Brush.IconSecondary")
            {
                Width = SearchIconSize,
                Height = SearchIconSize,
                VerticalAlignment = VerticalAlignment.Center
            };

            Grid.SetColumn(searchIcon, 0);
            Grid.SetColumn(_searchBox, 2);
            innerGrid.Children.Add(searchIcon);
            innerGrid.Children.Add(_searchBox);

            var searchHost = new Border
            {
                Height = SearchHeight,
                Background = Themes.Brushes["Brush.SurfaceQuaternary"],
                BorderBrush = Themes.Brushes["Brush.Border04"],
                BorderThickness = new Thickness(0.5),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8.5, 4.5),
                Child = innerGrid
            };

            _searchBox.GotFocus += (_, _) => ApplySearchBoxFocusState(searchHost, true);
            _searchBox.LostFocus += (_, _) => ApplySearchBoxFocusState(searchHost, false);

            return searchHost;
        }

        private static void ApplySearchBoxFocusState(Border searchHost, bool focused)
        {
            searchHost.BorderBrush = Themes.Brushes[focused ? "Brush.BorderActive" : "Brush.Border04"];
        }

        /// <summary>
        /// Builds the list area, with scrollable company groups on the left and the letter index on
        /// the right. The grid columns are 556, 8 and 12, a total of 576.
        /// </summary>
        private Control BuildListFrame()
        {
            _listPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = GroupGap
            };

            _listScrollViewer = new FxScrollViewer
            {
                Background = Themes.Brushes["Brush.SurfaceTertiary"],
                Content = _listPanel,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden
            };
            // Every scroll change re-evaluates the active letter, so the index follows manual
            // scrolling as well as index taps.
            _listScrollViewer.ScrollChanged += (_, _) => UpdateActiveLetterFromScroll();

            // Fixed 512 height; BuildIndexLetters sets Spacing so the letters spread across it.
            _indexPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = IndexItemGap,
                Width = IndexWidth,
                Height = IndexPanelFullHeight,
                VerticalAlignment = VerticalAlignment.Top
            };

            // 520 is the 544 frame minus its 12-pixel top and bottom padding.
            var contentGrid = new Grid
            {
                Height = 520,
                ColumnDefinitions = new ColumnDefinitions(
                    $"{ListAreaWidth},{ContentPadding * 2},{IndexWidth}")
            };

            Grid.SetColumn(_listScrollViewer, 0);
            Grid.SetColumn(_indexPanel, 2);

            contentGrid.Children.Add(_listScrollViewer);
            contentGrid.Children.Add(_indexPanel);

            var surface = new Border
            {
                Height = ListFrameHeight,
                Background = Themes.Brushes["Brush.SurfaceTertiary"],
                Padding = new Thickness(0, ListVerticalPadding),
                Child = contentGrid
            };

            return surface;
        }

        /// <summary>
        /// Rebuilds the whole list from scratch: it closes the counter popup and clears all
        /// per-render maps. No matches gives the empty state with the index hidden. A non-blank
        /// query gives one flat group with no headers, anchors or index. Otherwise companies are
        /// grouped by GetCategory in key order, and the index lists the group keys.
        /// </summary>
        public void Refresh(string query = "")
        {
            _currentQuery = query ?? string.Empty;
            // An open popup closed here is not marked as switching, so its Closed handler clears
            // the selection.
            _counterPopup.IsOpen = false;

            _listPanel.Children.Clear();
            _groupAnchors.Clear();
            _companyButtons.Clear();
            _indexPanel.Children.Clear();
            _indexLetters.Clear();

            var companies = GetFilteredCompanies(query);
            // Whitespace-only queries count as browse mode, matching GetFilteredCompanies.
            var isSearchMode = !string.IsNullOrWhiteSpace(query);

            if (!companies.Any())
            {
                _listPanel.Children.Add(BuildEmptyState(isSearchMode));
                _indexPanel.IsVisible = false;
                return;
            }

            _indexPanel.IsVisible = !isSearchMode;

            if (isSearchMode)
            {
                BuildGroup(string.Empty, companies, showHeader: false, showDivider: false);
                return;
            }

            var groups = companies
                .GroupBy(GetCategory)
                .OrderBy(grouping => grouping.Key)
                .ToList();

            for (int i = 0; i < groups.Count; i++)
            {
                var group = groups[i];
                // showDivider is false only for the first group, so dividers separate groups
                // without one above the list.
                BuildGroup(group.Key, group.ToList(), showHeader: true, showDivider: i > 0);
            }

            BuildIndexLetters(groups.Select(group => group.Key).ToList());

            // Posted at Background priority so it runs after higher-priority work such as layout.
            // It returns the list to the top and marks the first group letter active.
            Dispatcher.UIThread.Post(() =>
            {
                _listScrollViewer.Offset = Vector.Zero;
                SetActiveLetter(groups.FirstOrDefault()?.Key ?? string.Empty);
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Empty-state block at the list's 520 height; the message differs between no search
        /// results and no company data at all.
        /// </summary>
        private static Control BuildEmptyState(bool isSearch)
        {
            var content = new FxStackPanel
            {
                Spacing = EmptyStateSpacing,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = EmptyStateMaxWidth
            };

            content.Children.Add(CreateEmptyStateGraphic());

            var text = new FxTextBlock
            {
                Text = isSearch ? "搜索的期货公司不存在" : "暂无期货公司数据",
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                MaxWidth = EmptyStateMaxWidth,
                LineHeight = 18
            };
            text.SetForegroundKey("Brush.TextPrimary");
            text.SetFontSizeKey(FontKeys.Normal);
            content.Children.Add(text);

            var border = new Border
            {
                Height = 520,
                Child = content
            };

            return border;
        }

        private static Control CreateEmptyStateGraphic()
        {
            return new GalvaRiaIcon(FigmaIconKeys.SpecialEmptyState80)
            {
                SizePattern = IconSizePattern.Huge,
                Width = EmptyStateIconSize,
                Height = EmptyStateIconSize,
                HorizontalAlignment = HorizontalAlignment.Center
            };
        }

        /// <summary>
        /// Adds one group panel to the list: an optional divider, an optional 19-high letter
        /// header, then the company grid. Only a group with a header registers an anchor, so search
        /// results never feed scrolling or the index.
        /// </summary>
        private void BuildGroup(
            string letter,
            List<ICompany> companies,
            bool showHeader,
            bool showDivider)
        {
            var groupPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = GroupGap
            };

            if (showDivider)
            {
                groupPanel.Children.Add(new Border
                {
                    Height = 1,
                    Background = Themes.Brushes["Brush.Divider08"]
                });
            }

            if (showHeader)
            {
                var header = new FxTextBlock
                {
                    Text = letter,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = FontWeight.Medium,
                    LineHeight = 18
                };
                header.SetForegroundKey("Brush.TextPrimary");
                header.SetFontSizeKey(FontKeys.Smaller);

                groupPanel.Children.Add(new Border
                {
                    Height = 19,
                    Child = header
                });

                // The anchor is the whole group panel. Its top within the list panel matches
                // scroll offsets because the list panel is the scroll content.
                _groupAnchors[letter] = groupPanel;
            }

            groupPanel.Children.Add(BuildCompanyGrid(companies));

            _listPanel.Children.Add(groupPanel);
        }

        /// <summary>
        /// Lays companies out five per row at 32 pixels each. With 12 companies, rowCount is
        /// ceil(12 / 5) = 3, and the company at index 7 goes to row 7 / 5 = 1, column 7 % 5 = 2.
        /// </summary>
        private Grid BuildCompanyGrid(List<ICompany> companies)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*"),
                RowSpacing = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm),
                ColumnSpacing = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm)
            };

            int rowCount = (int)Math.Ceiling(companies.Count / 5d);
            for (int i = 0; i < rowCount; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition(ButtonHeight, GridUnitType.Pixel));
            }

            for (int i = 0; i < companies.Count; i++)
            {
                var company = companies[i];
                var button = BuildCompanyButton(company);

                Grid.SetRow(button, i / 5);
                Grid.SetColumn(button, i % 5);
                grid.Children.Add(button);
            }

            return grid;
        }

        /// <summary>
        /// Builds a toggle button for one company and records it under its CompanyID; a duplicate
        /// ID replaces the earlier entry. Applying the selection state at once keeps a selected
        /// company checked when the list is rebuilt.
        /// </summary>
        private FxToggleButton BuildCompanyButton(ICompany company)
        {
            var label = BuildCompanyLabel(company.CompanyName, _currentQuery);
            var button = new FxToggleButton
            {
                Height = ButtonHeight,
                MinHeight = ButtonHeight,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Variant = FxToggleButtonVariant.Toggle,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 4),
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = label,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };

            ConfigureCompanyButtonSurface(button);
            _companyButtons[company.CompanyID] = (button, label);
            ApplyCompanySelectionState(
                company.CompanyID,
                string.Equals(
                    company.CompanyID,
                    _selectedCompany?.CompanyID,
                    StringComparison.Ordinal));

            ToolTip.SetTip(button, company.CompanyName);
            // The button itself becomes the popup's placement target, so the counter list opens
            // under the tapped company.
            button.Click += (_, _) => OnCompanyTapped(company, button);

            return button;
        }

        /// <summary>
        /// Plain text without a query; with one, the label is built from runs that color each
        /// match.
        /// </summary>
        private static FxTextBlock BuildCompanyLabel(string companyName, string query)
        {
            var label = new FxTextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.Medium,
                LineHeight = 16,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            label.SetForegroundKey("Brush.TextPrimary");
            label.SetFontSizeKey(FontKeys.Smaller);

            if (string.IsNullOrEmpty(query))
            {
                label.Text = companyName;
                return label;
            }

            AddHighlightedRuns(label, companyName, query);
            return label;
        }

        /// <summary>
        /// Splits text into runs, coloring every case-insensitive occurrence of query with the
        /// brand brush. For text "ABab" and query "b", the match at 1 gives runs "A" and "B". The
        /// next search from 2 matches at 3, giving "a" and "b", and index 4 ends the loop. Callers
        /// only pass a non-empty query, which makes index grow on every pass.
        /// </summary>
        private static void AddHighlightedRuns(FxTextBlock label, string text, string query)
        {
            // Clears the plain text before runs are added, so the label shows only the runs.
            label.Text = string.Empty;

            var index = 0;
            while (index < text.Length)
            {
                var matchIndex = text.IndexOf(query, index, StringComparison.OrdinalIgnoreCase);
                if (matchIndex < 0)
                {
                    AddRun(label, text[index..], "Brush.TextPrimary");
                    break;
                }

                if (matchIndex > index)
                {
                    AddRun(label, text[index..matchIndex], "Brush.TextPrimary");
                }

                AddRun(label, text[matchIndex..(matchIndex + query.Length)], CompanyButtonSelectedForegroundKey);
                index = matchIndex + query.Length;
            }
        }

        /// <summary>
        /// Appends one colored run; nothing is added for empty text or when the label has no inline
        /// collection.
        /// </summary>
        private static void AddRun(FxTextBlock label, string text, string brushKey)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            var inlines = label.Inlines;
            if (inlines == null)
            {
                return;
            }

            var run = new Run(text)
            {
                Foreground = Themes.Brushes[brushKey]
            };

            inlines.Add(run);
        }

        /// <summary>
        /// Adds one clickable letter per group key, in group order. Tapping a letter scrolls that
        /// group to the top and highlights the letter at once instead of waiting for the scroll
        /// event.
        /// </summary>
        private void BuildIndexLetters(IReadOnlyList<string> availableLetters)
        {
            _indexPanel.Spacing = CalculateIndexLetterSpacing(availableLetters.Count);

            foreach (var letter in availableLetters)
            {
                var item = new FxTextBlock
                {
                    Text = letter,
                    Width = IndexItemHeight,
                    Height = IndexItemHeight,
                    LineHeight = IndexItemHeight,
                    TextAlignment = TextAlignment.Center,
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                item.SetForegroundKey("Brush.TextSecondary");
                item.SetFontSizeKey(FontKeys.Smallest);

                var captured = letter;
                item.Tapped += (_, _) =>
                {
                    ScrollLetterToTop(captured);
                    SetActiveLetter(captured);
                };

                _indexLetters[letter] = item;
                _indexPanel.Children.Add(item);
            }
        }

        /// <summary>
        /// Spreads the letters so the first sits at the top and the last at the bottom of the
        /// 512-pixel panel. With 5 letters: (512 - 5 * 12) / 4 = 113. With 43 or more, the letters
        /// alone exceed 512, so spacing clamps to 0. One letter or none also gives 0, which avoids
        /// dividing by zero.
        /// </summary>
        private static double CalculateIndexLetterSpacing(int visibleLetterCount)
        {
            if (visibleLetterCount <= 1)
            {
                return 0;
            }

            var availableHeight = Math.Max(
                0,
                IndexPanelFullHeight - (visibleLetterCount * IndexItemHeight));
            return availableHeight / (visibleLetterCount - 1);
        }

        /// <summary>
        /// Scrolls so the group panel's top meets the viewport top, clamped to the scrollable
        /// range. With extent 1500 and viewport 520, an anchor at 1200 yields min(1200, 980) = 980.
        /// An unknown letter does nothing.
        /// </summary>
        private void ScrollLetterToTop(string letter)
        {
            if (!_groupAnchors.TryGetValue(letter, out var anchor))
            {
                return;
            }

            var maxOffset = Math.Max(0, _listScrollViewer.Extent.Height - _listScrollViewer.Viewport.Height);
            var targetOffset = Math.Clamp(anchor.Bounds.Top, 0, maxOffset);
            _listScrollViewer.Offset = new Vector(_listScrollViewer.Offset.X, targetOffset);
        }

        /// <summary>
        /// Picks the anchor with the largest top that is at most the offset plus one pixel of slack
        /// for rounding. With anchors at 0, 300 and 700 and offset 350, the one at 300 wins. If
        /// none qualifies, the topmost anchor is used.
        /// </summary>
        private void UpdateActiveLetterFromScroll()
        {
            if (_groupAnchors.Count == 0)
            {
                return;
            }

            var activeLetter = _groupAnchors
                .Where(pair => pair.Value.Bounds.Top <= _listScrollViewer.Offset.Y + 1)
                .OrderByDescending(pair => pair.Value.Bounds.Top)
                .Select(pair => pair.Key)
                .FirstOrDefault();

            if (string.IsNullOrEmpty(activeLetter))
            {
                activeLetter = _groupAnchors
                    .OrderBy(pair => pair.Value.Bounds.Top)
                    .First()
                    .Key;
            }

            SetActiveLetter(activeLetter);
        }

        /// <summary>
        /// Repeating the current letter returns early. Otherwise every index letter is recolored:
        /// the active one in the active brush, the rest in the secondary brush. A letter not in the
        /// index leaves all of them secondary.
        /// </summary>
        private void SetActiveLetter(string letter)
        {
            if (string.Equals(_activeLetter, letter, StringComparison.Ordinal))
            {
                return;
            }

            _activeLetter = letter;
            foreach (var pair in _indexLetters)
            {
                var isActive = string.Equals(pair.Key, letter, StringComparison.Ordinal);
                pair.Value.SetForegroundKey(isActive ? "Brush.TextActive" : "Brush.TextSecondary");
            }
        }

        /// <summary>
        /// Moves focus to the root for presses outside the search box, so the search box loses
        /// focus and its border returns to normal. Presses inside it are left alone so typing and
        /// caret placement work.
        /// </summary>
        private void OnRootPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (_searchBox == null || IsPointerEventFromSearchBox(e.Source))
            {
                return;
            }

            (sender as Control)?.Focus(NavigationMethod.Pointer);
        }

        /// <summary>
        /// True for the search box itself or any visual inside its template, found by walking
        /// visual ancestors.
        /// </summary>
        private bool IsPointerEventFromSearchBox(object? source)
        {
            if (source is not Visual visual)
            {
                return false;
            }

            return visual == _searchBox
                || visual.GetVisualAncestors().Any(ancestor => ancestor == _searchBox);
        }

        /// <summary>
        /// Closes any open popup with the switching flag set, so the Closed handler keeps the new
        /// selection. It then moves the checked state from the previous company to this one and
        /// drops any counter. The popup is opened by a posted call, after this click has been
        /// processed.
        /// </summary>
        private void OnCompanyTapped(ICompany company, Control placementTarget)
        {
            try
            {
                _isSwitchingCounterPopup = true;
                _counterPopup.IsOpen = false;
            }
            finally
            {
                _isSwitchingCounterPopup = false;
            }

            var previousSelectedCompanyId = _selectedCompany?.CompanyID;
            _selectedCompany = company;
            _selectedCounter = null;
            ApplyCompanySelectionState(previousSelectedCompanyId, false);
            ApplyCompanySelectionState(company.CompanyID, true);

            Dispatcher.UIThread.Post(
                () => ShowCounterPopup(company, placementTarget),
                DispatcherPriority.Background);
        }

        /// <summary>
        /// Drops both selections and unchecks every tracked button; the keys are copied to an array
        /// before the loop.
        /// </summary>
        private void ClearCompanySelectionState()
        {
            _selectedCompany = null;
            _selectedCounter = null;

            foreach (var companyId in _companyButtons.Keys.ToArray())
            {
                ApplyCompanySelectionState(companyId, false);
            }
        }

        /// <summary>
        /// Restyles one company button. Empty or unknown IDs, and IDs whose company is no longer in
        /// CompanyCollection, change nothing. Selected labels show the plain name in the brand
        /// color. Unselected labels return to the primary color and, when a query is active, get
        /// their match highlights rebuilt. Inlines are cleared first so old runs never mix with new
        /// text.
        /// </summary>
        private void ApplyCompanySelectionState(string? companyId, bool isSelected)
        {
            if (string.IsNullOrEmpty(companyId) ||
                !_companyButtons.TryGetValue(companyId, out var buttonState))
            {
                return;
            }

            var company = CompanyCollection.Companies?.Find(item => item.CompanyID == companyId);
            if (company == null)
            {
                return;
            }

            buttonState.Button.IsChecked = isSelected;
            buttonState.Label.Inlines?.Clear();
            if (isSelected)
            {
                buttonState.Label.Text = company.CompanyName;
                buttonState.Label.SetForegroundKey(CompanyButtonSelectedForegroundKey);
                return;
            }

            buttonState.Label.SetForegroundKey("Brush.TextPrimary");
            if (string.IsNullOrEmpty(_currentQuery))
            {
                buttonState.Label.Text = company.CompanyName;
                return;
            }

            AddHighlightedRuns(buttonState.Label, company.CompanyName, _currentQuery);
        }

        /// <summary>
        /// Normal, hover and checked brushes for company buttons. Checked and checked-hover share
        /// the selected background, so hovering a selected company does not change it.
        /// </summary>
        private static void ConfigureCompanyButtonSurface(FxToggleButton button)
        {
            BindBrush(button, FxToggleButton.NormalBackgroundProperty, CompanyButtonNormalBackgroundKey);
            BindBrush(button, FxToggleButton.HoverBackgroundProperty, CompanyButtonHoverBackgroundKey);
            BindBrush(button, FxToggleButton.ActiveBackgroundProperty, CompanyButtonSelectedBackgroundKey);
            BindBrush(button, FxToggleButton.ActiveHoverBackgroundProperty, CompanyButtonSelectedBackgroundKey);
            BindBrush(button, FxToggleButton.NormalForegroundProperty, CompanyButtonNormalForegroundKey);
            BindBrush(button, FxToggleButton.ActiveForegroundProperty, CompanyButtonSelectedForegroundKey);
            BindBrush(button, FxToggleButton.NormalBorderBrushProperty, CompanyButtonBorderKey);
            BindBrush(button, FxToggleButton.ActiveBorderBrushProperty, CompanyButtonBorderKey);
        }

        /// <summary>
        /// A company with no supported counters gets no popup, and its selection is cleared.
        /// Otherwise the popup is centered horizontally on the button: a 104-wide button gives (104
        /// - 426) / 2 = -161.
        /// </summary>
        private void ShowCounterPopup(ICompany company, Control placementTarget)
        {
            var counters = GetFutureCounters(company);
            if (counters.Count == 0)
            {
                ClearCompanySelectionState();
                return;
            }

            _counterPopup.PlacementTarget = placementTarget;
            _counterPopup.HorizontalOffset = (placementTarget.Bounds.Width - CounterPopupWidth) / 2;
            _counterPopup.Child = BuildCounterPopupContent(counters);
            _counterPopup.IsOpen = true;
        }

        /// <summary>
        /// Builds the popup body: a header and a three-column grid of 24-high counter buttons.
        /// Three 128 columns with two 8 gaps take 400 pixels, and 12 of padding on each side gives
        /// 424 inside the 426-wide surface. Seven counters take ceil(7 / 3) = 3 rows.
        /// </summary>
        private Control BuildCounterPopupContent(List<Counter> counters)
        {
            var buttonGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions(
                    $"{CounterPopupButtonWidth},{CounterPopupButtonWidth},{CounterPopupButtonWidth}"),
                ColumnSpacing = CounterPopupGap,
                RowSpacing = CounterPopupGap
            };

            var rowCount = (int)Math.Ceiling(counters.Count / 3d);
            for (int i = 0; i < rowCount; i++)
            {
                buttonGrid.RowDefinitions.Add(new RowDefinition(CounterPopupButtonHeight, GridUnitType.Pixel));
            }

            for (int i = 0; i < counters.Count; i++)
            {
                var button = BuildCounterButton(counters[i]);
                Grid.SetRow(button, i / 3);
                Grid.SetColumn(button, i % 3);
                buttonGrid.Children.Add(button);
            }

            var headerText = new FxTextBlock
            {
                Text = "请选择柜台",
                LineHeight = 18,
                FontWeight = FontWeight.Medium
            };
            headerText.SetForegroundKey("Brush.TextSecondary");
            headerText.SetFontSizeKey(FontKeys.Smaller);

            var panel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Children =
                {
                    new Border
                    {
                        Padding = new Thickness(12, 2),
                        Child = headerText
                    },
                    new Border
                    {
                        Padding = new Thickness(12, 4),
                        Child = buttonGrid
                    }
                }
            };

            var surface = new Border
            {
                Width = CounterPopupWidth,
                Background = Themes.Brushes["Brush.SurfaceTertiary"],
                BorderBrush = Themes.Brushes["Brush.Border12"],
                BorderThickness = new Thickness(0.5),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(0, 4),
                Child = panel
            };

            return surface;
        }

        /// <summary>
        /// Clicking a counter records it and confirms right away; the company was already set by
        /// the tap that opened the popup.
        /// </summary>
        private FxButton BuildCounterButton(Counter counter)
        {
            var button = new FxButton
            {
                Width = CounterPopupButtonWidth,
                Height = CounterPopupButtonHeight,
                MinHeight = CounterPopupButtonHeight,
                Variant = GalvaRiaButtonVariant.Default,
                BorderThickness = new Thickness(0.5),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(CounterPopupButtonHorizontalPadding, 0),
                FontWeight = FontWeight.Medium,
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = counter.CounterName,
                ContentTemplate = BuildCounterButtonContentTemplate(),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            button.SetFontSizeKey(FontKeys.Smaller);
            ConfigureCounterButtonSurface(button);

            ToolTip.SetTip(button, counter.CounterName);
            button.Click += (_, _) =>
            {
                _selectedCounter = counter;
                DoConfirm();
            };

            return button;
        }

        /// <summary>
        /// Renders the counter name in a text block 128 - 16 = 112 wide, the button width minus its
        /// 8-pixel padding on both sides, and trims long names with an ellipsis. The block ignores
        /// hit tests so clicks reach the button.
        /// </summary>
        private static FuncDataTemplate<string> BuildCounterButtonContentTemplate()
        {
            return new FuncDataTemplate<string>((text, _) =>
            {
                var textBlock = new FxTextBlock
                {
                    Text = text,
                    Width = CounterPopupButtonWidth - 16,
                    TextAlignment = TextAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextWrapping = TextWrapping.NoWrap,
                    LineHeight = 14,
                    IsHitTestVisible = false
                };
                textBlock.SetFontSizeKey(FontKeys.Smaller);
                textBlock.SetForegroundKey("Brush.TextPrimary");
                return textBlock;
            });
        }

        private static void ConfigureCounterButtonSurface(FxButton button)
        {
            BindBrush(button, FxButton.NormalBackgroundProperty, CounterButtonBackgroundKey);
            BindBrush(button, FxButton.HoverBackgroundProperty, CounterButtonHoverBackgroundKey);
            BindBrush(button, FxButton.NormalForegroundProperty, CounterButtonForegroundKey);
            BindBrush(button, FxButton.HoverForegroundProperty, CounterButtonForegroundKey);
            BindBrush(button, FxButton.NormalBorderBrushProperty, CounterButtonBorderKey);
            BindBrush(button, FxButton.HoverBorderBrushProperty, CounterButtonBorderKey);
        }

        /// <summary>
        /// Binds through a dynamic resource so the brush updates when the theme resource for that
        /// key changes.
        /// </summary>
        private static void BindBrush(Control control, AvaloniaProperty property, string brushKey)
        {
            control.Bind(property, new DynamicResourceExtension(brushKey));
        }

        /// <summary>
        /// Acts only when both a company and a counter are set. The pair is copied to locals first
        /// because ClearCompanySelectionState nulls the fields. Close is called before Confirm is
        /// raised.
        /// </summary>
        private void DoConfirm()
        {
            if (_selectedCompany != null && _selectedCounter != null)
            {
                var company = _selectedCompany;
                var counter = _selectedCounter;

                ClearCompanySelectionState();
                _counterPopup.IsOpen = false;
                Close();
                Confirm?.Invoke(company, counter);
            }
        }

        /// <summary>
        /// Keeps companies that have at least one supported counter and drops the ID "MoNiContest".
        /// A null collection or null CounterList yields no entries, and the order is the
        /// collection's; callers sort.
        /// </summary>
        private List<ICompany> GetFuturesCompanies()
        {
            return CompanyCollection.Companies?
                .Where(company => company.CounterList?.Exists(counter =>
                    IsSupportedFuturesCounter(company, counter)) == true)
                .Where(company => company.CompanyID != "MoNiContest")
                .ToList() ?? new List<ICompany>();
        }

        /// <summary>
        /// Uses the same test as GetFuturesCompanies, so the popup lists exactly the counters that
        /// made the company eligible.
        /// </summary>
        private List<Counter> GetFutureCounters(ICompany company)
        {
            return company.CounterList?
                .Where(counter => IsSupportedFuturesCounter(company, counter))
                .ToList() ?? new List<Counter>();
        }

        private bool IsSupportedFuturesCounter(ICompany company, Counter counter)
        {
            // For MoNiSDK only SecurityDemo counters count. Every other company needs Futures
            // counters that IsGuoMiCounter rejects.
            if (company?.CompanyID == "MoNiSDK")
            {
                return counter.CounterType == CounterType.SecurityDemo;
            }

            return counter.CounterType == CounterType.Futures
                && !_tradeHelper.IsGuoMiCounter(counter);
        }

        /// <summary>
        /// Without a query, returns all eligible companies sorted by name. With one, a company
        /// matches if its name contains the query as typed, or if its full or first-letter spelling
        /// starts with it, ignoring case. Results are sorted by name too, and companies missing
        /// from the caches can match only by name.
        /// </summary>
        private List<ICompany> GetFilteredCompanies(string query)
        {
            var companies = GetFuturesCompanies();
            if (string.IsNullOrWhiteSpace(query))
            {
                return companies
                    .OrderBy(company => company.CompanyName)
                    .ToList();
            }

            return companies.Where(company =>
                company.CompanyName.Contains(query) ||
                (_pyAll.TryGetValue(company.CompanyID, out var pyAll) &&
                 pyAll.StartsWith(query, StringComparison.OrdinalIgnoreCase)) ||
                (_pyFirst.TryGetValue(company.CompanyID, out var py) &&
                 py.StartsWith(query, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(company => company.CompanyName)
                .ToList();
        }

        /// <summary>
        /// Group key: the Category when set, else the uppercase first character of the first-letter
        /// spelling, else the uppercase first character of the name, else "#" for an empty name.
        /// Refresh orders groups by this key, so a Category value sorts among the letters in
        /// ordinary string order.
        /// </summary>
        private string GetCategory(ICompany company)
        {
            if (!string.IsNullOrEmpty(company.Category))
            {
                return company.Category;
            }

            if (_pyFirst.TryGetValue(company.CompanyID, out var py) && py.Length > 0)
            {
                return py[0].ToString().ToUpper();
            }

            return company.CompanyName.Length > 0
                ? company.CompanyName[0].ToString().ToUpper()
                : "#";
        }
    }
}
