/*
 * Shows temporary option quotes as an OptionTBoard under a toolbar of underlying anchors.
 * Selecting an anchor scrolls the board to that group. Loading is gated by a 30-second freshness
 * cache and one shared in-flight task. Market-initial events can force a reload at most once per
 * hour. The anchor list is rebuilt whenever the board reports new expiry groups, but only while
 * the view is attached. Board security selections are re-raised with this view as sender.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalvaRia.Widgets.OptionT
{
    public sealed class TemporaryOptionQuoteView : UserControl, ISecuritySelectionObservable
    {
        private const double ToolbarHeight = 36;
        private static readonly string ToolbarHorizontalInsetMetric = ComponentMetricKeys.PaddingMd;
        /// <summary>
        /// Loaded data counts as fresh for this long after the last successful load.
        /// </summary>
        private static readonly TimeSpan RefreshCacheTtl = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Minimum gap between market-initial events that are allowed to trigger a forced reload.
        /// </summary>
        private static readonly TimeSpan MarketInitialRefreshMinInterval = TimeSpan.FromHours(1);

        public Security? SelectedSecurity => _board.SelectedSecurity;

        public event EventHandler<SecuritySelectionChangedEventArgs>? SecuritySelectionChanged
        {
            add => _securitySelectionChanged += value;
            remove => _securitySelectionChanged -= value;
        }

        private readonly OptionTBoard _board = new OptionTBoard();
        private readonly FxOverflowTabBar _anchorBar;
        /// <summary>
        /// Maps an anchor label to its group case-insensitively, so "Abc" and "ABC" share one
        /// entry.
        /// </summary>
        private readonly Dictionary<string, ExpiryGroup> _anchorBindings = new(StringComparer.OrdinalIgnoreCase);
        private EventHandler<SecuritySelectionChangedEventArgs>? _securitySelectionChanged;
        private bool _loadedOnce;
        private bool _isBoardEventSubscribed;
        private Task? _refreshTask;
        /// <summary>
        /// Updated only after a successful load. After a failure, the data ages out as if no reload
        /// had happened.
        /// </summary>
        private DateTime _lastRefreshUtc = DateTime.MinValue;
        private DateTime _lastMarketInitialRefreshUtc = DateTime.MinValue;

        public TemporaryOptionQuoteView()
        {
            _board.ShowSummaryBar = false;
            _anchorBar = new FxOverflowTabBar
            {
                OverflowText = "更多",
                UseSelectedOverflowText = true,
                Variant = FxOverflowTabBarVariant.Navigation,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                ItemsSource = Array.Empty<string>()
            };
            _anchorBar.SelectionChanged += OnAnchorBarSelectionChanged;

            var toolbar = BuildToolbar();
            var host = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(toolbar, Dock.Top);
            host.Children.Add(toolbar);
            host.Children.Add(_board);
            Content = host;

            _board.SecuritySelectionChanged += OnBoardSecuritySelectionChanged;
            AttachedToVisualTree += OnAttachedToVisualTree;
            DetachedFromVisualTree += OnDetachedFromVisualTree;
        }

        private void OnBoardSecuritySelectionChanged(object? sender, SecuritySelectionChangedEventArgs e)
        {
            _securitySelectionChanged?.Invoke(this, e);
        }

        private void OnAttachedToVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
        {
            // The flag keeps repeated attaches from subscribing twice. Detaching clears it, so
            // each attach period has exactly one subscription.
            if (!_isBoardEventSubscribed)
            {
                _board.GroupsChanged += OnGroupsChanged;
                _isBoardEventSubscribed = true;
            }

            // The initial load happens on the first attach only. Later attaches rely on
            // StartDataFeed or market events.
            if (!_loadedOnce)
            {
                _loadedOnce = true;
                EnsureLoaded();
            }
        }

        private void OnDetachedFromVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
        {
            if (_isBoardEventSubscribed)
            {
                _board.GroupsChanged -= OnGroupsChanged;
                _isBoardEventSubscribed = false;
            }
        }

        public void EnsureLoaded()
        {
            _ = RefreshAsync(forceRefresh: false);
        }

        internal bool ShouldHandleMarketInitial(string market)
        {
            return _board.ShouldHandleMarketInitial(market) || OptionTBoard.IsTemporaryMarketInitial(market);
        }

        internal void MarketInitial(string market)
        {
            if (!ShouldHandleMarketInitial(market))
            {
                return;
            }

            // The timestamp is taken before the freshness check. An event skipped because the data
            // is fresh still uses up the hour. With data loaded 10 seconds before an event at
            // 09:00, nothing reloads and the next event accepted is at 10:00.
            var now = DateTime.UtcNow;
            if (now - _lastMarketInitialRefreshUtc < MarketInitialRefreshMinInterval)
            {
                return;
            }

            _lastMarketInitialRefreshUtc = now;
            if (HasFreshLoadedData())
            {
                return;
            }

            _ = RefreshAsync(forceRefresh: true);
        }

        private async Task RefreshAsync(bool forceRefresh)
        {
            if (!forceRefresh && HasFreshLoadedData())
            {
                LogHelper.Quote.LogInfo("[TemporaryOptionQuoteView] EnsureLoaded skip by cache");
                return;
            }

            // Concurrent callers share one in-flight load. After it finishes, a non-forced caller
            // returns. A forced caller returns only if that load left fresh data, for example when
            // it failed, and otherwise starts its own load.
            if (_refreshTask is { IsCompleted: false })
            {
                await _refreshTask;
                if (!forceRefresh || HasFreshLoadedData())
                {
                    return;
                }
            }

            _refreshTask = RefreshCoreAsync(forceRefresh);
            await _refreshTask;
        }

        private bool HasFreshLoadedData()
        {
            // Both conditions are required: an empty board is never fresh, however recent the
            // timestamp.
            return _board.HasData && DateTime.UtcNow - _lastRefreshUtc <= RefreshCacheTtl;
        }

        private async Task RefreshCoreAsync(bool forceRefresh)
        {
            try
            {
                await _board.LoadTemporaryOptionsAsync(forceRefresh);
                _lastRefreshUtc = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so awaiting callers and the fire-and-forget
                // discards never see an exception.
                LogHelper.Quote.LogError($"[TemporaryOptionQuoteView] RefreshAsync 失败: forceRefresh={forceRefresh}, ex={ex}");
            }
        }

        private Control BuildToolbar()
        {
            var grid = new Grid
            {
                Height = ToolbarHeight
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Grid.SetColumn(_anchorBar, 0);
            grid.Children.Add(_anchorBar);
            grid.SetMarginMetrics(
                ToolbarHorizontalInsetMetric,
                ComponentMetricKeys.MarginNone,
                ToolbarHorizontalInsetMetric,
                ComponentMetricKeys.MarginNone);

            var border = new Border
            {
                Child = grid,
                BorderThickness = new Avalonia.Thickness(0, 0, 0, 1)
            };
            border.BindBackgroundBrush("Brush.SurfaceSecondary");
            border.BindBorderBrush("Brush.Border04");

            return border;
        }

        private void OnGroupsChanged(IReadOnlyList<ExpiryGroup> groups)
        {
            // Group changes may be raised off the UI thread. The rebuild touches controls, so it
            // runs inline only when already on that thread.
            if (Dispatcher.UIThread.CheckAccess())
            {
                RebuildAnchorOptions(groups);
                return;
            }

            Dispatcher.UIThread.Post(() => RebuildAnchorOptions(groups));
        }

        private void RebuildAnchorOptions(IReadOnlyList<ExpiryGroup> groups)
        {
            var previousSelection = _anchorBar.SelectedItem as string;
            _anchorBindings.Clear();

            var options = new List<string>();
            foreach (var group in groups)
            {
                var label = GetAnchorLabel(group);
                // Blank labels are skipped, and the first group wins a label. Groups "ABC2412" and
                // "abc2503" both reduce to a matching label, so only the first group appears.
                if (string.IsNullOrWhiteSpace(label) || _anchorBindings.ContainsKey(label))
                {
                    continue;
                }

                _anchorBindings[label] = group;
                options.Add(label);
            }

            // The previous anchor is kept only if an identical string is still listed, since
            // List.Contains compares exactly. Otherwise the first option is chosen, or none for an
            // empty list.
            var newSelection = previousSelection != null && options.Contains(previousSelection)
                ? previousSelection
                : options.FirstOrDefault();

            // The handler is detached while the items and selection are replaced, so the control's
            // own change event cannot scroll the board. The scroll is then done once, explicitly,
            // below.
            _anchorBar.SelectionChanged -= OnAnchorBarSelectionChanged;
            _anchorBar.ItemsSource = options;
            _anchorBar.SelectedItem = newSelection;
            _anchorBar.SelectionChanged += OnAnchorBarSelectionChanged;

            if (newSelection != null && _anchorBindings.TryGetValue(newSelection, out var selectedGroup))
            {
                _board.SelectFirstVisibleInGroupAndScroll(selectedGroup);
            }
        }

        private void OnAnchorBarSelectionChanged(object? sender, EventArgs e)
        {
            var selected = _anchorBar.SelectedItem as string;
            if (selected is null || !_anchorBindings.TryGetValue(selected, out var group))
            {
                return;
            }

            _board.SelectFirstVisibleInGroupAndScroll(group);
        }

        private static string GetAnchorLabel(ExpiryGroup group)
        {
            var label = string.IsNullOrWhiteSpace(group.UnderlyingName)
                ? group.UnderlyingKey
                : group.UnderlyingName;
            label = label.Replace(" 系列", string.Empty, StringComparison.Ordinal);
            // A trailing four-digit run is removed only when something precedes it. "ABC2412"
            // becomes "ABC", while "2412" stays as is.
            if (label.Length > 4 && label[^4..].All(char.IsDigit))
            {
                label = label[..^4];
            }

            return label;
        }
    }
}
