/*
 * Lists the stocks held by a fund, or the constituents of an index, for the current security and
 * feeds them into a quote grid widget. It also provides static builders for the analysis tab bar
 * and its content host. Setting the security or attaching the panel to the visual tree starts a
 * refresh. A refresh cancels any earlier request, clears the grid and launches an async load, and
 * detaching the panel cancels the load. Results and errors are marshalled to the UI thread and
 * dropped if the panel was disposed, the request was cancelled, or the security changed in the
 * meantime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Grid = Avalonia.Controls.Grid;
namespace GalvaRia.Product.Pages;

/// <summary>个股的指数成分股 / 基金持仓股列表，附实时报价。</summary>
internal sealed class StockConstituentsPanel : FxGrid, ISecuritySettable, ISecuritySelectionReceiver, IDisposable
{
    private readonly bool _fund;
    private readonly GalvaRia.Business.Layout.Widget _quotes;
    private readonly FxTextBlock _status;
    private readonly FxButton _retry;
    /// <summary>
    /// True only when grid configuration succeeded and the widget implements ISecurityGrid. Refresh
    /// checks this before loading, which is why LoadAsync can cast the widget without a check.
    /// </summary>
    private readonly bool _ready;
    /// <summary>
    /// Token source for the load in flight, or null when there is none. Each Refresh replaces it.
    /// </summary>
    private CancellationTokenSource? _request;
    private Security _security = Security.BadSecurity;
    private bool _disposed;

    internal StockConstituentsPanel(bool fund)
    {
        _fund = fund;
        // Row 0 holds the status text, row 1 the retry button, and row 2 the grid, which takes the
        // remaining height.
        RowDefinitions = new RowDefinitions("Auto,Auto,*");
        _quotes = ModuleHost.CreateWidget(WidgetKeys.SecurityPaintGrid);
        _status = new FxTextBlock { TextWrapping = TextWrapping.Wrap };
        TextBlockExtension.SetForegroundKey(_status, "Brush.TextSecondary");
        TextBlockExtension.SetFontSizeKey(_status, FontKeys.Smaller);
        _retry = new FxButton { Content = "重试", IsVisible = false };
        _ready = SecurityGridHelper.TryConfigureExistingSecurityGrid(_quotes, new SecurityGridConfigModel
        {
            ReqBlock = Blocks.local_securities,
            BoardType = Business.SecurityGrid.Definitions.board_type.default_type,
            SortField = QuoteFields.rise_percentage,
            SortOrder = GalvaRia.Model.SortOrder.Descending,
            GridDisplayName = fund ? "持仓股" : "成分股",
            DefaultFrozenColumnCount = 1,
            IsSupportOrderMenuItem = false,
            IsSupportGoToQuotationPage = true
        }) && _quotes is ISecurityGrid;

        Children.Add(_status);
        Grid.SetRow(_retry, 1);
        Children.Add(_retry);
        Grid.SetRow(_quotes, 2);
        Children.Add(_quotes);
        _retry.Click += (_, _) => Refresh();
        // A security set before the panel is shown is loaded once the panel enters the tree,
        // because Refresh returns early while it is detached.
        AttachedToVisualTree += (_, _) => Refresh();
        DetachedFromVisualTree += (_, _) => Cancel();
    }

    public Security security
    {
        get => _security;
        set
        {
            // An unchanged value skips the refresh, so the grid is not cleared and reloaded for
            // nothing.
            if (_disposed || _security == value) return;
            _security = value;
            Refresh();
        }
    }

    private void Cancel()
    {
        // Cancelling before disposing lets a running LoadAsync observe the token. Nulling the
        // field makes repeated calls harmless.
        _request?.Cancel();
        _request?.Dispose();
        _request = null;
    }

    internal void Refresh()
    {
        if (_disposed) return;
        Cancel();
        // The grid is emptied first so rows from the previous security do not stay visible while
        // loading, after a failure, or when there is nothing to load.
        if (_quotes is ISecurityGrid sg)
            sg.OutSetLocalSecurities(new List<Security>());
        _retry.IsVisible = false;
        // In these early-return cases the status text keeps whatever it last showed.
        if (!this.IsAttachedToVisualTree() || Security.IsNullOrBad(_security)) return;
        if (!_ready) { _status.Text = "行情表初始化失败"; return; }
        _status.Text = _fund ? "正在读取基金持仓股…" : "正在读取指数成分股…";
        _request = new CancellationTokenSource();
        // This call is not awaited. LoadAsync handles its own exceptions and reports them through
        // the status text.
        _ = LoadAsync(_security, _request.Token);
    }

    private async Task LoadAsync(Security selected, CancellationToken token)
    {
        try
        {
            IReadOnlyList<Security> stocks;
            string description;
            if (_fund)
            {
                var snapshot = await ServiceLocator.GetService<IFundStockHoldingsService>()
                    .GetAsync(selected, token);
                stocks = snapshot.Stocks;
                description = "来源更新："
                    + (snapshot.UpdateDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "未提供");
            }
            else
            {
                stocks = await ServiceLocator.GetService<IStockIndexConstituentService>()
                    .GetConstituentsAsync(selected, token);
                description = "指数名单与实时报价独立更新";
            }
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // For example, if the user switches from security A to B while A is loading, A's
                // completion sees that _security is no longer A and discards its list.
                if (_disposed || token.IsCancellationRequested || _security != selected) return;
                ((ISecurityGrid)_quotes).OutSetLocalSecurities(stocks.ToList());
                _status.Text = $"{(_fund ? "持仓股" : "成分股")}：{stocks.Count} 只 · {description}";
                // An empty result still shows the count of 0, followed by a note that the source
                // has no records.
                if (stocks.Count == 0) _status.Text += " · 来源当前无记录";
            });
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[StockConstituentsPanel] 读取失败: {ex}");
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_disposed || token.IsCancellationRequested || _security != selected) return;
                _status.Text = _fund ? "基金持仓股读取失败，请重试" : "指数成分股读取失败，请重试";
                _retry.IsVisible = true;
            });
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Cancel();
        // The panel disposes the grid widget along with itself.
        _quotes.Dispose();
    }
}

/// <summary>聚合分析的页内标签栏和内容容器。</summary>
internal static class StockDetailAnalysisChrome
{
    internal static FxOverflowTabBar CreateAnalysisTabs(string[] titles)
    {
        var tabs = new FxOverflowTabBar
        {
            Variant = FxOverflowTabBarVariant.ModuleSecondaryNavigation,
            ItemsSource = titles,
            SelectedIndex = 0,
            IsOverflowEnabled = false,
            ShowSeparators = false,
            ContentMarginOverride = new Thickness(8, 4),
            UseActiveBackground = false,
            FocusBorderOnly = true,
            ForegroundBrushKey = "Brush.TextSecondary",
            ActiveForegroundBrushKey = "Brush.TextPrimary",
        };
        const string Component = "avalonia.navigation.moduleSecondaryTabBar";
        // Writes a metric into this tab bar's own resources under the component's theme key, so
        // the override applies only to this instance.
        void Metric(string property, object value) =>
            tabs.Resources[FxComponentThemeTokens.MetricKey(Component, property)] = value;
        Metric("FontSize", FontKeys.Normal);
        // Line height and height are given as expressions that combine the normal font size with
        // padding tokens rather than as fixed numbers.
        Metric("LineHeight",
            FontKeys.Normal + "+" + ComponentMetricKeys.PaddingMd);
        Metric("Height",
            FontKeys.Normal + "+" + ComponentMetricKeys.PaddingLg);
        Metric("Padding.X", 6.0);
        Metric("Padding.Y", 0.0);
        Metric("ItemGap", 10.0);
        Metric("ActiveFontWeight",
            FontWeightKeys.Medium);
        PanelExtension.SetBackgroundKey(tabs, "Brush.SurfaceSecondary");
        return tabs;
    }

    internal static FxContentControl CreateAnalysisHost()
    {
        // The host has no padding, border or rounding and stretches its content, so the selected
        // tab's view fills it edge to edge on the same background as the tab bar.
        var host = new FxContentControl
        {
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
        };
        ContentControlExtension.SetBackgroundKey(host, "Brush.SurfaceSecondary");
        return host;
    }
}
