/*
 * Lists the securities related to the current security in a quote grid, with a status line and a
 * retry button above it. Setting the security, attaching to the visual tree and pressing retry all
 * go through Refresh. Refresh cancels the previous request, empties the grid and starts LoadAsync
 * with a new token; detaching only cancels. LoadAsync waits for the quote core and then applies
 * the reply on the UI thread. The reply is used only if the panel is not disposed, its token is
 * not cancelled and the security is still the same; failures are logged and show the retry button.
 */
using System.Threading;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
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
using Grid = Avalonia.Controls.Grid;

namespace GalvaRia.Product.Pages;

/// <summary>个股的关联股票列表（行情核心的相关股票查询），附实时报价。</summary>
internal sealed class StockRelatedPanel : FxGrid, ISecuritySettable, ISecuritySelectionReceiver, IDisposable
{
    /// <summary>
    /// Grid widget from the module host; rows are supplied as a local security list through
    /// ISecurityGrid.
    /// </summary>
    private readonly GalvaRia.Business.Layout.Widget _quotes;
    private readonly FxTextBlock _status;
    private readonly FxButton _retry;
    /// <summary>
    /// Set once in the constructor; when false, each Refresh shows the setup-failure text and loads
    /// nothing.
    /// </summary>
    private readonly bool _ready;
    /// <summary>
    /// Token source of the running load; null when none runs, and replaced on each Refresh.
    /// </summary>
    private CancellationTokenSource? _request;
    /// <summary>
    /// Starts as the bad security, so nothing loads until a real security is set.
    /// </summary>
    private Security _security = Security.BadSecurity;
    /// <summary>
    /// Checked by the setter, Refresh and both UI-thread callbacks, so nothing touches the grid
    /// after Dispose.
    /// </summary>
    private bool _disposed;

    internal StockRelatedPanel()
    {
        // Row 0 holds the status text, row 1 the retry button, and the grid fills the rest.
        RowDefinitions = new RowDefinitions("Auto,Auto,*");
        _quotes = ModuleHost.CreateWidget(WidgetKeys.SecurityPaintGrid);
        _status = new FxTextBlock { TextWrapping = TextWrapping.Wrap };
        TextBlockExtension.SetForegroundKey(_status, "Brush.TextSecondary");
        TextBlockExtension.SetFontSizeKey(_status, FontKeys.Smaller);
        // Hidden until a load fails; Refresh hides it again.
        _retry = new FxButton { Content = "重试", IsVisible = false };
        // Loading needs both a successful grid setup and an ISecurityGrid widget.
        _ready = SecurityGridHelper.TryConfigureExistingSecurityGrid(_quotes, new SecurityGridConfigModel
        {
            ReqBlock = Blocks.local_securities,
            BoardType = Business.SecurityGrid.Definitions.board_type.default_type,
            SortField = QuoteFields.rise_percentage,
            SortOrder = GalvaRia.Model.SortOrder.Descending,
            GridDisplayName = "关联股票",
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
        // Attaching reloads and detaching cancels; the grid is emptied only at the next Refresh.
        AttachedToVisualTree += (_, _) => Refresh();
        DetachedFromVisualTree += (_, _) => Cancel();
    }

    public Security security
    {
        get => _security;
        set
        {
            // The same security again does not reload; the retry button forces a reload.
            if (_disposed || _security == value) return;
            // The field changes before Refresh so the new load and its stale-reply check use the
            // new security.
            _security = value;
            Refresh();
        }
    }

    /// <summary>
    /// Cancels, then disposes the source and clears the field, so a second call does nothing.
    /// </summary>
    private void Cancel()
    {
        _request?.Cancel();
        _request?.Dispose();
        _request = null;
    }

    internal void Refresh()
    {
        if (_disposed) return;
        // The previous request is cancelled and the grid emptied first, so an old list never
        // stays under a new security.
        Cancel();
        if (_quotes is ISecurityGrid sg)
            sg.OutSetLocalSecurities(new List<Security>());
        _retry.IsVisible = false;
        // Detached, or with a bad security, nothing loads and the status text keeps its last
        // message.
        if (!this.IsAttachedToVisualTree() || Security.IsNullOrBad(_security)) return;
        if (!_ready) { _status.Text = "行情表初始化失败"; return; }
        _status.Text = "正在读取关联股票…";
        _request = new CancellationTokenSource();
        // Not awaited; LoadAsync catches its own exceptions and reports them in the status line.
        _ = LoadAsync(_security, _request.Token);
    }

    private async Task LoadAsync(Security selected, CancellationToken token)
    {
        try
        {
            var quote = ServiceLocator.TryGetService<IQuoteDataCore>()
                ?? throw new InvalidOperationException("行情服务不可用");
            // Begin and count 0 ask for the whole related list.
            var reply = await quote.RequestRelatedSecuritiesV2(selected, 0, 0, QuoteFields.full_code, GalvaRia.Model.SortOrder.None)
                .WaitAsync(token);
            // Bad securities are removed and duplicates dropped, keeping the first occurrence and
            // the reply's order, since no sort was asked for.
            var stocks = (reply?.securities ?? []).Where(Security.IsGood).Distinct().ToList();
            // Grid and status are changed only on the UI thread; with 12 stocks the status reads
            // "关联股票：12 只".
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // A reply for a disposed panel, a cancelled request or another security is dropped.
                if (_disposed || token.IsCancellationRequested || _security != selected) return;
                ((ISecurityGrid)_quotes).OutSetLocalSecurities(stocks);
                _status.Text = stocks.Count == 0 ? "暂无关联股票" : $"关联股票：{stocks.Count} 只";
            });
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Reached by any other failure, including a missing quote service or a cancellation
            // that did not come from this request's token.
            LogHelper.Quote.LogError($"[StockRelatedPanel] 读取失败: {ex}");
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The same stale-reply check as on success, so a failed old request cannot show
                // retry for a newer security.
                if (_disposed || token.IsCancellationRequested || _security != selected) return;
                _status.Text = "关联股票读取失败，请重试";
                _retry.IsVisible = true;
            });
        }
    }

    /// <summary>
    /// Safe to call twice; it cancels any load and disposes the grid widget, but leaves the panel
    /// in its parent.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Cancel();
        _quotes.Dispose();
    }
}
