/*
 * Runs a fixed-size modal dialog for choosing up to five securities for a bottom index display.
 * The left column lists preset categories, plus watch-list categories whose items are loaded in
 * the background. The right column lists the current selection. The selection lives in the view
 * model: every add, remove, restore or finished load rebuilds both columns from scratch from
 * `_viewModel.SelectedItems`. `NotifyDialogStateChanged` is the single sync point: it enables or
 * disables the lists, shows the error line and raises `DialogStateChanged`. Loading starts in
 * `OnDialogOpened` under `_lifetime`, which `OnClosed` cancels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.Widgets;

/// <summary>
/// 底部指数展示设置弹窗。
/// </summary>
internal sealed class BottomIndexSettingsWindow : GalvaRiaModalDialogWindow, CalreVioModalDialogContent
{
    /// <summary>
    /// Cap on the selection. It feeds the view model, `CanConfirm`, the enabled state of addable
    /// rows and the remaining-count placeholder; with 3 selected, the placeholder reads 2.
    /// </summary>
    private const int MaxSelectedCount = 5;
    /// <summary>
    /// Min and max sizes are both set to these values in the constructor, so the window cannot be
    /// resized.
    /// </summary>
    private const double DialogWidth = 640;
    private const double DialogHeight = 568;
    /// <summary>
    /// Fixed height of the two-column table; each column scrolls inside it.
    /// </summary>
    private const double ContentSlotHeight = 440;
    /// <summary>
    /// Shared by list rows and the dashed placeholder row so they line up.
    /// </summary>
    private const double ListItemHeight = 40;
    private readonly IReadOnlyList<BottomIndexPresetCategory> _categories;
    /// <summary>
    /// Expansion state per category. It must live here because every refresh recreates the group
    /// controls; without it, each add or remove would reset every group to its default state.
    /// </summary>
    private readonly Dictionary<BottomIndexPresetCategory, bool> _expanded = new();
    /// <summary>
    /// Loaded watch-list items. For a category whose `Source` is "WatchList", these replace
    /// `category.Items` in the left column and are also searched by `ResolveItemTag`.
    /// </summary>
    private readonly Dictionary<BottomIndexPresetCategory, IReadOnlyList<BottomIndexSelectionItem>> _watchItems = new();
    /// <summary>
    /// Status line per category. A non-empty value is shown above that category's items; an empty
    /// string hides it.
    /// </summary>
    private readonly Dictionary<BottomIndexPresetCategory, string> _watchStatus = new();
    /// <summary>
    /// Cancelled and disposed in `OnClosed`, which stops a load that is still running.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Func<IReadOnlyList<BottomIndexSelectionItem>, Task> _saveAction;
    private readonly BottomIndexSettingsViewModel _viewModel;
    private readonly FxStackPanel _availableGroupsHost;
    private readonly FxStackPanel _selectedItemsHost;
    /// <summary>
    /// Nullable because it is assigned in `BuildLayout` rather than in a field initializer; callers
    /// check it for null.
    /// </summary>
    private FxTextBlock? _selectedTitle;
    private FxTextBlock? _errorText;
    /// <summary>
    /// True only while the save delegate runs. It disables both list hosts and makes `CanConfirm`
    /// and `CanRestoreDefaults` false.
    /// </summary>
    private bool _saving;

    public BottomIndexSettingsWindow(
        IReadOnlyList<BottomIndexSelectionItem> currentItems,
        IReadOnlyList<BottomIndexSelectionItem> defaultItems,
        IReadOnlyList<BottomIndexPresetCategory> categories,
        Func<IReadOnlyList<BottomIndexSelectionItem>, Task> saveAction)
        : base("底部指数显示设置", null, DialogWidth, DialogHeight, false, GalvaRiaWindowCloseMode.Dispose, null, true)
    {
        _saveAction = saveAction;
        _categories = categories;
        // The view model receives the same cap as this window, so its checks and the UI checks
        // agree.
        _viewModel = new BottomIndexSettingsViewModel(currentItems, defaultItems, MaxSelectedCount);
        _availableGroupsHost = new FxStackPanel { Orientation = Orientation.Vertical };
        _availableGroupsHost.SetSpacingMetric(ComponentMetricKeys.GapSm);
        _selectedItemsHost = new FxStackPanel { Orientation = Orientation.Vertical };
        _selectedItemsHost.SetSpacingMetric(ComponentMetricKeys.GapSm);

        // Equal min and max values lock the window to the dialog size.
        MinWidth = DialogWidth;
        MaxWidth = DialogWidth;
        MinHeight = DialogHeight;
        MaxHeight = DialogHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Removed again in `OnClosed`.
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;

        // `BuildLayout` must run before the refreshes below, because it creates `_selectedTitle`
        // and `_errorText` and places the two hosts that the refreshes fill.
        var content = BuildLayout();
        // Two footer actions: restore defaults (secondary) and save (primary). The window passes
        // itself as the content object.
        ConfigureStandardDialogContent(content, new GalvaRiaModalDialogFooterConfig(
            [
                new GalvaRiaModalDialogActionConfig("恢复默认", GalvaRiaButtonVariant.Secondary, GalvaRiaModalDialogActionBehavior.RestoreDefaults,
                    null, null, null, true, false, true),
                new GalvaRiaModalDialogActionConfig("保存", GalvaRiaButtonVariant.Primary, GalvaRiaModalDialogActionBehavior.Confirm,
                    null, null, null, false, false, true)
            ],
            GalvaRiaModalDialogFooterStyle.Inline,
            false,
            height: 32),
            this);
        // Initial fill. Watch-list categories have no items yet; their status appears once
        // `OnDialogOpened` starts loading.
        RefreshAvailableGroups();
        RefreshSelectedItems();
    }

    /// <summary>
    /// Needs at least one selection: 0 selected gives false, 1 to 5 gives true, unless a save is
    /// running.
    /// </summary>
    public bool CanConfirm => !_saving && _viewModel.SelectedItems.Count is > 0 and <= MaxSelectedCount;

    public bool CanRestoreDefaults => !_saving;

    public bool CloseOnConfirmSuccess => true;

    public event Action? DialogStateChanged;

    /// <summary>
    /// Returns true only when the save delegate completes. It returns false when a save is already
    /// running, when the view model rejects the selection, or when the delegate throws; a throw
    /// also puts an error message on the view model.
    /// </summary>
    public async Task<bool> ConfirmAsync()
    {
        if (_saving || !_viewModel.CanSave())
        {
            return false;
        }

        // Set before notifying, so the lists and buttons are disabled for the whole await. The
        // finally block clears it on every path.
        _saving = true;
        NotifyDialogStateChanged();
        try
        {
            await _saveAction(_viewModel.SnapshotSelectedItems());
            return true;
        }
        catch (Exception exception)
        {
            // Only the exception type name is logged, not the message.
            LogHelper.Quote.LogError($"[BottomIndexWidget] 保存显示设置失败: {exception.GetType().Name}");
            _viewModel.ShowError("保存失败，请重试。");
            return false;
        }
        finally
        {
            _saving = false;
            NotifyDialogStateChanged();
        }
    }

    /// <summary>
    /// Rebuilds the selected column first, then the available column, so securities in the default
    /// set drop out of the left side; `RefreshSelectedItems` also raises the state change.
    /// </summary>
    public void RestoreDefaults()
    {
        _viewModel.ResetToDefault();
        _selectedItemsHost.Children.Clear();
        RefreshSelectedItems();
        RefreshAvailableGroups();
    }

    public void OnDialogOpened()
    {
        // Started without awaiting; `LoadWatchListsAsync` catches its own exceptions, so the
        // discarded task does not fail unobserved.
        _ = LoadWatchListsAsync(_lifetime.Token);
    }

    /// <summary>
    /// For each "WatchList" category in turn, it shows a loading status, queries the watch-list
    /// service, keeps valid distinct securities and fills in their names with one batch quote
    /// request. Each await is wrapped in `WaitAsync(token)` and followed by a cancellation check,
    /// so closing the window abandons the wait.
    /// </summary>
    private async Task LoadWatchListsAsync(CancellationToken token)
    {
        try
        {
            foreach (var category in _categories.Where(static item => item.Source == "WatchList"))
            {
                _watchStatus[category] = "加载中…";
                RefreshAvailableGroups();
                var watchListService = ServiceLocator.TryGetService<GalvaRia.Interface.WatchList.IWatchListService>();
                // A missing service gives a null result and is reported with the same failure
                // status as an unsuccessful query.
                var result = watchListService == null
                    ? null
                    : await watchListService.QueryStockFreshAsync().WaitAsync(token);
                token.ThrowIfCancellationRequested();
                if (result == null || !result.IsSuccess)
                {
                    _watchStatus[category] = "自选加载失败，请关闭后重试";
                    RefreshAvailableGroups();
                    // Skips storing items, so a failed category keeps showing only its failure
                    // status.
                    continue;
                }

                // `Distinct` drops repeated entries using `Security` equality, and bad or null
                // securities are filtered out. Each item starts with the code text; if the name
                // lookup below misses, the item keeps what its constructor set.
                var items = result.Securities
                    .Distinct()
                    .Where(security => !Security.IsNullOrBad(security))
                    .Select(static security => new BottomIndexSelectionItem(
                        security,
                        security.Code.ToString(),
                        null,
                        null))
                    .ToList();
                // With no items, the quote request is skipped.
                if (items.Count > 0)
                {
                    // One request asks for the security name of every item at once.
                    var names = await ServiceLocator.GetService<GalvaRia.Interface.Quote.IQuoteDataCore>()
                        .RequestRealtimeV2(
                            items.Select(static item => item.Security).ToList(),
                            new[] { QuoteFields.security_name })
                        .WaitAsync(token);
                    token.ThrowIfCancellationRequested();
                    items = items.Select(item =>
                    {
                        // The name is replaced only when both dictionary lookups hit; a null
                        // `ToString` result keeps the old name.
                        if (names.data.TryGetValue(item.Security, out var values) &&
                            values.TryGetValue(QuoteFields.security_name, out var value))
                        {
                            item = item with { Name = value.ToString() ?? item.Name };
                        }

                        return item;
                    }).ToList();
                }

                _watchItems[category] = items;
                // An empty string clears the status; zero items shows a no-watch-list status
                // instead of an empty group.
                _watchStatus[category] = items.Count == 0 ? "暂无自选" : string.Empty;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError($"[BottomIndexWidget] 读取自选失败: {exception.GetType().Name}");
            // Every "WatchList" category gets the failure status, including ones that loaded
            // before the exception.
            foreach (var category in _categories.Where(static item => item.Source == "WatchList"))
            {
                _watchStatus[category] = "自选加载失败，请关闭后重试";
            }
        }

        // After close the controls are not refreshed; otherwise both columns are rebuilt so loaded
        // items and their tags appear.
        if (!token.IsCancellationRequested)
        {
            RefreshAvailableGroups();
            RefreshSelectedItems();
        }
    }

    protected override CornerRadius GetWindowCornerRadius() => new(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusLg));

    /// <summary>
    /// Escape closes the window directly, without saving, and is marked handled so the base handler
    /// does not also process it.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
            return;
        }

        base.OnKeyDown(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancels before disposing so a pending load sees the cancellation and skips its final
        // refresh.
        _lifetime.Cancel();
        _lifetime.Dispose();
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        base.OnClosed(e);
    }

    /// <summary>
    /// The table is a three-column grid, `*,1,*`: two equal halves with a one-pixel divider. The
    /// error line sits below it.
    /// </summary>
    private Control BuildLayout()
    {
        var tableHost = new FxBorder
        {
            Height = ContentSlotHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(8)
        };
        tableHost.SetBackgroundKey("Brush.SurfaceQuinary");

        var tableGrid = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("*,1,*")
        };
        // The available panel stays in the default column 0.
        var availablePanel = BuildAvailablePanel();
        var divider = BuildDivider();
        var selectedPanel = BuildSelectedPanel();
        Grid.SetColumn(divider, 1);
        Grid.SetColumn(selectedPanel, 2);
        tableGrid.Children.Add(availablePanel);
        tableGrid.Children.Add(divider);
        tableGrid.Children.Add(selectedPanel);
        tableHost.Child = tableGrid;

        var content = new FxBorder
        {
            Child = tableHost,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        content.SetPaddingMetrics(ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingNone);

        var root = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        root.SetSpacingMetric(ComponentMetricKeys.PaddingSm);
        root.Children.Add(content);

        // Fixed height, with shown and hidden states switched by opacity in
        // `NotifyDialogStateChanged`, so an error never shifts the layout.
        _errorText = new FxTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Height = 16
        };
        _errorText.SetForegroundKey("Brush.TextTertiary");
        _errorText.FontSizeKey = FontKeys.Smaller;
        root.Children.Add(_errorText);

        return root;
    }

    private Control BuildAvailablePanel()
    {
        var panel = new FxGrid
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        var title = CreateSectionTitle("可选指数");
        title.Margin = new Thickness(12, 8, 12, 8);
        panel.Children.Add(title);

        // Horizontal scrolling is disabled, so long names are trimmed with an ellipsis in the list
        // rows rather than widening the column.
        var scrollViewer = new FxScrollViewer
        {
            Content = _availableGroupsHost,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(12, 0, 12, 4)
        };
        FxComponentThemeBinder.SetPreserveBackgroundBinding(scrollViewer, true);
        scrollViewer.SetBackgroundKey("Brush.Transparent");
        // Row 1 is the `*` row, so the list takes all height below the title.
        Grid.SetRow(scrollViewer, 1);
        panel.Children.Add(scrollViewer);
        return panel;
    }

    private Control BuildSelectedPanel()
    {
        var panel = new FxGrid
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        _selectedTitle = CreateSectionTitle("当前展示");
        _selectedTitle.Margin = new Thickness(12, 8, 12, 8);
        panel.Children.Add(_selectedTitle);

        var scrollViewer = new FxScrollViewer
        {
            Content = _selectedItemsHost,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(12, 0, 12, 4)
        };
        FxComponentThemeBinder.SetPreserveBackgroundBinding(scrollViewer, true);
        scrollViewer.SetBackgroundKey("Brush.Transparent");
        Grid.SetRow(scrollViewer, 1);
        panel.Children.Add(scrollViewer);
        return panel;
    }

    /// <summary>
    /// Rebuilds every category group; expansion survives through `_expanded`.
    /// </summary>
    private void RefreshAvailableGroups()
    {
        _availableGroupsHost.Children.Clear();
        foreach (var category in _categories)
        {
            _availableGroupsHost.Children.Add(BuildCategoryGroup(category));
        }
    }

    /// <summary>
    /// Builds a collapsible group: a header with name and arrow, then an items panel containing the
    /// optional status, the addable rows not yet selected, or a single placeholder text.
    /// </summary>
    private Control BuildCategoryGroup(BottomIndexPresetCategory category)
    {
        var itemsPanel = new FxStackPanel { Orientation = Orientation.Vertical };
        itemsPanel.SetSpacingMetric(ComponentMetricKeys.GapSm);
        // First time only: a watch-list category is expanded, and a preset category is expanded
        // when any of its securities is selected. Later builds reuse the stored value.
        var isExpanded = _expanded.TryGetValue(category, out var expanded)
            ? expanded
            : category.Source == "WatchList" || category.Items.Any(item => _viewModel.SelectedItems.Any(selected => selected.Security == item.Security));
        _expanded[category] = isExpanded;
        if (_watchStatus.TryGetValue(category, out var status) && !string.IsNullOrEmpty(status))
        {
            var statusText = new FxTextBlock
            {
                Text = status,
                TextWrapping = TextWrapping.Wrap
            };
            statusText.SetForegroundKey("Brush.TextTertiary");
            statusText.FontSizeKey = FontKeys.Smaller;
            itemsPanel.Children.Add(statusText);
        }

        // Before loading completes, a watch-list category uses an empty array. Selected
        // securities, compared by `Security`, are left out, so a security never appears in both
        // columns.
        foreach (var item in category.Source == "WatchList"
                     ? _watchItems.GetValueOrDefault(category, Array.Empty<BottomIndexSelectionItem>())
                     : category.Items)
        {
            if (!_viewModel.SelectedItems.Any(selected => selected.Security == item.Security))
            {
                itemsPanel.Children.Add(BuildAddableItem(item));
            }
        }

        // Reached only when there is no status and nothing addable. A preset category with no
        // items gets the no-presets text; anything else gets the all-added text.
        if (itemsPanel.Children.Count == 0)
        {
            var empty = new FxTextBlock
            {
                Text = category.Items.Count == 0 && category.Source != "WatchList" ? "暂无可选指数" : "已全部添加",
                VerticalAlignment = VerticalAlignment.Center,
                Height = 32
            };
            empty.FontSizeKey = FontKeys.Small;
            empty.SetForegroundKey("Brush.TextTertiary");
            itemsPanel.Children.Add(empty);
        }

        var toggleButton = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Ghost,
            IconKey = IconKeys.CommonArrowDown,
            IconSize = 12,
            Width = 12,
            Height = 12,
            MinWidth = 12,
            MinHeight = 12,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        toggleButton.SetForegroundKey("Brush.IconSecondary");
        AutomationProperties.SetName(toggleButton, "展开或收起" + category.Name);
        var header = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Height = 36
        };
        var title = new FxTextBlock
        {
            Text = category.Name,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.SetForegroundKey("Brush.TextTertiary");
        ApplyTextMetrics(title, FontKeys.Small, LineHeightKeys.Height18);
        header.Children.Add(title);
        Grid.SetColumn(toggleButton, 1);
        header.Children.Add(toggleButton);
        var headerButton = new FxBorder
        {
            Child = header,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // Reads the captured local `isExpanded`, so both toggles below must update that local as
        // well as `_expanded`.
        void UpdateExpanded()
        {
            itemsPanel.IsVisible = isExpanded;
            toggleButton.IconKey = isExpanded ? IconKeys.CommonArrowUp : IconKeys.CommonArrowDown;
        }

        // The header flips the state on tap.
        headerButton.Tapped += (_, _) =>
        {
            isExpanded = !isExpanded;
            _expanded[category] = isExpanded;
            UpdateExpanded();
        };
        // Marking the arrow's tap handled keeps it from bubbling to the header; otherwise one
        // press would flip the state twice and leave it unchanged.
        toggleButton.Tapped += (_, e) => e.Handled = true;
        toggleButton.Click += (_, _) =>
        {
            isExpanded = !isExpanded;
            _expanded[category] = isExpanded;
            UpdateExpanded();
        };
        var panel = new FxStackPanel { Orientation = Orientation.Vertical };
        panel.SetSpacingMetric(ComponentMetricKeys.GapSm);
        panel.Children.Add(headerButton);
        panel.Children.Add(itemsPanel);
        UpdateExpanded();
        return panel;
    }

    /// <summary>
    /// Adding rebuilds both columns only when the view model accepts the item. The tag is the
    /// item's `DisplayCode`, or the code-database display code when that is null.
    /// </summary>
    private Control BuildAddableItem(BottomIndexSelectionItem item)
    {
        var listItem = BuildListItem(item.Name, IconKeys.FillAddSquare, "Brush.IconSecondary", () =>
        {
            if (_viewModel.Add(item))
            {
                RefreshAvailableGroups();
                RefreshSelectedItems();
            }
        }, item.DisplayCode ?? GetDisplayCode(item.Security));
        // Once the cap is reached (5 of 5), every addable row is built disabled.
        listItem.IsEnabled = _viewModel.SelectedItems.Count < MaxSelectedCount;
        return listItem;
    }

    /// <summary>
    /// Selected rows show their category tag instead of a code.
    /// </summary>
    private Control BuildSelectedItem(BottomIndexSelectionItem item)
    {
        return BuildListItem(item.Name, IconKeys.FillMinusCircle, "Brush.IconSecondary", () =>
        {
            if (_viewModel.Remove(item))
            {
                RefreshAvailableGroups();
                RefreshSelectedItems();
            }
        }, ResolveItemTag(item));
    }

    /// <summary>
    /// Builds a row whose whole surface and icon button both run `onTapped`. That action rebuilds
    /// the lists, so the row itself is discarded afterwards.
    /// </summary>
    private Control BuildListItem(string text, string iconKey, string iconBrushKey, Action onTapped, string tag)
    {
        var icon = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Ghost,
            IconKey = iconKey,
            IconSize = iconKey == IconKeys.FillMinusCircle ? 16 : 14,
            Width = 20,
            Height = 20,
            MinWidth = 20,
            MinHeight = 20,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0)
        };
        icon.SetForegroundKey(iconBrushKey);
        ConfigureListActionButton(icon);

        var label = new FxTextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.SetForegroundKey("Brush.TextPrimary");
        ApplyTextMetrics(label, FontKeys.Normal, LineHeightKeys.Height20);

        var value = new FxTextBlock
        {
            Text = tag,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 88
        };
        value.SetForegroundKey("Brush.TextTertiary");
        value.FontSizeKey = FontKeys.Smaller;

        var row = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("20,*,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
            ColumnSpacing = 8
        };
        row.Children.Add(icon);
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        Grid.SetColumn(value, 2);
        row.Children.Add(value);

        var item = new FxBorder
        {
            Height = ListItemHeight,
            CornerRadius = new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusMd)),
            Padding = new Thickness(12, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = row
        };
        ToolTip.SetTip(item, text);
        AutomationProperties.SetName(icon, (iconKey == IconKeys.FillMinusCircle ? "移除" : "添加") + text);
        item.SetBackgroundKey("Brush.SurfaceQuaternary");
        // Recolours the label and icon when the row's own `IsEnabled` changes. `BuildAddableItem`
        // sets it after this handler is attached, so a row built disabled gets disabled colours
        // straight away.
        item.PropertyChanged += (_, e) =>
        {
            if (e.Property == InputElement.IsEnabledProperty)
            {
                label.SetForegroundKey(item.IsEnabled ? "Brush.TextPrimary" : "Brush.TextDisable");
                icon.SetForegroundKey(item.IsEnabled ? iconBrushKey : "Brush.IconDisable");
            }
        };
        // A disabled row keeps its normal background on hover.
        item.PointerEntered += (_, _) => item.SetBackgroundKey(item.IsEnabled ? "Brush.SurfaceHover" : "Brush.SurfaceQuaternary");
        item.PointerExited += (_, _) => item.SetBackgroundKey("Brush.SurfaceQuaternary");
        item.Tapped += (_, e) =>
        {
            onTapped();
            e.Handled = true;
        };
        // As with the group arrow, handling the icon's tap stops the row's tap handler from
        // running `onTapped` a second time.
        icon.Tapped += (_, e) => e.Handled = true;
        icon.Click += (_, _) => onTapped();
        return item;
    }

    /// <summary>
    /// The callback assigns state brushes from the theme table; the four keys passed after it are
    /// the ones the callback reads. The button is made non-focusable.
    /// </summary>
    private static void ConfigureListActionButton(FxButton button)
    {
        ThemeMetricExtension.BindThemeTokens(
            button,
            () =>
            {
                var transparent = GalvaRia.UI.Themes.Brushes["Brush.Transparent"];
                button.NormalBackground = transparent;
                button.HoverBackground = GalvaRia.UI.Themes.Brushes["Brush.SurfaceHover"];
                button.PressedBackground = GalvaRia.UI.Themes.Brushes["Brush.Interactive.PressedSurface"];
                button.NormalBorderBrush = transparent;
                button.HoverBorderBrush = transparent;
                button.PressedBorderBrush = transparent;
                button.NormalForeground = GalvaRia.UI.Themes.Brushes["Brush.IconSecondary"];
                button.HoverForeground = GalvaRia.UI.Themes.Brushes["Brush.IconSecondary"];
            },
            "Brush.Transparent",
            "Brush.SurfaceHover",
            "Brush.Interactive.PressedSurface",
            "Brush.IconSecondary");
        button.Focusable = false;
        button.Cursor = new Cursor(StandardCursorType.Hand);
        button.CornerRadius = new CornerRadius(4);
    }

    /// <summary>
    /// Rebuilds the right column. While below the cap, it adds a dashed placeholder showing how
    /// many more can be added (2 selected shows 3), then updates the title count. It ends by
    /// raising the state change, so every refresh re-evaluates `CanConfirm`.
    /// </summary>
    private void RefreshSelectedItems()
    {
        _selectedItemsHost.Children.Clear();
        foreach (var item in _viewModel.SelectedItems)
        {
            _selectedItemsHost.Children.Add(BuildSelectedItem(item));
        }

        if (_viewModel.SelectedItems.Count < MaxSelectedCount)
        {
            var emptyText = new FxTextBlock
            {
                Text = $"还可添加 {MaxSelectedCount - _viewModel.SelectedItems.Count} 个",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0)
            };
            emptyText.FontSizeKey = FontKeys.Small;
            emptyText.SetForegroundKey("Brush.TextTertiary");
            var placeholder = new Rectangle
            {
                StrokeThickness = 1,
                StrokeDashArray = new AvaloniaList<double> { 3, 3 },
                RadiusX = 6,
                RadiusY = 6,
                IsHitTestVisible = false
            };
            placeholder.BindStrokeBrush("Brush.Border12");
            var row = new FxGrid
            {
                Height = ListItemHeight
            };
            row.Children.Add(placeholder);
            row.Children.Add(emptyText);
            _selectedItemsHost.Children.Add(row);
        }

        if (_selectedTitle is not null)
        {
            _selectedTitle.Text = $"当前展示（{_viewModel.CountText}）";
        }

        NotifyDialogStateChanged();
    }

    /// <summary>
    /// The first preset category containing the security wins; loaded watch-list items are searched
    /// only if none does. The tag is preferred over the name, with an empty string when no category
    /// matches.
    /// </summary>
    private string ResolveItemTag(BottomIndexSelectionItem item)
    {
        var category = _categories.FirstOrDefault(category =>
            category.Items.Any(candidate => candidate.Security == item.Security)) ??
            _categories.FirstOrDefault(category =>
                _watchItems.TryGetValue(category, out var values) && values.Any(candidate => candidate.Security == item.Security));
        return category?.Tag ?? category?.Name ?? string.Empty;
    }

    /// <summary>
    /// Looks up the display code by code and market, and falls back to the raw code text when the
    /// lookup returns nothing or whitespace.
    /// </summary>
    private static string GetDisplayCode(Security security)
    {
        var displayCode = CodeDBManager.GetCodeModel(security.Code.ToString(), security.Market)?.DisplayCode;
        if (!string.IsNullOrWhiteSpace(displayCode))
        {
            return displayCode;
        }

        return security.Code.ToString();
    }

    private static Control BuildDivider()
    {
        // Its width comes from the one-pixel grid column it is placed in.
        var divider = new FxBorder();
        divider.SetBackgroundKey("Brush.Divider08");
        return divider;
    }

    private static FxTextBlock CreateSectionTitle(string text)
    {
        var textBlock = new FxTextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        textBlock.SetForegroundKey("Brush.TextPrimary");
        ApplyTextMetrics(textBlock, FontKeys.Normal, LineHeightKeys.Height20);
        return textBlock;
    }

    private static void ApplyTextMetrics(FxTextBlock textBlock, string fontSizeKey, string lineHeightKey)
    {
        textBlock.FontSizeKey = fontSizeKey;
        // Bound as a dynamic resource so the line height follows resource changes rather than
        // being fixed at build time.
        textBlock.Bind(
            TextBlock.LineHeightProperty,
            new DynamicResourceExtension(lineHeightKey));
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only error and selection changes matter here; names are compared ordinally.
        if (string.Equals(e.PropertyName, nameof(BottomIndexSettingsViewModel.ErrorMessage), StringComparison.Ordinal) ||
            string.Equals(e.PropertyName, nameof(BottomIndexSettingsViewModel.HasError), StringComparison.Ordinal) ||
            string.Equals(e.PropertyName, nameof(BottomIndexSettingsViewModel.SelectedItems), StringComparison.Ordinal))
        {
            NotifyDialogStateChanged();
        }
    }

    /// <summary>
    /// Raised from the constructor's refresh before any subscriber exists, hence the
    /// null-conditional invoke. While saving, both hosts are disabled as a whole.
    /// </summary>
    private void NotifyDialogStateChanged()
    {
        _availableGroupsHost.IsEnabled = !_saving;
        _selectedItemsHost.IsEnabled = !_saving;
        if (_errorText is not null)
        {
            _errorText.Text = _viewModel.ErrorMessage;
            _errorText.Opacity = _viewModel.HasError ? 1 : 0;
        }
        DialogStateChanged?.Invoke();
    }
}
