/*
 * Shows a scrolling news list for the selected security and drives its loading. The constructor
 * wires a NewsController (built on a NewsService for an optional InfoType) to a status bar, a list
 * and an empty-state panel. StartDataFeed starts a three-minute reload timer and the controller
 * together, and StopDataFeed stops both. Each controller StateChanged either replaces all rows or
 * inserts rows at given indices. A background-priority check then requests more history once the
 * list is within two units of its bottom. During a drag resize, padding changes and heavy
 * measuring are deferred until EndInteractiveResize.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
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
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Widgets.News;

namespace GalvaRia.Widgets
{
    /// <summary>
    /// 资讯 Widget 的业务根：驱动定时数据加载、维护展示集合，并在列表滚动到底部时自动加载更多。
    /// <para>交互式拖拽调整尺寸期间跳过基类的重型测量，松手后由 <see cref="EndInteractiveResize"/> 统一触发最终布局。</para>
    /// </summary>
    public sealed class NewsWidget : Widget, ISecuritySelectionReceiver, ISecuritySettable
    {
        /// <summary>
        /// Remaining scroll distance is Extent - Viewport - Offset. More rows are requested when it
        /// is at most this value; with extent 1000, viewport 300 and offset 699, the remaining 1
        /// triggers a load.
        /// </summary>
        private const double AutoLoadMoreThreshold = 2;

        /// <summary>
        /// Owns the data flow; its StateChanged drives every list and status update, and Dispose
        /// releases it.
        /// </summary>
        private readonly NewsController _controller;
        private readonly NewsArticlePresenter _articlePresenter;
        /// <summary>
        /// First tick comes one interval after Start, not immediately; each tick runs a full
        /// ReloadAsync.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer;
        /// <summary>
        /// Bound as the ListBox ItemsSource, so Insert and ReplaceAll here are what the list
        /// renders.
        /// </summary>
        private readonly NewsDisplayCollection _visibleItems;
        private readonly FxListBox _listBox;
        private readonly Border _statusHost;
        private readonly FxTextBlock _statusText;
        private readonly FxButton _retryButton;
        private readonly GalvaRiaEmptyStatePanel _emptyHint;
        /// <summary>
        /// Captured lazily, either from a ScrollChanged source or by searching the list's visual
        /// tree; while null, auto-load never fires.
        /// </summary>
        private ScrollViewer _listScrollViewer;
        /// <summary>
        /// Assigned in BuildLayout; ApplyResponsiveLayout changes its top padding.
        /// </summary>
        private Border _chrome;
        private Security _security;
        /// <summary>
        /// True between BeginInteractiveResize and EndInteractiveResize; it gates both deferred
        /// padding and the measure shortcut.
        /// </summary>
        private bool _isInteractiveResizeActive;
        /// <summary>
        /// Guarantees the first measure always goes through the base, even mid-drag, so the widget
        /// has a real desired size.
        /// </summary>
        private bool _hasMeasuredOnce;
        /// <summary>
        /// 是否已经把有效尺寸上报给基类。
        /// </summary>
        private bool _hasReportedValidSizeToBase;
        /// <summary>
        /// Holds only the last size seen during a drag; earlier ones are overwritten.
        /// </summary>
        private bool _hasPendingResponsiveLayout;
        private Size _pendingResponsiveSize;
        /// <summary>
        /// Mirrors the latest state's CanLoadMore, forced false while an error message is shown.
        /// </summary>
        private bool _canAutoLoadMore;
        /// <summary>
        /// Stays true from the moment a load-more starts until LoadMoreAsync finishes, so scroll
        /// events in between cannot start a second request.
        /// </summary>
        private bool _isAutoLoadMoreQueued;

        /// <summary>
        /// 当前观察的证券。
        /// </summary>
        public Security security
        {
            get => _security;
            set
            {
                // Assigning the current security again is ignored, so the controller only hears
                // real changes.
                if (_security == value)
                {
                    return;
                }

                _security = value;
                _controller.SetSecurity(value);
            }
        }

        /// <summary>
        /// 创建不锁定具体类型的资讯视图，交由服务层使用默认分类。
        /// </summary>
        public NewsWidget()
            : this(null)
        {
        }

        /// <summary>
        /// 创建按指定资讯类型请求的资讯视图。
        /// </summary>
        /// <param name="infoType">资讯类型，空值表示使用默认分类。</param>
        internal NewsWidget(InfoType? infoType)
        {
            _articlePresenter = new NewsArticlePresenter();
            _refreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(3)
            };
            _visibleItems = new NewsDisplayCollection();
            _listBox = new FxListBox();
            _statusHost = new Border();
            _statusText = new FxTextBlock();
            _retryButton = new FxButton
            {
                Content = "重试",
                Size = GalvaRiaControlSize.Small,
                Variant = GalvaRiaButtonVariant.Secondary,
                IsVisible = false
            };
            _emptyHint = new GalvaRiaEmptyStatePanel
            {
                IsVisible = false
            };
            // Starting value, so assigning Security.BadSecurity through the property before any
            // real selection is a no-op.
            _security = Security.BadSecurity;
            // The service is resolved from the service locator here; a null infoType is passed
            // through unchanged.
            _controller = new NewsController(new NewsService(ServiceLocator.GetService<IQuoteDataCore>(), infoType));

            // BuildLayout must run before ConfigureListBox and before any resize, since it sets
            // _chrome and places _listBox in the grid.
            Content = BuildLayout();
            ConfigureListBox();

            // Subscribed only after all controls exist, because OnStateChanged touches the list,
            // status text and retry button.
            _controller.StateChanged += OnStateChanged;
            _refreshTimer.Tick += OnRefreshTimerTick;

            // This text is one of the two empty-state messages UpdateStatus recognises, so the
            // widget opens with the empty panel shown and the list hidden.
            UpdateStatus("请选择合约。");
        }

        /// <summary>
        /// 启动数据订阅与定时刷新。
        /// </summary>
        public override void StartDataFeed()
        {
            _refreshTimer.Start();
            _controller.Start();
        }

        /// <summary>
        /// 停止数据订阅与定时刷新，避免界面已经关闭后仍然继续拉取数据。
        /// </summary>
        public override void StopDataFeed()
        {
            _refreshTimer.Stop();
            _controller.Stop();
        }

        /// <summary>
        /// 市场初始化完成后通知控制器。
        /// </summary>
        /// <param name="market">触发初始化的市场名称。</param>
        public override void MarketInitial(string market)
        {
            _controller.OnMarketInitial(market);
        }

        /// <summary>
        /// 响应宿主尺寸变化。只在有效尺寸首次出现或尺寸失效时转发基类；内部只调整展示间距，不重建列表。
        /// </summary>
        public override void Widget_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // First valid 400x300 is reported to the base once and gives top padding 4. A later
            // 0x0 reports once more and resets the flag, so the next valid size is reported again;
            // valid-to-valid changes never reach the base.
            var size = e.NewSize;

            // 尺寸为 0 时不转发基类，仅在此前上报过有效尺寸时转发一次并重置标记。
            if (size.Width <= 0 || size.Height <= 0)
            {
                if (_hasReportedValidSizeToBase)
                {
                    _hasReportedValidSizeToBase = false;
                    base.Widget_SizeChanged(sender, e);
                }
                return;
            }

            // 首次出现有效尺寸时上报基类
            if (!_hasReportedValidSizeToBase)
            {
                _hasReportedValidSizeToBase = true;
                base.Widget_SizeChanged(sender, e);
            }

            if (_chrome is null)
            {
                return;
            }

            if (_isInteractiveResizeActive)
            {
                // 拖拽期间只记录最新尺寸，松手后再应用
                _pendingResponsiveSize = size;
                _hasPendingResponsiveLayout = true;
                return;
            }

            ApplyResponsiveLayout(size);
        }

        /// <summary>
        /// 拖拽开始时仅记录状态，不刷新控件内容。
        /// </summary>
        public override void BeginInteractiveResize()
        {
            _isInteractiveResizeActive = true;
            // Drops any size left from an earlier drag so it cannot be applied at the end of this
            // one.
            _hasPendingResponsiveLayout = false;
        }

        /// <summary>
        /// 拖拽结束时执行一次最终布局刷新并触发标准 LayoutManager 重排。
        /// </summary>
        public override void EndInteractiveResize()
        {
            // Calls without a matching BeginInteractiveResize do nothing, including no extra
            // InvalidateMeasure.
            if (!_isInteractiveResizeActive)
            {
                return;
            }

            _isInteractiveResizeActive = false;

            // 应用拖拽期间最后一次记录的尺寸
            if (_hasPendingResponsiveLayout)
            {
                ApplyResponsiveLayout(_pendingResponsiveSize);
                _hasPendingResponsiveLayout = false;
            }

            // 主动触发标准布局管线，让拖拽后的尺寸生效
            InvalidateMeasure();
        }

        /// <summary>
        /// 拖拽交互期间（且已测量过一次）直接返回传入的可用尺寸，跳过基类测量；
        /// 松手后由 EndInteractiveResize 的 InvalidateMeasure 统一触发最终测量。
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            // Zero-sized input always falls through to the base; returning availableSize skips
            // measuring children for the rest of the drag.
            if (_isInteractiveResizeActive && _hasMeasuredOnce && availableSize.Width > 0 && availableSize.Height > 0)
            {
                return availableSize;
            }

            var result = base.MeasureOverride(availableSize);
            // Set only after the base measure succeeded.
            _hasMeasuredOnce = true;
            return result;
        }

        /// <summary>
        /// 根据当前窗口宽度调整外框顶部边距：只影响外观间距，不影响数据窗口与请求条数。
        /// </summary>
        private void ApplyResponsiveLayout(Size size)
        {
            if (_chrome is null)
            {
                return;
            }

            var width = size.Width;
            // Top padding grows with width: below 220 gives 2, 220 to 319 gives 3, and 320 or more
            // gives 4. A 250-wide widget therefore gets 3.
            if (width < 220)
            {
                _chrome.Padding = new Thickness(0, 2, 0, 0);
            }
            else if (width < 320)
            {
                _chrome.Padding = new Thickness(0, 3, 0, 0);
            }
            else
            {
                _chrome.Padding = new Thickness(0, 4, 0, 0);
            }
        }

        /// <summary>
        /// 释放刷新定时器、事件订阅与控制器资源。
        /// </summary>
        public override void Dispose()
        {
            // The timer and handlers are detached before the controller is disposed, so no tick or
            // state callback can reach a disposed controller.
            _refreshTimer.Stop();
            _refreshTimer.Tick -= OnRefreshTimerTick;
            _controller.StateChanged -= OnStateChanged;
            if (_retryButton is not null)
            {
                _retryButton.Click -= OnRetryClick;
            }

            _listBox.AttachedToVisualTree -= OnListBoxAttachedToVisualTree;
            // Must pass the same handler that ConfigureListBox added for ScrollChangedEvent.
            _listBox.RemoveHandler(ScrollViewer.ScrollChangedEvent, OnListScrollChanged);
            _controller.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// 创建控件骨架：顶部是状态条，下方是资讯列表与空态提示。
        /// </summary>
        /// <returns>完整的资讯视图内容。</returns>
        private Control BuildLayout()
        {
            _statusText.SetFontSizeKey(FontKeys.Smaller);
            _statusText.SetForegroundKey("Brush.TextSecondary");
            _statusText.TextWrapping = TextWrapping.Wrap;
            _statusHost.Padding = new Thickness(8, 6);
            _statusHost.CornerRadius = new CornerRadius(4);
            _statusHost.BorderThickness = new Thickness(1);
            _statusHost.SetBackgroundKey("Brush.SurfaceQuaternary");
            _statusHost.SetBorderBrushKey("Brush.Border04");
            _statusHost.Margin = new Thickness(8, 6, 8, 6);

            var statusGrid = new FxGrid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            };
            statusGrid.SetColumnSpacingMetric(ComponentMetricKeys.GapXs);

            statusGrid.Children.Add(_statusText);
            Grid.SetColumn(_retryButton, 1);
            statusGrid.Children.Add(_retryButton);
            // Detached again in Dispose.
            _retryButton.Click += OnRetryClick;

            _statusHost.Child = statusGrid;

            // 状态条固定高度（Auto）
            var grid = new FxGrid
            {
                RowDefinitions = new RowDefinitions("Auto,*")
            };
            // AddElement takes column, then row; the status bar takes the Auto row 0.
            grid.AddElement(_statusHost, 0, 0);
            grid.AddElement(_listBox, 0, 1);
            // The empty panel shares row 1 with the list; UpdateStatus toggles both so only one of
            // them is visible.
            grid.AddElement(_emptyHint, 0, 1);

            var chrome = new FxBorder
            {
                Padding = new Thickness(0, 4, 0, 0),
                CornerRadius = new CornerRadius(0),
                Child = grid
            };
            chrome.SetBackgroundKey("Brush.SurfaceSecondary");
            chrome.SetBorderBrushKey("Brush.Border12");
            chrome.BorderThickness = new Thickness(0);

            // Initial padding 4 equals the wide-layout value, so a wide first size changes
            // nothing.
            _chrome = chrome;
            return chrome;
        }

        /// <summary>
        /// 配置资讯列表的数据绑定、交互行为与滚动样式。
        /// </summary>
        private void ConfigureListBox()
        {
            _listBox.ItemsSource = _visibleItems;
            // Every row is built by BuildNewsRow, which also handles a null item.
            _listBox.ItemTemplate = new FuncDataTemplate<NewsDisplayItem>((item, _) => BuildNewsRow(item));
            _listBox.SelectionMode = SelectionMode.Single;
            _listBox.BorderThickness = new Thickness(0);
            _listBox.SetBackgroundKey("Brush.Transparent");
            _listBox.SelectionChanged += OnListBoxSelectionChanged;
            _listBox.AttachedToVisualTree += OnListBoxAttachedToVisualTree;
            // Direct plus Bubble lets ScrollChanged raised by the list's inner ScrollViewer reach
            // this handler on the ListBox.
            _listBox.AddHandler(ScrollViewer.ScrollChangedEvent, OnListScrollChanged,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);
            ScrollViewer.SetHorizontalScrollBarVisibility(_listBox, ScrollBarVisibility.Disabled);
            ScrollViewer.SetVerticalScrollBarVisibility(_listBox, ScrollBarVisibility.Auto);

            // Added to this widget's Styles, so they apply to ListBoxItems inside it. Dynamic
            // resources let hover and selected backgrounds follow theme changes.
            Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.Transparent")),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                }
            });

            Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.SurfaceHover")),
                },
            });

            Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.SurfaceActive")),
                }
            });
        }

        /// <summary>
        /// 定时器到期时重新加载资讯，并记录本次刷新的追踪信息。
        /// </summary>
        private async void OnRefreshTimerTick(object sender, EventArgs e)
        {
            // StartActivity returns null when no listener subscribes to RefreshTrace, hence the
            // null-conditional tags.
            using var activity = RefreshTrace.StartActivity("timer", ActivityKind.Internal);
            activity?.SetTag("security", _security.Code.ToString());
            activity?.SetTag("offset.before", _listScrollViewer?.Offset.Y);
            // Counts Reset notifications raised only during this reload; the local handler is
            // attached just for the await.
            var resets = 0;
            void OnChanged(object source, System.Collections.Specialized.NotifyCollectionChangedEventArgs change)
            {
                if (change.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
                {
                    resets++;
                }
            }

            _visibleItems.CollectionChanged += OnChanged;
            try
            {
                // This is an async void handler, so failures are caught and logged here rather
                // than escaping to the dispatcher.
                await _controller.ReloadAsync();
            }
            catch (Exception exception)
            {
                LogHelper.Quote.LogError($"[{nameof(NewsWidget)}] timer reload failed: {exception}");
            }
            finally
            {
                // Detached in finally so a failed reload does not leave the counter subscribed
                // into later ticks.
                _visibleItems.CollectionChanged -= OnChanged;
                activity?.SetTag("list.resets", resets);
            }
        }

        /// <summary>
        /// 处理列表选中项变化；打开选中的资讯后立即清空选择，
        /// 避免因为 ListBox 忽略同值选择而无法再次触发导航。
        /// </summary>
        private void OnListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_listBox.SelectedItem is NewsDisplayItem item)
            {
                // The article opens with the host Window, or null when the top level is not a
                // Window.
                _articlePresenter.Open(item, TopLevel.GetTopLevel(this) as Window);
            }

            // Setting null raises SelectionChanged again; SelectedItem is then null, so that
            // second pass opens nothing.
            _listBox.SelectedItem = null;
        }

        /// <summary>
        /// 列表进入视觉树后补取 ScrollViewer。
        /// </summary>
        private void OnListBoxAttachedToVisualTree(object sender, VisualTreeAttachmentEventArgs e)
        {
            // Background priority lets the template and layout finish first, so the ScrollViewer
            // exists and has real extents.
            Dispatcher.UIThread.Post(CaptureScrollViewerAndTryLoadMore, DispatcherPriority.Background);
        }

        /// <summary>
        /// 记录滚动事件来源的 ScrollViewer，并判断是否到达底部。
        /// </summary>
        private void OnListScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.Source is ScrollViewer scrollViewer)
            {
                _listScrollViewer = scrollViewer;
            }

            TryAutoLoadMoreAtBottom();
        }

        /// <summary>
        /// 把控制器的数据更新应用到列表，并同步展示状态。
        /// </summary>
        /// <param name="update">从控制器拉取的最新视图更新。</param>
        private void OnStateChanged(NewsViewUpdate update)
        {
            // Errors are recognised only by the status text matching the controller's
            // ErrorMessage; the retry button appears only then.
            var isError = _controller.ErrorMessage is not null && update.State.StatusMessage == _controller.ErrorMessage;
            _retryButton.IsVisible = isError;

            // While an error is shown, reaching the bottom does not re-request more rows.
            _canAutoLoadMore = update.State.CanLoadMore && !isError;
            UpdateStatus(update.State.StatusMessage);

            if (update.ReplaceItems)
            {
                ReplaceVisibleItems(update.Items);
                // Posted after the replace so the check sees extents that include the new rows; it
                // also captures the ScrollViewer if that has not happened yet.
                Dispatcher.UIThread.Post(CaptureScrollViewerAndTryLoadMore, DispatcherPriority.Background);
                return;
            }

            ApplyInsertedItems(update.InsertedItems);
            // Inserted rows may leave the list still short of its viewport, so the bottom check
            // runs again after layout.
            Dispatcher.UIThread.Post(TryAutoLoadMoreAtBottom, DispatcherPriority.Background);
        }

        /// <summary>
        /// 用户点击重试时重新加载当前条件下的数据。
        /// </summary>
        private async void OnRetryClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Async void handler, so exceptions are logged instead of propagating.
                await _controller.RetryAsync();
            }
            catch (Exception exception)
            {
                LogHelper.Quote.LogError($"[{nameof(NewsWidget)}] retry failed: {exception}");
            }
        }

        /// <summary>
        /// 根据状态文案决定显示状态条、空态提示还是列表。
        /// </summary>
        /// <param name="message">状态文案。</param>
        private void UpdateStatus(string message)
        {
            // 空态（暂无资讯/请选择合约）由 EmptyStatePanel 统一承载
            var isEmptyState = message == "暂无资讯。" || message == "请选择合约。";
            // The panel shows the message without its trailing full stop.
            _emptyHint.IsVisible = isEmptyState;
            if (isEmptyState)
            {
                _emptyHint.Text = message.TrimEnd('。');
            }

            _statusText.Text = message;
            // Blank messages hide the status bar as well.
            _statusHost.IsVisible = !isEmptyState && !string.IsNullOrWhiteSpace(message);
            // In the empty state only the panel is visible in row 1.
            _listBox.IsVisible = !isEmptyState;
        }

        /// <summary>
        /// 把新到达的行按 <see cref="NewsInsertResult.Index"/> 指定的位置逐条插入展示集合，
        /// 已经渲染的行保持不变。
        /// </summary>
        private void ApplyInsertedItems(IReadOnlyList<NewsInsertResult> insertedItems)
        {
            // Inserts are applied one by one in list order, so each Index refers to the collection
            // after the earlier inserts; indices 0 and 1 put two new rows above the old first row.
            for (var i = 0; i < insertedItems.Count; i++)
            {
                var insert = insertedItems[i];
                _visibleItems.Insert(insert.Index, NewsDisplayItem.FromNewsItem(insert.Item));
            }
        }

        /// <summary>
        /// 用最新条目整体替换展示集合。
        /// </summary>
        /// <param name="items">按显示顺序排列的全部条目。</param>
        private void ReplaceVisibleItems(IReadOnlyList<NewsItem> items)
        {
            // All rows are converted first, then swapped in with a single ReplaceAll call.
            var display = new List<NewsDisplayItem>(items.Count);
            for (var i = 0; i < items.Count; i++)
            {
                display.Add(NewsDisplayItem.FromNewsItem(items[i]));
            }

            _visibleItems.ReplaceAll(display);
        }

        /// <summary>
        /// 构建单条资讯行：标题与发布时间。
        /// </summary>
        /// <param name="item">要渲染的展示条目。</param>
        private Control BuildNewsRow(NewsDisplayItem item)
        {
            // A null data item yields a hidden zero-height row, so the template never throws.
            if (item is null)
            {
                // 空条目渲染为不可见的 0 高度占位
                return new FxBorder
                {
                    Height = 0,
                    IsVisible = false,
                };
            }

            // Long titles wrap to at most two lines, then end in an ellipsis.
            var titleText = new FxTextBlock
            {
                Text = item.Title,
                FontWeight = FontWeight.Medium,
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            titleText.SetFontSizeKey(FontKeys.Normal);
            titleText.SetForegroundKey("Brush.TextPrimary");

            var row = new FxGrid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            };
            row.SetColumnSpacingMetric(ComponentMetricKeys.GapSm);

            row.Children.Add(titleText);

            // 没有发布时间时不显示时间列
            var publishText = item.PublishTimeText;
            if (publishText is not null)
            {
                var publishTime = new FxTextBlock
                {
                    Text = publishText,
                    TextAlignment = TextAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                publishTime.SetFontSizeKey(FontKeys.Smaller);
                publishTime.SetForegroundKey("Brush.TextTertiary");
                // Column 1 is Auto, so the time keeps its width and the title takes what remains.
                row.AddElement(publishTime, 1, 0);
            }

            // The one-unit bottom border is transparent, so it only adds spacing between rows.
            var outerBorder = new FxBorder
            {
                Padding = new Thickness(6, 8),
                CornerRadius = new CornerRadius(0),
                Child = row,
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            outerBorder.SetBackgroundKey("Brush.Transparent");
            outerBorder.SetBorderBrushKey("Brush.Transparent");

            return outerBorder;
        }

        /// <summary>
        /// 从列表可视树中提取滚动宿主，然后判断是否需要自动加载更多。
        /// </summary>
        private void CaptureScrollViewerAndTryLoadMore()
        {
            // The tree is searched only when no ScrollViewer is cached yet, and the first one
            // found is kept.
            if (_listScrollViewer is null)
            {
                foreach (var visual in _listBox.GetVisualDescendants())
                {
                    if (visual is ScrollViewer scrollViewer)
                    {
                        _listScrollViewer = scrollViewer;
                        break;
                    }
                }
            }

            TryAutoLoadMoreAtBottom();
        }

        /// <summary>
        /// 到达底部附近时触发历史加载；排队标记与控制器状态共同避免重复请求。
        /// </summary>
        private void TryAutoLoadMoreAtBottom()
        {
            if (!_canAutoLoadMore || _isAutoLoadMoreQueued || _listScrollViewer is null)
            {
                return;
            }

            var scrollViewer = _listScrollViewer;
            // Zero extents mean the list has not been laid out, so nearness to the bottom cannot
            // be judged.
            if (scrollViewer.Viewport.Height <= 0 || scrollViewer.Extent.Height <= 0)
            {
                return;
            }

            if (scrollViewer.Extent.Height - scrollViewer.Viewport.Height - scrollViewer.Offset.Y > AutoLoadMoreThreshold)
            {
                return;
            }

            // Set before starting the request, which runs without being awaited;
            // LoadMoreFromScrollAsync clears it in finally even on failure.
            _isAutoLoadMoreQueued = true;
            _ = LoadMoreFromScrollAsync();
        }

        private async Task LoadMoreFromScrollAsync()
        {
            try
            {
                await _controller.LoadMoreAsync();
            }
            catch (Exception exception)
            {
                LogHelper.Quote.LogError($"[{nameof(NewsWidget)}] scroll load more failed: {exception}");
            }
            finally
            {
                _isAutoLoadMoreQueued = false;
            }
        }

        /// <summary>
        /// Refresh activities are emitted under this source name and recorded only when a listener
        /// subscribes to it.
        /// </summary>
        private static readonly ActivitySource RefreshTrace = new("GalvaRia.News.Refresh");
    }
}
