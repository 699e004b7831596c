/*
 * Shows a scrolling list of news rows for the current security, fed by a NewsController whose
 * StateChanged updates either replace the visible collection or insert items at given indexes.
 * Setting security forwards the value to the controller, and StartDataFeed and StopDataFeed start
 * and stop both the controller and a three-minute reload timer. Picking a row opens it through the
 * article presenter and clears the selection straight away. More items are requested when the
 * list's ScrollViewer is within 2 units of its bottom, and a flag prevents overlapping
 * scroll-triggered loads. During an interactive resize, padding changes are deferred and
 * measurement reuses the available size until the resize ends.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Collections;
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
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using GalvaRia.Widgets.News;

namespace GalvaRia.Widgets;

public sealed class NewsWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver
{
    /// <summary>
    /// Largest remaining scroll distance that still starts a load: with extent 1000, viewport 400
    /// and offset 598, the remaining 2 triggers one.
    /// </summary>
    private const double AutoLoadMoreThreshold = 2.0;

    private readonly NewsController _controller;

    private readonly NewsArticlePresenter _articlePresenter;

    private readonly DispatcherTimer _refreshTimer;

    private readonly NewsDisplayCollection _visibleItems;

    private readonly FxListBox _listBox;

    private readonly Border _statusHost;

    private readonly FxTextBlock _statusText;

    private readonly GalvaRiaEmptyStatePanel _emptyHint;

    /// <summary>
    /// Found lazily, either from a ScrollChanged event source or by searching the list box's visual
    /// descendants; while it is null, auto loading is blocked.
    /// </summary>
    private ScrollViewer? _listScrollViewer;

    private Border? _chrome;

    /// <summary>
    /// Starts as Security.BadSecurity and is compared with == in the setter.
    /// </summary>
    private Security _security;

    /// <summary>
    /// True between BeginInteractiveResize and EndInteractiveResize; while set, size changes are
    /// recorded instead of applied, and measurement is short-circuited.
    /// </summary>
    private Boolean _isInteractiveResizeActive;

    /// <summary>
    /// Makes sure the real base measure runs at least once before the resize shortcut in
    /// MeasureOverride can skip it.
    /// </summary>
    private Boolean _hasMeasuredOnce;

    /// <summary>
    /// Records whether the base last saw a positive size, so base.Widget_SizeChanged is called only
    /// when the size crosses between non-positive and positive, not on every resize.
    /// </summary>
    private Boolean _hasReportedValidSizeToBase;

    private Boolean _hasPendingResponsiveLayout;

    /// <summary>
    /// Last size seen during an interactive resize; it is only meaningful while
    /// _hasPendingResponsiveLayout is true.
    /// </summary>
    private Size _pendingResponsiveSize;

    /// <summary>
    /// Copied from each controller state's CanLoadMore; false blocks auto loading.
    /// </summary>
    private Boolean _canAutoLoadMore;

    /// <summary>
    /// Set before a scroll-triggered load starts and cleared in that load's finally block, so
    /// repeated scroll events near the bottom cannot start overlapping loads.
    /// </summary>
    private Boolean _isAutoLoadMoreQueued;

    public Security security
    {
        get => _security;
        set
        {
            // An equal value returns early, so SetSecurity is not called again for the same
            // security.
            if (_security == value)
            {
                return;
            }

            _security = value;
            _controller.SetSecurity(value);
        }
    }

    /// <summary>
    /// The fields are created before BuildLayout and ConfigureListBox because both read them.
    /// Handlers are attached last. The initial message is one of the two that UpdateStatus treats
    /// as the empty state, so the empty hint shows until a state arrives.
    /// </summary>
    public NewsWidget()
    {
        _controller = new NewsController(new NewsService(ServiceLocator.GetService<IQuoteDataCore>()!));
        _articlePresenter = new NewsArticlePresenter();
        _refreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(3)
        };
        _visibleItems = new NewsDisplayCollection();
        _listBox = new FxListBox();
        _statusHost = new Border();
        _statusText = new FxTextBlock();
        _emptyHint = new GalvaRiaEmptyStatePanel { IsVisible = false };
        _security = Security.BadSecurity;

        Content = BuildLayout();
        ConfigureListBox();

        _controller.StateChanged += OnStateChanged;
        _refreshTimer.Tick += OnRefreshTimerTick;

        UpdateStatus("请选择合约。");
    }

    public override void StartDataFeed()
    {
        // The timer ticks only after a full interval, so the first timed reload comes three
        // minutes after start.
        _refreshTimer.Start();
        _controller.Start();
    }

    public override void StopDataFeed()
    {
        _refreshTimer.Stop();
        _controller.Stop();
    }

    public override void MarketInitial(String market)
    {
        _controller.OnMarketInitial(market);
    }

    /// <summary>
    /// Forwards to the base only when the size crosses between non-positive and positive. For a
    /// positive size it then applies the padding at once, or during an interactive resize stores
    /// the size for EndInteractiveResize.
    /// </summary>
    public override void Widget_SizeChanged(Object? sender, SizeChangedEventArgs e)
    {
        var size = e.NewSize;
        // A zero or negative size is reported once to the base and then ignored until a positive
        // size arrives.
        if (size.Width <= 0 || size.Height <= 0)
        {
            if (_hasReportedValidSizeToBase)
            {
                _hasReportedValidSizeToBase = false;
                base.Widget_SizeChanged(sender, e);
            }

            return;
        }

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
            _pendingResponsiveSize = size;
            _hasPendingResponsiveLayout = true;
            return;
        }

        ApplyResponsiveLayout(size);
    }

    public override void BeginInteractiveResize()
    {
        _isInteractiveResizeActive = true;
        // Clears any stale pending size, so only sizes from this resize are applied when it ends.
        _hasPendingResponsiveLayout = false;
    }

    public override void EndInteractiveResize()
    {
        // Does nothing if no resize was begun.
        if (!_isInteractiveResizeActive)
        {
            return;
        }

        _isInteractiveResizeActive = false;
        if (_hasPendingResponsiveLayout)
        {
            ApplyResponsiveLayout(_pendingResponsiveSize);
            _hasPendingResponsiveLayout = false;
        }

        // Measure is invalidated because MeasureOverride returned the available size unmeasured
        // during the resize.
        InvalidateMeasure();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // During a resize, after one real measure, the widget claims the whole available size and
        // skips measuring its children; a zero or negative size still gets a real measure.
        if (_isInteractiveResizeActive && _hasMeasuredOnce &&
            availableSize.Width > 0 && availableSize.Height > 0)
        {
            return availableSize;
        }

        var desiredSize = base.MeasureOverride(availableSize);
        _hasMeasuredOnce = true;
        return desiredSize;
    }

    private void ApplyResponsiveLayout(Size size)
    {
        if (_chrome is null)
        {
            return;
        }

        var width = size.Width;

        // Top padding shrinks on narrow widths: a width of 180 gives 2, 250 gives 3, and 320 or
        // more gives 4, which matches the value set in BuildLayout.
        _chrome.Padding = width switch
        {
            < 220 => new Thickness(0, 2, 0, 0),
            < 320 => new Thickness(0, 3, 0, 0),
            _ => new Thickness(0, 4, 0, 0)
        };
    }

    /// <summary>
    /// Unhooks the timer, controller, attach and scroll handlers before the controller is disposed,
    /// so a late tick or state change does not reach this widget.
    /// </summary>
    public override void Dispose()
    {
        _refreshTimer.Stop();
        _refreshTimer.Tick -= OnRefreshTimerTick;
        _controller.StateChanged -= OnStateChanged;
        _listBox.AttachedToVisualTree -= OnListBoxAttachedToVisualTree;
        _listBox.RemoveHandler(ScrollViewer.ScrollChangedEvent, OnListScrollChanged);
        _controller.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Builds a grid with an auto-height first row and a star second row, and keeps the outer
    /// border in _chrome for responsive padding.
    /// </summary>
    private Control BuildLayout()
    {
        TextBlockExtension.SetFontSizeKey(_statusText, FontKeys.Smaller);
        TextBlockExtension.SetForegroundKey(_statusText, "Brush.TextSecondary");
        _statusText.TextWrapping = TextWrapping.Wrap;
        _statusHost.Padding = new Thickness(8, 6);
        _statusHost.CornerRadius = new CornerRadius(4);
        _statusHost.BorderThickness = new Thickness(1);
        BorderExtension.SetBackgroundKey(_statusHost, "Brush.SurfaceQuaternary");
        BorderExtension.SetBorderBrushKey(_statusHost, "Brush.Border04");
        _statusHost.Margin = new Thickness(8, 6, 8, 6);
        _statusHost.Child = _statusText;

        var content = new FxGrid
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        GridExtension.AddChild(content, _statusHost, 0, 0);
        // The list box and the empty hint share a grid position, and UpdateStatus makes exactly
        // one of them visible.
        GridExtension.AddChild(content, _listBox, 0, 1);
        GridExtension.AddChild(content, _emptyHint, 0, 1);

        var chrome = new FxBorder
        {
            Padding = new Thickness(0, 4, 0, 0),
            CornerRadius = new CornerRadius(0),
            Child = content
        };

        BorderExtension.SetBackgroundKey(chrome, "Brush.SurfaceSecondary");
        BorderExtension.SetBorderBrushKey(chrome, "Brush.Border12");
        chrome.BorderThickness = new Thickness(0);

        _chrome = chrome;
        return chrome;
    }

    private void ConfigureListBox()
    {
        // Binding to _visibleItems lets controller updates show up as collection changes, with
        // each row built by BuildNewsRow.
        _listBox.ItemsSource = _visibleItems;
        _listBox.ItemTemplate = new FuncDataTemplate<NewsDisplayItem>((item, _) => BuildNewsRow(item));
        _listBox.SelectionMode = SelectionMode.Single;
        _listBox.BorderThickness = new Thickness(0);
        ListBoxExtension.SetBackgroundKey(_listBox, "Brush.Transparent");
        _listBox.SelectionChanged += OnListBoxSelectionChanged;
        _listBox.AttachedToVisualTree += OnListBoxAttachedToVisualTree;
        // Listening in both the direct and bubble phases lets ScrollChanged from the list's inner
        // ScrollViewer reach OnListScrollChanged; events already handled are skipped.
        _listBox.AddHandler(ScrollViewer.ScrollChangedEvent, OnListScrollChanged,
            RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        ScrollViewer.SetHorizontalScrollBarVisibility(_listBox, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(_listBox, ScrollBarVisibility.Auto);

        // These widget-level styles take backgrounds from dynamic resources, so a theme change
        // updates the item, hover and selected colours.
        Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(BackgroundProperty, new DynamicResourceExtension("Brush.Transparent")),
                new Setter(PaddingProperty, new Thickness(0)),
                new Setter(Avalonia.Input.InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });

        Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(BackgroundProperty, new DynamicResourceExtension("Brush.SurfaceHover"))
            }
        });

        Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected"))
        {
            Setters =
            {
                new Setter(BackgroundProperty, new DynamicResourceExtension("Brush.SurfaceActive"))
            }
        });
    }

    private async void OnRefreshTimerTick(Object? sender, EventArgs e)
    {
        // Exceptions are caught and logged here because one escaping an async void handler is
        // rethrown on the dispatcher.
        try
        {
            await _controller.ReloadAsync();
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError($"[NewsWidget] timer reload failed: {exception}");
        }
    }

    private void OnListBoxSelectionChanged(Object? sender, SelectionChangedEventArgs e)
    {
        // The presenter gets this widget's window, or null when the top level is not a Window.
        if (_listBox.SelectedItem is NewsDisplayItem item)
        {
            _articlePresenter.Open(item, TopLevel.GetTopLevel(this) as Window);
        }

        // Clearing the selection raises this handler again with no item, which does nothing; it
        // also lets the same row be picked again.
        _listBox.SelectedItem = null;
    }

    private void OnListBoxAttachedToVisualTree(Object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Posted at background priority, so the search for the inner ScrollViewer runs after
        // pending work of higher priority such as layout.
        Dispatcher.UIThread.Post(CaptureScrollViewerAndTryLoadMore, DispatcherPriority.Background);
    }

    private void OnListScrollChanged(Object? sender, ScrollChangedEventArgs e)
    {
        if (e.Source is ScrollViewer scrollViewer)
        {
            // Caches the ScrollViewer that raised the event, so a later bottom check does not need
            // a tree search.
            _listScrollViewer = scrollViewer;
        }

        TryAutoLoadMoreAtBottom();
    }

    private void OnStateChanged(NewsViewUpdate update)
    {
        // CanLoadMore is stored before the posted checks run, so they see the new value.
        _canAutoLoadMore = update.State.CanLoadMore;
        // The message is cleared whenever the state has items, so status text only shows for an
        // empty list.
        UpdateStatus(update.State.HasItems ? String.Empty : update.State.StatusMessage);
        if (update.ReplaceItems)
        {
            ReplaceVisibleItems(update.Items);
            // A full replace can change the whole list, so the ScrollViewer capture is retried; an
            // insert only needs a new bottom check. Both checks are posted, so layout can update
            // Extent before the remaining distance is measured.
            Dispatcher.UIThread.Post(CaptureScrollViewerAndTryLoadMore, DispatcherPriority.Background);
        }
        else
        {
            ApplyInsertedItems(update.InsertedItems);
            Dispatcher.UIThread.Post(TryAutoLoadMoreAtBottom, DispatcherPriority.Background);
        }
    }

    private void UpdateStatus(String message)
    {
        // Exactly these two messages count as the empty state. They show in the empty hint without
        // the trailing full stop, and the list and status box are hidden. Any other non-blank
        // message shows in the status box above the list, and a blank one hides that box.
        var isEmpty = message == "暂无资讯。" || message == "请选择合约。";
        _emptyHint.IsVisible = isEmpty;
        if (isEmpty)
        {
            _emptyHint.Text = message.TrimEnd('。');
        }

        _statusText.Text = message;
        _statusHost.IsVisible = !isEmpty && !String.IsNullOrWhiteSpace(message);
        _listBox.IsVisible = !isEmpty;
    }

    private void ApplyInsertedItems(IReadOnlyList<NewsInsertResult> insertedItems)
    {
        // Inserts are applied in the given order, so each Index must be valid for the collection
        // as it stands after the earlier inserts.
        for (var i = 0; i < insertedItems.Count; i++)
        {
            var result = insertedItems[i];
            _visibleItems.Insert(result.Index, NewsDisplayItem.FromNewsItem(result.Item));
        }
    }

    private void ReplaceVisibleItems(IReadOnlyList<NewsItem> items)
    {
        // All items are converted first and handed to ReplaceAll in a single call.
        var list = new List<NewsDisplayItem>(items.Count);
        for (var i = 0; i < items.Count; i++)
        {
            list.Add(NewsDisplayItem.FromNewsItem(items[i]));
        }

        _visibleItems.ReplaceAll(list);
    }

    private Control BuildNewsRow(NewsDisplayItem item)
    {
        // A null item gets a hidden, zero-height placeholder instead of a row.
        if (item is null)
        {
            return new FxBorder
            {
                Height = 0,
                IsVisible = false
            };
        }

        var title = new FxTextBlock
        {
            Text = item.Title,
            FontWeight = FontWeight.Medium,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.Wrap
        };
        TextBlockExtension.SetFontSizeKey(title, FontKeys.Normal);
        TextBlockExtension.SetForegroundKey(title, "Brush.TextPrimary");

        var meta = new FxTextBlock
        {
            Text = item.HasPublishTime
                ? $"{item.SourceText} · {item.PublishDateText} {item.PublishTimeText}"
                : item.SourceText,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        TextBlockExtension.SetFontSizeKey(meta, FontKeys.Smaller);
        TextBlockExtension.SetForegroundKey(meta, "Brush.TextTertiary");

        var textStack = new FxStackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        textStack.Children.Add(title);
        textStack.Children.Add(meta);

        // The bottom border edge of 1 uses a transparent brush, so it adds spacing without drawing
        // a line.
        var host = new FxBorder
        {
            Padding = new Thickness(6, 8),
            CornerRadius = new CornerRadius(0),
            Child = textStack,
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        BorderExtension.SetBackgroundKey(host, "Brush.Transparent");
        BorderExtension.SetBorderBrushKey(host, "Brush.Transparent");

        return host;
    }

    private void CaptureScrollViewerAndTryLoadMore()
    {
        // Searches the visual tree only when no scroll event has supplied the ScrollViewer yet,
        // and takes the first one found under the list box.
        if (_listScrollViewer is null)
        {
            foreach (var descendant in _listBox.GetVisualDescendants())
            {
                if (descendant is ScrollViewer scrollViewer)
                {
                    _listScrollViewer = scrollViewer;
                    break;
                }
            }
        }

        TryAutoLoadMoreAtBottom();
    }

    private void TryAutoLoadMoreAtBottom()
    {
        if (!_canAutoLoadMore || _isAutoLoadMoreQueued || _listScrollViewer is null)
        {
            return;
        }

        var scrollViewer = _listScrollViewer;
        // A viewer that has not been laid out yet, with zero viewport or extent, is skipped.
        if (scrollViewer.Viewport.Height <= 0 || scrollViewer.Extent.Height <= 0)
        {
            return;
        }

        // With extent 1000 and viewport 400, an offset of 590 leaves 10, so nothing happens, while
        // 598 leaves 2 and queues a load. A list shorter than its viewport gives a negative value
        // and loads at once.
        var remaining = scrollViewer.Extent.Height - scrollViewer.Viewport.Height - scrollViewer.Offset.Y;
        if (remaining > AutoLoadMoreThreshold)
        {
            return;
        }

        _isAutoLoadMoreQueued = true;
        // The task is discarded because LoadMoreFromScrollAsync logs its own failures and clears
        // the queued flag.
        _ = LoadMoreFromScrollAsync();
    }

    private async System.Threading.Tasks.Task LoadMoreFromScrollAsync()
    {
        try
        {
            await _controller.LoadMoreAsync();
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError($"[NewsWidget] scroll load more failed: {exception}");
        }
        finally
        {
            // Cleared in finally, so a failed load does not block later ones.
            _isAutoLoadMoreQueued = false;
        }
    }
}
