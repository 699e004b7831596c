/*
 * Shows a sortable grid of tradable contracts built from the code database and the variety table,
 * and fills the margin and commission columns of the selected row from trade-service queries for
 * the current account. Contract rows are built once into a static cached task that every instance
 * shares, and each instance clones those rows so rate text written by one panel never lands in
 * another panel's rows. A selection can come from the trade context, from the security selection
 * members or from the grid itself, and a security requested before rows exist is kept as pending
 * and applied after the load. Rate loading is debounced, shared per account and contract key while
 * in flight, and answers are dropped when a version counter shows a newer request or a clear has
 * happened since.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Trade.Widgets.Common.Formatting;
using GalvaRia.UI;
using GalvaRia.Util;
using Code_F = GalvaRia.ServiceBase.Instruments.Code_F;

namespace GalvaRia.Trade.Widgets.ContractWidget;

/// <summary>
/// 合约参数面板，加载交易合约并展示合约参数及当前账户的保证金率与手续费。
/// </summary>
public sealed class ContractParameterWidget : TradeWidgetBase, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelTitleProvider
{
    /// <summary>
    /// Minimum content width handed to the left-anchored horizontal scroll host built in
    /// BuildContent.
    /// </summary>
    private const double ContractWidgetMinWidth = 980d;
    /// <summary>
    /// Delay between a rate request and the actual queries; a newer request within this window
    /// cancels the earlier delay through ResetRatesDebounceToken, so a burst of rapid clicks ends
    /// in one query for the last row.
    /// </summary>
    private const int RatesSelectionDebounceMilliseconds = 180;
    /// <summary>
    /// Guards reads and swaps of the shared row-building task below; a null task means the next
    /// GetContractRowsAsync call starts a fresh build.
    /// </summary>
    private static readonly object ContractRowsTaskLock = new();
    private static Task<List<ContractParameterRow>>? _contractRowsTask;

    private FxDataGrid _grid = null!;
    private TextBlock _statusText = null!;
    /// <summary>
    /// Lets a new LoadContractsAsync call stop an earlier one from applying its rows; the shared
    /// build task itself keeps running.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private CancellationTokenSource? _ratesDebounceCts;
    /// <summary>
    /// Bumped by every rate request and by ClearRowRates; a margin or commission answer is applied
    /// only if the version it captured still matches, so late answers for an old row or old account
    /// are discarded.
    /// </summary>
    private int _ratesRequestVersion;
    /// <summary>
    /// True while SelectContractRow sets the grid selection for a change that came from outside, so
    /// OnGridSelectionChanged does not write the contract back to the trade context and echo it.
    /// </summary>
    private bool _suppressSelectionBroadcast;
    private string _currentTitle = string.Empty;
    /// <summary>
    /// _rows is the very list bound as the grid's items source; _rowBySymbol indexes the same rows
    /// by trading code and by display code, ignoring case, to route rate answers back to rows.
    /// </summary>
    private readonly List<ContractParameterRow> _rows = [];
    private readonly Dictionary<string, ContractParameterRow> _rowBySymbol = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _rateLoadLock = new();
    /// <summary>
    /// In-flight rate query per account and contract key, so overlapping requests for the same pair
    /// share one pair of service calls; an entry is removed once both inner tasks finish.
    /// </summary>
    private readonly Dictionary<string, Task<ContractRateQueryResult>> _rateLoadTasksByKey = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the margin and commission tasks, both already started, so each can be awaited and
    /// applied on its own.
    /// </summary>
    private sealed class ContractRateQueryResult(
        Task<ResultInfo<List<ContractMargin>>> marginTask,
        Task<ResultInfo<List<ContractCommision>>> commissionTask)
    {
        public Task<ResultInfo<List<ContractMargin>>> MarginTask { get; } = marginTask;
        public Task<ResultInfo<List<ContractCommision>>> CommissionTask { get; } = commissionTask;
    }
    /// <summary>
    /// Security waiting to be selected once rows load or a later load finds it; BadSecurity means
    /// nothing is pending.
    /// </summary>
    private Security _pendingSearchSelection = Security.BadSecurity;

    public event Action<string>? TitleChanged;

    /// <summary>动态标题，取当前选中合约的品种名称与交易代码。</summary>
    public string CurrentTitle => _currentTitle;

    private static IReadOnlyCollection<ProductClass> SupportedProductClasses =>
        TradeProductFeatures.VisibleProducts;

    /// <summary>
    /// Cached rows depend on the set of visible product classes, so any change to that set drops
    /// the shared task and the next load rebuilds.
    /// </summary>
    static ContractParameterWidget()
    {
        TradeProductFeatures.VisibleProductsChanged += InvalidateContractRowsCache;
    }

    /// <summary>
    /// Only forgets the cached task; rows already shown in open panels stay until that panel loads
    /// again.
    /// </summary>
    private static void InvalidateContractRowsCache()
    {
        lock (ContractRowsTaskLock)
        {
            _contractRowsTask = null;
        }
    }

    /// <inheritdoc />
    public override SecuritySelectionRole SecuritySelectionRole => SecuritySelectionRole.SenderReceiver;

    public ContractParameterWidget(ITrade trade) : base(trade) { }

    protected override bool ShowTradeContextGroupBar => false;

    /// <summary>
    /// Builds the grid, its columns and a hidden status line stacked under it, wrapped in a
    /// horizontal scroll host.
    /// </summary>
    protected override Control BuildContent()
    {
        // The grid is bound to _rows; ApplyRows later resets ItemsSource so the grid picks up list
        // changes.
        _grid = CreateTradeDataGrid(_rows, TradeWidgetKeys.ContractControl);
        _grid.Margin = new Thickness(8, 4, 8, 8);
        _grid.SelectionMode = DataGridSelectionMode.Single;
        _grid.SelectionChanged += OnGridSelectionChanged;
        _grid.PointerPressed += OnGridPointerPressed;
        // Passes 1, so only the first column added in AddColumns, the trading code, is treated as
        // leading.
        TradeWidgetUiFactory.KeepLeadingColumnsVisible(_grid, 1);
        AddColumns();

        // Hidden until SetStatus shows the loading, empty or error message.
        _statusText = new FxTextBlock
        {
            Text = string.Empty,
            Foreground = GalvaRia.UI.Themes.Brushes["Brush.TextTertiary"],
            Margin = new Thickness(10, 0, 10, 6),
            IsVisible = false
        };

        // The grid takes the star row and the status line sits in the auto-sized row beneath it.
        var content = new FxGrid
        {
            RowDefinitions = new RowDefinitions("*,Auto")
        };
        Grid.SetRow(_grid, 0);
        Grid.SetRow(_statusText, 1);
        content.Children.Add(_grid);
        content.Children.Add(_statusText);
        return TradeWidgetUiFactory.CreateLeftAnchoredHorizontalScrollHost(content, ContractWidgetMinWidth);
    }

    /// <summary>
    /// Rates belong to the old account, so they are cleared first; this also bumps the version and
    /// cancels any pending delay, so answers still in flight for the old account are dropped.
    /// </summary>
    protected override async Task OnAccountSwitchedAsync(BrokerAccount newAccount)
    {
        ClearRowRates();
        // With no rows yet, a full contract load is started instead of a rate query.
        if (_rows.Count == 0)
        {
            await LoadContractsAsync();
            return;
        }

        // Only the selected row is requeried; with a null account every row keeps blank rates.
        if (newAccount != null && _grid?.SelectedItem is ContractParameterRow row)
            _ = LoadRatesForRowAsync(row);
    }

    protected override void SubscribeToDataEvents()
    {
    }

    protected override void UnsubscribeFromDataEvents()
    {
    }

    /// <summary>
    /// forceReload replaces the shared cached task, so other open panels also see the rebuilt rows
    /// on their next load. Errors that escape SafeRefresh are logged and not rethrown.
    /// </summary>
    public override async Task RefreshAsync()
    {
        try
        {
            await SafeRefresh(this, async () =>
            {
                ClearRowRates();
                await LoadContractsAsync(forceReload: true);
            });
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("ContractParameterWidget.RefreshAsync top-level error: " + ex);
        }
    }

    /// <summary>
    /// The change came from the trade context, so the row is selected with broadcasting suppressed
    /// to avoid writing the same contract back.
    /// </summary>
    protected override void OnContractChanged(Code_F? code)
    {
        if (code is null || code.IsBad)
            return;

        var security = QuerySupport.ConvertSymbolToSecurity(code.InstrumentId, code.Exchange) ?? Security.BadSecurity;
        if (!Security.IsNullOrBad(security))
            TrySelectSecurityLocally(security, suppressBroadcast: true);
    }

    public override bool CanApplySecuritySelection(SecuritySelectionSource selectionSource) =>
        base.CanApplySecuritySelection(selectionSource);

    /// <summary>
    /// Returns true also when no rows exist yet and a load was only started, not just when a row
    /// was found and selected.
    /// </summary>
    public override bool TryApplySecuritySelection(GalvaRia.Model.Security security, SecuritySelectionSource selectionSource)
    {
        if (!CanApplySecuritySelection(selectionSource) || Security.IsNullOrBad(security))
            return false;

        return TrySelectSecurityLocally(security, suppressBroadcast: true);
    }

    /// <inheritdoc />
    public GalvaRia.Model.Security security
    {
        // Derives the security from the selected row's trading code and exchange; BadSecurity when
        // nothing is selected or the conversion returns null. The setter discards the selection
        // result.
        get => _grid?.SelectedItem is ContractParameterRow row
            ? QuerySupport.ConvertSymbolToSecurity(row.TradingCode, row.Contract.Exchange) ?? Security.BadSecurity
            : Security.BadSecurity;
        set => TrySelectSecurityLocally(value, suppressBroadcast: true);
    }

    public override void StartDataFeed()
    {
    }

    public override void StopDataFeed()
    {
    }

    /// <summary>
    /// Column order fixes the grid layout. Lots use "F0" and price step "0.###"; margin and
    /// commission columns bind to text already formatted by the Format helpers, so they take no
    /// format.
    /// </summary>
    private void AddColumns()
    {
        _grid.Columns.Add(TextCol("交易代码", nameof(ContractParameterRow.TradingCode), 74, null, TextAlignment.Center));
        _grid.Columns.Add(TextCol("品种名称", nameof(ContractParameterRow.VarietyName), 82, null, TextAlignment.Center));
        _grid.Columns.Add(TextCol("市场", nameof(ContractParameterRow.Market), 74, null, TextAlignment.Center));
        _grid.Columns.Add(TextCol("类别", nameof(ContractParameterRow.Category), 66, null, TextAlignment.Center));
        _grid.Columns.Add(TextCol("每手数量", nameof(ContractParameterRow.Lots), 74, "F0", TextAlignment.Right));
        _grid.Columns.Add(TextCol("最小变动价位", nameof(ContractParameterRow.PriceStep), 90, "0.###", TextAlignment.Right));
        _grid.Columns.Add(TextCol("多头保证金率(费)", nameof(ContractParameterRow.LongMargin), 90, null, TextAlignment.Right));
        _grid.Columns.Add(TextCol("空头保证金率(费)", nameof(ContractParameterRow.ShortMargin), 90, null, TextAlignment.Right));
        _grid.Columns.Add(TextCol("开仓手续费", nameof(ContractParameterRow.OpenCommission), 90, null, TextAlignment.Right));
        _grid.Columns.Add(TextCol("平仓手续费", nameof(ContractParameterRow.CloseCommission), 90, null, TextAlignment.Right));
        _grid.Columns.Add(TextCol("平今手续费", nameof(ContractParameterRow.CloseTodayCommission), 90, null, TextAlignment.Right));
        _grid.Columns.Add(TextCol("开仓手续费率", nameof(ContractParameterRow.OpenCommissionRate), 90, null, TextAlignment.Right));
        _grid.Columns.Add(TextCol("平仓手续费率", nameof(ContractParameterRow.CloseCommissionRate), 90, null, TextAlignment.Right));
        _grid.Columns.Add(TextCol("平今手续费率", nameof(ContractParameterRow.CloseTodayCommissionRate), 90, null, TextAlignment.Right));
        _grid.Columns.Add(TextCol("上市日", nameof(ContractParameterRow.OpenDate), 86, null, TextAlignment.Center));
        _grid.Columns.Add(TextCol("到期日", nameof(ContractParameterRow.ExpireDate), 86, null, TextAlignment.Center));
        _grid.Columns.Add(TextCol("开始交割日", nameof(ContractParameterRow.StartDelivDate), 96, null, TextAlignment.Center));
        _grid.Columns.Add(TextCol("到期交割日", nameof(ContractParameterRow.EndDelivDate), 96, null, TextAlignment.Center));
    }

    /// <summary>
    /// Minimum width is the width less 18 but never under 56: 74 gives 56, 66 gives 56, 90 gives
    /// 72. A format such as "F0" becomes the binding string "{0:F0}". The bound path also serves as
    /// the sort key.
    /// </summary>
    private static DataGridTemplateColumn TextCol(
        string header,
        string path,
        double width,
        string? format = null,
        TextAlignment alignment = TextAlignment.Center) =>
        CreateTradeTemplateColumn<ContractParameterRow>(
            header,
            width,
            Math.Max(56d, width - 18d),
            _ =>
            {
                var text = TradeColumnFactory.PrimaryText(string.Empty);
                text.Bind(
                    TextBlock.TextProperty,
                    new Avalonia.Data.Binding(path)
                    {
                        StringFormat = string.IsNullOrWhiteSpace(format) ? null : "{0:" + format + "}"
                    });
                return text;
            },
            path,
            canUserSort: true,
            null,
            alignment,
            null,
            alignment);

    /// <summary>
    /// Cancels any earlier load, shows the loading status, awaits the shared rows off the UI
    /// thread, then clones and applies them on the UI thread. A cancelled load ends silently so the
    /// newer load owns the view; any other failure is logged and shown as an error status.
    /// </summary>
    private async Task LoadContractsAsync(bool forceReload = false)
    {
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        var token = _loadCts.Token;

        try
        {
            await Dispatcher.UIThread.InvokeAsync(() => SetStatus("正在加载合约参数...", true));

            var rows = await GetContractRowsAsync(forceReload).ConfigureAwait(false);
            // If another load started while the shared task ran, this one stops here and leaves
            // the view to the newer call.
            token.ThrowIfCancellationRequested();
            // Cached rows are shared by all instances and rate setters write into rows, so each
            // panel works on its own copies.
            var viewRows = CloneRows(rows);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                ApplyRows(viewRows);
                // Pending selection is applied only after the new rows are in the grid, so a
                // security requested before the load can now be matched.
                ApplyPendingSearchSelection();
                SetStatus(viewRows.Count == 0 ? "暂无可展示合约" : string.Empty, viewRows.Count == 0);
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("[ContractParameterWidget] LoadContractsAsync failed: " + ex);
            await Dispatcher.UIThread.InvokeAsync(() => SetStatus("合约参数加载异常", true));
        }
    }

    /// <summary>
    /// Starts a new build when forced, when none exists, or when the last one ended faulted or
    /// cancelled; a running task or one that finished successfully is handed out again until
    /// invalidated.
    /// </summary>
    private static Task<List<ContractParameterRow>> GetContractRowsAsync(bool forceReload)
    {
        lock (ContractRowsTaskLock)
        {
            if (forceReload ||
                _contractRowsTask == null ||
                (_contractRowsTask.IsCompleted && _contractRowsTask.Status != TaskStatus.RanToCompletion))
            {
                // Task.Run keeps the download and initialization work off the calling thread.
                _contractRowsTask = Task.Run(BuildCachedRowsAsync);
            }

            return _contractRowsTask;
        }
    }

    /// <summary>
    /// Order matters: the code file is downloaded and quote-based contract info initialized first;
    /// rows come from the code database, then quote contract fields read from
    /// QuerySupport.ContractInfosFromQuotes are merged in.
    /// </summary>
    private static async Task<List<ContractParameterRow>> BuildCachedRowsAsync()
    {
        await CodeDBManager.DownloadCodeFile().ConfigureAwait(false);
        await QuerySupport.InitTradeContractInfosByQuotesAsync(true, true, true).ConfigureAwait(false);

        var rows = await BuildRowsFromSearchUniverseAsync().ConfigureAwait(false);
        MergeTradeContractFields(rows, GetQuoteContractResult());

        return rows;
    }

    private static async Task<List<ContractParameterRow>> BuildRowsFromSearchUniverseAsync()
    {
        // Variety info must be loaded first, since both the filter and CreateRow look up
        // VarietyManager.VarietyInfos.
        await VarietyManager.InitVariety().ConfigureAwait(false);

        // A code model reached through several product classes, or repeated under the same market
        // and trade code, yields one row because only the first of each key group is kept; rows
        // are sorted by trading code ignoring case.
        return SupportedProductClasses
            .SelectMany(productClass => CodeDBManager.GetCodeModelsByProductClass(productClass))
            .Where(IsSupportedCodeModel)
            .GroupBy(BuildCodeModelKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => CreateRow(group.First()))
            .Where(row => row != null)
            .Cast<ContractParameterRow>()
            .OrderBy(row => row.TradingCode, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Keeps only non-null models whose product class is visible, whose trade code is non-blank and
    /// whose variety is known.
    /// </summary>
    private static bool IsSupportedCodeModel(CodeModel codeModel)
    {
        return codeModel != null &&
               SupportedProductClasses.Contains(codeModel.ProductClass) &&
               !string.IsNullOrWhiteSpace(codeModel.TradeCode) &&
               VarietyManager.VarietyInfos.ContainsKey(codeModel.VarietyCode);
    }

    /// <summary>
    /// Returns null when the variety is missing or conversion gives no contract or a blank symbol;
    /// otherwise the contract's exchange and name are overwritten with the variety's market and
    /// name.
    /// </summary>
    private static ContractParameterRow? CreateRow(CodeModel codeModel)
    {
        if (!VarietyManager.VarietyInfos.TryGetValue(codeModel.VarietyCode, out var variety))
            return null;

        var contract = QuerySupport.ConvertCodelModelToContractInfo(codeModel, codeModel.ProductClass);
        if (contract == null || string.IsNullOrWhiteSpace(contract.Symbol))
            return null;

        contract.Exchange = variety.Market;
        contract.ContractName = variety.Name;
        return new ContractParameterRow(contract, codeModel, variety);
    }

    /// <summary>
    /// Key is market code, a colon, then trade code, falling back to code when trade code is null:
    /// market "X" with trade code "ab1" gives "X:ab1".
    /// </summary>
    private static string BuildCodeModelKey(CodeModel codeModel)
    {
        return (codeModel?.MarketCode ?? string.Empty) + ":" + (codeModel?.TradeCode ?? codeModel?.Code ?? string.Empty);
    }

    /// <summary>
    /// Wraps the quote contracts in a ResultInfo with code 0 and "OK" so the merge takes one input
    /// shape; null when the list is null or empty, which makes the merge a no-op.
    /// </summary>
    private static ResultInfo<List<ContractInfo>>? GetQuoteContractResult()
    {
        var contracts = QuerySupport.ContractInfosFromQuotes;
        if (contracts is not { Count: > 0 })
            return null;

        return new ResultInfo<List<ContractInfo>>(0, "OK", contracts);
    }

    /// <summary>
    /// Indexes quote contracts by symbol ignoring case, keeping the first of duplicates. Dates and
    /// the trading flag are always copied; lots, price step and margin ratios only when positive,
    /// so a zero in the quote data never wipes a code-database value.
    /// </summary>
    private static void MergeTradeContractFields(
        List<ContractParameterRow> rows,
        ResultInfo<List<ContractInfo>>? contractResult)
    {
        if (rows == null || contractResult == null || contractResult.IsError || contractResult.Data == null)
            return;

        var dictionary = contractResult.Data
            .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Symbol))
            .GroupBy(item => item.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var row in rows)
        {
            // Rows with no matching quote contract keep the values from the code database.
            if (!dictionary.TryGetValue(row.TradingCode, out var quoteContract))
                continue;

            row.Contract.OpenDate = quoteContract.OpenDate;
            row.Contract.ExpireDate = quoteContract.ExpireDate;
            row.Contract.StartDelivDate = quoteContract.StartDelivDate;
            row.Contract.EndDelivDate = quoteContract.EndDelivDate;
            row.Contract.IsTrading = quoteContract.IsTrading;
            if (quoteContract.Lots > 0)
                row.Contract.Lots = quoteContract.Lots;
            if (quoteContract.PricStep > 0)
                row.Contract.PricStep = quoteContract.PricStep;
            if (quoteContract.LongMarginRatio > 0)
                row.Contract.LongMarginRatio = quoteContract.LongMarginRatio;
            if (quoteContract.ShortMarginRatio > 0)
                row.Contract.ShortMarginRatio = quoteContract.ShortMarginRatio;
        }
    }

    /// <summary>
    /// ItemsSource is detached before _rows is refilled because List&lt;T&gt; raises no change
    /// notifications; reattaching the same list makes the grid read it again.
    /// </summary>
    private void ApplyRows(IEnumerable<ContractParameterRow> rows)
    {
        if (_grid != null)
            _grid.ItemsSource = null;
        ClearRows();
        _rows.AddRange(rows);
        foreach (var row in _rows)
        {
            // Both trading code and display code map to the row; when keys collide, later rows
            // overwrite earlier entries.
            _rowBySymbol[row.TradingCode] = row;
            if (!string.IsNullOrWhiteSpace(row.Contract.DisplayCode))
                _rowBySymbol[row.Contract.DisplayCode] = row;
        }

        if (_grid != null)
            _grid.ItemsSource = _rows;
    }

    /// <summary>
    /// Always records the target as pending first. With no rows it starts a load and returns true,
    /// leaving ApplyPendingSearchSelection to select it; with rows but no match, the target stays
    /// pending for the next load.
    /// </summary>
    private bool TrySelectSecurityLocally(GalvaRia.Model.Security targetSecurity, bool suppressBroadcast = false)
    {
        if (Security.IsNullOrBad(targetSecurity))
            return false;

        _pendingSearchSelection = targetSecurity;

        if (_rows.Count == 0)
        {
            _ = LoadContractsAsync();
            return true;
        }

        return SelectContractRow(targetSecurity, suppressBroadcast);
    }

    private void ApplyPendingSearchSelection()
    {
        if (!Security.IsNullOrBad(_pendingSearchSelection))
            SelectContractRow(_pendingSearchSelection, suppressBroadcast: true);
    }

    /// <summary>
    /// Pending is cleared only on a match. The suppress flag is saved and restored in finally, so
    /// it is reset even if selecting throws.
    /// </summary>
    private bool SelectContractRow(GalvaRia.Model.Security targetSecurity, bool suppressBroadcast)
    {
        var row = FindRow(targetSecurity);
        if (row == null)
            return false;

        _pendingSearchSelection = Security.BadSecurity;
        var selectionUnchanged = _grid?.SelectedItem == row;

        var oldSuppress = _suppressSelectionBroadcast;
        try
        {
            _suppressSelectionBroadcast = suppressBroadcast;
            _grid.SelectedItem = row;
            _grid.ScrollIntoView(row, null);
        }
        finally
        {
            _suppressSelectionBroadcast = oldSuppress;
        }

        // Reselecting the row that is already selected raises no SelectionChanged, so title and
        // rates are refreshed here directly.
        if (selectionUnchanged)
        {
            UpdateRuntimeTitle(row);
            _ = LoadRatesForRowAsync(row);
        }

        return true;
    }

    /// <summary>
    /// Scans every row, first comparing the target with each row converted to a Security, then
    /// falling back to a case-insensitive match of the target's code text against trading code or
    /// display code; a blank code yields null.
    /// </summary>
    private ContractParameterRow? FindRow(GalvaRia.Model.Security targetSecurity)
    {
        var targetCode = targetSecurity.Code?.ToString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(targetCode))
            return null;

        foreach (var row in _rows)
        {
            var rowSecurity = QuerySupport.ConvertSymbolToSecurity(row.TradingCode, row.Contract.Exchange) ?? Security.BadSecurity;
            if (rowSecurity == targetSecurity)
                return row;
        }

        return _rows.FirstOrDefault(row =>
            string.Equals(row.TradingCode, targetCode, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(row.Contract.DisplayCode, targetCode, StringComparison.OrdinalIgnoreCase));
    }

    private void ClearRows()
    {
        _rows.Clear();
        _rowBySymbol.Clear();
    }

    /// <summary>
    /// A null input gives an empty list, and rows whose clone is null are dropped.
    /// </summary>
    private static List<ContractParameterRow> CloneRows(IEnumerable<ContractParameterRow> rows)
    {
        return rows?.Select(CloneRow).Where(row => row != null).ToList() ?? [];
    }

    private static ContractParameterRow? CloneRow(ContractParameterRow row)
    {
        if (row == null)
            return null;

        return new ContractParameterRow(CloneContract(row.Contract), row.CodeModel, row.Variety);
    }

    /// <summary>
    /// Copies the listed fields into a new ContractInfo; any field not listed here takes its
    /// default in the copy.
    /// </summary>
    private static ContractInfo? CloneContract(ContractInfo source)
    {
        if (source == null)
            return null;

        return new ContractInfo
        {
            Symbol = source.Symbol,
            DisplayCode = source.DisplayCode,
            Code = source.Code,
            Exchange = source.Exchange,
            ContractName = source.ContractName,
            VarietyCode = source.VarietyCode,
            ProductClass = source.ProductClass,
            MarketCode = source.MarketCode,
            Lots = source.Lots,
            PricStep = source.PricStep,
            CreateDate = source.CreateDate,
            OpenDate = source.OpenDate,
            ExpireDate = source.ExpireDate,
            StartDelivDate = source.StartDelivDate,
            EndDelivDate = source.EndDelivDate,
            IsTrading = source.IsTrading,
            LongMarginRatio = source.LongMarginRatio,
            ShortMarginRatio = source.ShortMarginRatio,
            MaxLimitOrderVolume = source.MaxLimitOrderVolume,
            MinLimitOrderVolume = source.MinLimitOrderVolume
        };
    }

    /// <summary>
    /// The version is bumped before clearing so an answer arriving afterwards cannot refill the
    /// cleared rows; the pending debounce delay is cancelled too.
    /// </summary>
    private void ClearRowRates()
    {
        Interlocked.Increment(ref _ratesRequestVersion);
        CancelPendingRateLoad();
        foreach (var row in _rows)
            row.ClearRates();
    }

    /// <summary>
    /// Captures a version, shows an estimate from the contract's own margin ratios, waits out the
    /// debounce, then applies the shared margin and commission answers only if no newer request or
    /// clear happened. A cancelled delay ends silently; other errors are logged.
    /// </summary>
    private async Task LoadRatesForRowAsync(ContractParameterRow? row)
    {
        var account = CurrentAccount;
        if (account == null || row == null)
            return;

        var requestVersion = Interlocked.Increment(ref _ratesRequestVersion);
        await ApplyContractMarginEstimateAsync(row).ConfigureAwait(false);

        var rateKey = BuildRateCacheKey(account, row);
        var delayToken = ResetRatesDebounceToken();

        try
        {
            await Task.Delay(RatesSelectionDebounceMilliseconds, delayToken).ConfigureAwait(false);
            var rateQueryResult = await GetOrCreateRateQueryAsync(rateKey, account, row).ConfigureAwait(false);
            await ApplyMarginsWhenReadyAsync(requestVersion, rateQueryResult.MarginTask).ConfigureAwait(false);
            await ApplyCommissionsWhenReadyAsync(requestVersion, rateQueryResult.CommissionTask).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("[ContractParameterWidget] LoadRatesForRowAsync failed: " + ex);
        }
    }

    /// <summary>
    /// Cancels and disposes the previous delay source and hands out a token from a fresh one.
    /// </summary>
    private CancellationToken ResetRatesDebounceToken()
    {
        var previous = _ratesDebounceCts;
        previous?.Cancel();
        previous?.Dispose();

        _ratesDebounceCts = new CancellationTokenSource();
        return _ratesDebounceCts.Token;
    }

    /// <summary>
    /// Detaches the source before cancelling, so later calls find null instead of a disposed
    /// source.
    /// </summary>
    private void CancelPendingRateLoad()
    {
        var current = _ratesDebounceCts;
        _ratesDebounceCts = null;
        current?.Cancel();
        current?.Dispose();
    }

    /// <summary>
    /// Under the lock an in-flight query for the key is reused; only the caller that created the
    /// entry schedules its removal, so each entry is removed once.
    /// </summary>
    private async Task<ContractRateQueryResult> GetOrCreateRateQueryAsync(string rateKey, BrokerAccount account, ContractParameterRow row)
    {
        var shouldRemoveWhenCompleted = false;
        Task<ContractRateQueryResult> ratesTask;

        lock (_rateLoadLock)
        {
            if (!_rateLoadTasksByKey.TryGetValue(rateKey, out ratesTask!))
            {
                ratesTask = QueryRatesAsync(account, row);
                _rateLoadTasksByKey[rateKey] = ratesTask;
                shouldRemoveWhenCompleted = true;
            }
        }

        if (shouldRemoveWhenCompleted)
            _ = RemoveRateTaskWhenCompletedAsync(rateKey, ratesTask);

        return await ratesTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Waits for both inner tasks so later requests during the query still share it; the finally
    /// block removes the entry even on failure, so a failed query is not reused.
    /// </summary>
    private async Task RemoveRateTaskWhenCompletedAsync(string rateKey, Task<ContractRateQueryResult> task)
    {
        try
        {
            var result = await task.ConfigureAwait(false);
            await Task.WhenAll(result.MarginTask, result.CommissionTask).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("[ContractParameterWidget] RemoveRateTaskWhenCompletedAsync failed: " + ex);
        }
        finally
        {
            lock (_rateLoadLock)
            {
                _rateLoadTasksByKey.Remove(rateKey);
            }
        }
    }

    /// <summary>
    /// Starts both service calls before either is awaited so they run side by side; only the margin
    /// request carries the product class. Task.FromResult wraps the pair because this method is not
    /// async.
    /// </summary>
    private static Task<ContractRateQueryResult> QueryRatesAsync(BrokerAccount account, ContractParameterRow row)
    {
        var tradeService = ServiceLocator.GetService<ITradeCallerService>();
        var marginTask = tradeService.GetContractMargin(account, new GetContractMarginArg
        {
            Symbol = row.TradingCode,
            Exchange = row.Contract.Exchange,
            ProductClass = row.Contract.ProductClass
        });

        var commissionTask = tradeService.GetContractCommision(account, new GetContractCommisionArg
        {
            Symbol = row.TradingCode,
            Exchange = row.Contract.Exchange
        });

        return Task.FromResult(new ContractRateQueryResult(marginTask, commissionTask));
    }

    /// <summary>
    /// After the answer arrives, a changed version means a newer request or clear happened and the
    /// answer is dropped; a null result reaches ApplyMargins as null and is ignored.
    /// </summary>
    private async Task ApplyMarginsWhenReadyAsync(
        int requestVersion,
        Task<ResultInfo<List<ContractMargin>>> marginTask)
    {
        var result = await marginTask.ConfigureAwait(false);
        if (requestVersion != _ratesRequestVersion)
            return;

        await Dispatcher.UIThread.InvokeAsync(() => ApplyMargins(result?.Data));
    }

    private async Task ApplyCommissionsWhenReadyAsync(
        int requestVersion,
        Task<ResultInfo<List<ContractCommision>>> commissionTask)
    {
        var result = await commissionTask.ConfigureAwait(false);
        if (requestVersion != _ratesRequestVersion)
            return;

        await Dispatcher.UIThread.InvokeAsync(() => ApplyCommissions(result?.Data));
    }

    /// <summary>
    /// Joins account id, trading code, exchange, product class and the speculation hedge flag with
    /// "|", e.g. "A1|ab1|EX|&lt;class&gt;|&lt;flag&gt;", so each account and contract pair has its
    /// own entry.
    /// </summary>
    private static string BuildRateCacheKey(BrokerAccount account, ContractParameterRow row)
    {
        var accountId = account?.GetUniqueAccountID() ?? string.Empty;
        return $"{accountId}|{row.TradingCode}|{row.Contract.Exchange}|{row.Contract.ProductClass}|{HedgeFlag.Speculation}";
    }

    /// <summary>
    /// Runs inline when already on the UI thread, otherwise marshals there.
    /// </summary>
    private async Task ApplyContractMarginEstimateAsync(ContractParameterRow row)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            ApplyContractMarginEstimate(row);
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(() => ApplyContractMarginEstimate(row));
    }

    /// <summary>
    /// Uses the contract's static ratios as an early value; a zero ratio leaves the column as it
    /// is, which after ClearRowRates is blank.
    /// </summary>
    private static void ApplyContractMarginEstimate(ContractParameterRow row)
    {
        if (row.Contract.LongMarginRatio > 0)
            row.LongMargin = FormatPercent(row.Contract.LongMarginRatio);
        if (row.Contract.ShortMarginRatio > 0)
            row.ShortMargin = FormatPercent(row.Contract.ShortMarginRatio);
    }

    /// <summary>
    /// Answers are routed by symbol through _rowBySymbol, so an answer may update any row with that
    /// symbol, not just the requested one.
    /// </summary>
    private void ApplyMargins(IEnumerable<ContractMargin> margins)
    {
        if (margins == null)
            return;

        foreach (var margin in margins)
        {
            if (margin == null || string.IsNullOrWhiteSpace(margin.Symbol))
                continue;

            if (_rowBySymbol.TryGetValue(margin.Symbol, out var row))
            {
                row.LongMargin = FormatRatioOrVolume(margin.LongMarginRatioByMoney, margin.LongMarginRatioByVolume);
                row.ShortMargin = FormatRatioOrVolume(margin.ShortMarginRatioByMoney, margin.ShortMarginRatioByVolume);
            }
        }
    }

    /// <summary>
    /// Fixed-fee columns show "0" for a zero only when some by-volume fee is nonzero, and rate
    /// columns likewise for by-money fees. Example: open by volume 3, others 0, all by-money 0
    /// gives fixed "3", "0", "0" and blank rate columns.
    /// </summary>
    private void ApplyCommissions(IEnumerable<ContractCommision> commissions)
    {
        if (commissions == null)
            return;

        foreach (var commission in commissions)
        {
            if (commission == null || string.IsNullOrWhiteSpace(commission.Symbol))
                continue;

            if (_rowBySymbol.TryGetValue(commission.Symbol, out var row))
            {
                var showFixedWhenZero = commission.OpenRatioByVolume != 0 ||
                                        commission.CloseRatioByVolume != 0 ||
                                        commission.CloseTodayRatioByVolume != 0;
                var showRateWhenZero = commission.OpenRatioByMoney != 0 ||
                                      commission.CloseRatioByMoney != 0 ||
                                      commission.CloseTodayRatioByMoney != 0;

                row.OpenCommission = FormatNumber(commission.OpenRatioByVolume, showFixedWhenZero);
                row.CloseCommission = FormatNumber(commission.CloseRatioByVolume, showFixedWhenZero);
                row.CloseTodayCommission = FormatNumber(commission.CloseTodayRatioByVolume, showFixedWhenZero);
                row.OpenCommissionRate = FormatPercent(commission.OpenRatioByMoney, showRateWhenZero);
                row.CloseCommissionRate = FormatPercent(commission.CloseRatioByMoney, showRateWhenZero);
                row.CloseTodayCommissionRate = FormatPercent(commission.CloseTodayRatioByMoney, showRateWhenZero);
            }
        }
    }

    /// <summary>
    /// A selected row updates the title, requests its rates and, unless suppressed, becomes the
    /// trade context's current contract.
    /// </summary>
    private void OnGridSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_grid.SelectedItem is not ContractParameterRow row)
            return;

        UpdateRuntimeTitle(row);
        _ = LoadRatesForRowAsync(row);

        if (!_suppressSelectionBroadcast && TradeContext != null)
            TradeContext.CurrentContract = new Code_F(row.TradingCode, row.Contract.Exchange);
    }

    /// <summary>
    /// TitleChanged is raised only when the text changes by ordinal comparison.
    /// </summary>
    private void UpdateRuntimeTitle(ContractParameterRow? row)
    {
        var title = BuildRuntimeTitle(row);
        if (StringComparer.Ordinal.Equals(_currentTitle, title))
            return;

        _currentTitle = title;
        TitleChanged?.Invoke(title);
    }

    /// <summary>
    /// Name and code are trimmed; name "Name" with code "ab1" gives "Name ab1", and if either is
    /// empty the other stands alone.
    /// </summary>
    private static string BuildRuntimeTitle(ContractParameterRow? row)
    {
        if (row == null)
            return string.Empty;

        var code = row.TradingCode?.Trim() ?? string.Empty;
        var name = row.VarietyName?.Trim() ?? string.Empty;
        if (name.Length == 0)
            return code;
        if (code.Length == 0)
            return name;

        return $"{name} {code}";
    }

    /// <summary>
    /// A left press on the row that is already selected re-sends its contract to the trade context
    /// without a selection change. Any press on a row requests rates; a second request close behind
    /// another is merged by the debounce.
    /// </summary>
    private void OnGridPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var row = FindRowFromPointerSource(e.Source as Control);
        if (row == null)
            return;

        var point = e.GetCurrentPoint(_grid);
        if (point.Properties.IsLeftButtonPressed &&
            _grid?.SelectedItem == row &&
            TradeContext != null)
        {
            TradeContext.CurrentContract = new Code_F(row.TradingCode, row.Contract.Exchange);
        }

        _ = LoadRatesForRowAsync(row);
    }

    /// <summary>
    /// Walks up the parent chain until a control's DataContext is a row; null when the press lands
    /// outside any row.
    /// </summary>
    private static ContractParameterRow? FindRowFromPointerSource(Control? control)
    {
        while (control != null)
        {
            if (control.DataContext is ContractParameterRow row)
                return row;
            control = control.Parent as Control;
        }
        return null;
    }

    /// <summary>
    /// Unhooks grid handlers, cancels a running contract load and any pending rate delay; service
    /// calls already started are not cancelled and their cache entries are removed by their own
    /// continuations.
    /// </summary>
    public override void Dispose()
    {
        if (_grid != null)
        {
            _grid.SelectionChanged -= OnGridSelectionChanged;
            _grid.PointerPressed -= OnGridPointerPressed;
        }
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;
        CancelPendingRateLoad();
        base.Dispose();
    }

    /// <summary>
    /// Touches a control, so it must run on the UI thread; LoadContractsAsync marshals its calls.
    /// </summary>
    private void SetStatus(string message, bool visible)
    {
        _statusText.Text = message;
        _statusText.IsVisible = visible;
    }

    /// <summary>
    /// Money ratio wins when nonzero and is shown as a percent; otherwise the volume amount is
    /// shown, e.g. 0 and 5 gives "5", and both zero gives empty text.
    /// </summary>
    private static string FormatRatioOrVolume(double ratioByMoney, double ratioByVolume)
    {
        if (ratioByMoney != 0)
            return FormatPercent(ratioByMoney);
        return FormatNumber(ratioByVolume);
    }

    /// <summary>
    /// Zero gives empty text unless showZero is set; nonzero values use the percent formatter with
    /// up to four decimals.
    /// </summary>
    private static string FormatPercent(double value, bool showZero = false)
    {
        return value != 0 || showZero ? value.FormatPercent("0.####") : string.Empty;
    }

    /// <summary>
    /// Zero gives empty text unless showZero is set; up to four decimals are kept, e.g. 2.5 gives
    /// "2.5" and 1.23456 gives "1.2346".
    /// </summary>
    private static string FormatNumber(double value, bool showZero = false)
    {
        return value != 0 || showZero ? value.ToString("0.####") : string.Empty;
    }
}
