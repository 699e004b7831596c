/*
 * Catalog types, the list-choice and fill callbacks, selection publishing and the rotation mget
 * floor. FetchRotationHushenjingMgetFloor collects unique securities from ranking rows and streams
 * their quotes in batches into a calculator. Under _rotationCalcLock it merges that calculator
 * with a compatible earlier one. When a snapshot key exists, it adds the board and optional matrix
 * supplements to the snapshot. A changed _loadVersion stops the work along the way.
 */
using System.Runtime.CompilerServices;
using GalvaRia.Http;
using GalvaRia.Interface.MarketNavigation;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.MarketShell.LocalQueries;
using GalvaRia.Workspace.Dispatch;
using Avalonia.Collections;
using Avalonia.Threading;
using GalvaRia.Util;
using Task = System.Threading.Tasks.Task;
using GalvaRia.Business.Formatting;
using GalvaRia.Interface.Workbench;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 缓存装载
    private readonly struct ConceptPart
    {
        public string Name { get; init; }
        public string Totals { get; init; }
        public int Count { get; init; }
        public string[] Stocks { get; init; }
    }

    private sealed class ConceptCatalog
    {
        public IReadOnlyDictionary<HushenjingConceptDropdown.ConceptKey, IReadOnlyDictionary<string, decimal>> Stocks { get; init; } =
            new Dictionary<HushenjingConceptDropdown.ConceptKey, IReadOnlyDictionary<string, decimal>>();
        public IReadOnlyDictionary<string, int> Counts { get; init; } = new Dictionary<string, int>(StringComparer.Ordinal);
        public IReadOnlyList<string> Main { get; init; } = [];
        public IReadOnlyList<string> Technology { get; init; } = [];
    }

    /// <summary>
    /// Returns unless the item maps to a query category source whose database is installed.
    /// Otherwise it overwrites the main list choices with that database plus the focus and block
    /// databases, then posts the menu opening to the UI thread.
    /// </summary>
    private static void SyncQuoteListChoices(MainSideListItem? item)
    {
        if (QueryCategorySource.FromItem(item) is not QueryCategorySource selection || HushenjingQuoteListSupport.TryReadInstalledDb(selection.QchName) is null)
        {
            return;
        }
        MainListChoicesStore.Overwrite([selection.QchName, HushenjingQuoteListSupport.FocusDb, HushenjingQuoteListSupport.BlockDb]);
        Dispatcher.UIThread.Post(static () => RemoteWatchlistContextMenu.Open(NavigationMode.MarketNavigation));
    }

    /// <summary>
    /// 填充回调：接收 /share/* 解析出的代码列表，点"填充"后覆盖环境中的清单。
    /// 全部代码先在当前作用域内查询一次（未入库且不在文本覆盖集合里的也会被拉取一次行情）。
    /// </summary>
    private void OnFillRequested(IReadOnlyList<string> codes, string? source)
    {
        // Restricts the filter to exactly the given codes, with duplicates collapsed by the
        // ordinal set. The same set becomes _filterSelection, and the filter is persisted before
        // the reload.
        HushenjingFilterInput input = CaptureFilterInput();
        input.PhaseFilter = PhaseFilterBy.Codes;
        input.SelectedCodes = codes.ToHashSet(StringComparer.Ordinal);
        input.All = false;
        _filterSelection = input.SelectedCodes;
        PersistFilter();
        StartLoad();
    }

    #endregion
    #region 翻页

    private void PageSendEvent(WorkspaceSecuritySelectionRequest request)
    {
        // The publish result is discarded, and nothing is sent when there is no router.
        _ = WorkspaceEnvironment.Router?.PublishSecuritySelection(this, request);
    }

    #endregion
    #region 板块轮动加载

    /// <summary>
    /// 加载所选板块类型的成分股行情（成分股为空时自动回退全部实时快照；结果经 /pb/stock/mget 实时补行情后交回）。
    /// </summary>
    private void FetchRotationHushenjingMgetFloor(HushenjingRotationSnapshot si, long v)
    {
        // Securities are de-duplicated by SetCode, and codes of 0 or less are skipped.
        List<Security> securities = [];
        HashSet<int> seen = [];
        foreach (HushenjingRotationSnapshot.Entry e in si.AllRows)
        {
            // 榜单缓存同时保存板块统计和本地分页进度；旧接口只消费成分股正文。
            if (e.Dataset != HushenjingHotQuerySpec.RankingDataset)
            {
                continue;
            }
            Security sec = HushenjingDataMarshal.FromRow(e.Payload);
            if (sec.SetCode > 0 && seen.Add(sec.SetCode))
            {
                securities.Add(sec);
            }
        }
        // With no securities nothing is streamed, so the calculator and snapshot stay as they
        // were.
        if (securities.Count == 0)
        {
            return;
        }

        StreamHushenjingQuoteAsync(securities, async (f, c, ct) =>
        {
            SytanoRotationCalculator calc = new();
            List<HushenjingRotationSnapshot.Entry> cssAdd = [];
            foreach (List<HushenjingQuoteData> part in f.Chunk(HushenjingQuoteQueryBuilder.BatchSize))
            {
                // Once the load version changes, the remaining batches are skipped without any
                // request being made.
                if (v != _loadVersion)
                {
                    continue;
                }
                try
                {
                    HushenjingQuoteBatchResult batch = await HushenjingQuoteQueryBuilder.LoadQuotesAsync(part, _marketDay, new long?(GalvaRia.Business.Accounts.Online.UserServices.UserNo), ct);
                    // Failure texts are logged, and a batch of more than one quote also records a
                    // reason.
                    calc.Apply(batch.Quotes);
                    List<string> whys = batch.Failures.ConvertAll(HushenjingQuoteQueryBuilder.QuoteFailureText);
                    if (whys.Count > 0)
                    {
                        QuoteDiag.Raw("轮动 mget " + string.Join("；", whys));
                        if (part.Count > 1)
                        {
                            QuoteDiag.Why("轮动mget");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failing batch is logged and the next batch still runs.
                    QuoteDiag.Why("轮动mget·" + QuoteDiag.Brief(ex));
                }
            }

            // The lock keeps the compare, merge and replace of _rotationCalc as one step.
            lock (_rotationCalcLock)
            {
                MergeCompatibleRotationSnapshot(calc);
                _rotationCalc = calc;
            }

            // Without a snapshot key, no board or matrix supplements are produced.
            string? kindHc = c.SnapshotKey;
            if (kindHc != null)
            {
                string board = calc.CalcBoard();
                if (board != "")
                {
                    cssAdd.Add(new() { Key = kindHc, Dataset = "css", Payload = board });
                }
                if (_perm is not null)
                {
                    using CancellationTokenSource miu = CancellationTokenSource.CreateLinkedTokenSource(_perm.Token);
                    try
                    {
                        var (opts, optCal) = await SytanoRotationLoader.RequestAsync(null, c, miu.Token);
                        // When the version has changed, this returns without merging anything,
                        // including the board entry already gathered.
                        if (v != _loadVersion)
                        {
                            return;
                        }
                        if (opts.Count > 0)
                        {
                            Optimize(opts, optCal);
                            cssAdd.Add(new() { Key = kindHc, Dataset = "css-options", Payload = opts.ToSnapshotString() });
                            string ican = optCal.CalcBoard();
                            if (ican != "")
                            {
                                cssAdd.Add(new() { Key = $"{kindHc}\t{SytanoQuerySpec.MetricGroupIcan}", Dataset = "css-option", Payload = ican });
                            }
                        }
                        // Keeps options in the profit or "Best" category that are not excluded.
                        IReadOnlyList<HushenjingCssOption> profit = opts.All.Where(o => (o.Category == HushenjingCssSettings.profit || o.Category == "Best") && !HushenjingCssSettings.excluded(o)).ToList();
                        // _ratioProbes is raised once per option and is not reset here, so it
                        // keeps counting across calls.
                        for (int index = 0; index < profit.Count; _ratioProbes++, index++)
                        {
                            if (v != _loadVersion)
                            {
                                break;
                            }
                            HushenjingCssOption item = profit[index];
                            QuoteDiag.Why($"矩阵计数：{kindHc}·{item.Category}/{item.Label}", QuoteDiag.Level.Info);
                            SytanoCssResult css = await SytanoRotationLoader.RequestAsync(item, c, miu.Token);
                            if (v != _loadVersion)
                            {
                                break;
                            }
                            // Each option gets a fresh calculator, so its board reflects only that
                            // option's result.
                            SytanoRotationCalculator crt = new();
                            crt.Apply(css);
                            string ICop = crt.CalcBoard();
                            if (ICop != "")
                            {
                                cssAdd.Add(new() { Key = $"{kindHc}\t{item.Label}", Dataset = "css-option", Payload = ICop });
                            }
                            QuoteDiag.Why($"矩阵计数：{kindHc}·{item.Category}/{item.Label}");
                        }
                        QuoteDiag.Why($"矩阵计数：结束 种类个数量 {_ratioProbes}");
                    }
                    catch (Exception ex)
                    {
                        // An error in the matrix stage is logged, and the supplements gathered so
                        // far are still merged below.
                        QuoteDiag.Why("轮动矩阵·" + QuoteDiag.Brief(ex));
                    }
                }
                if (cssAdd.Count > 0)
                {
                    si.MergeSupplements(cssAdd);
                }
            }
        }, sink: null, v, incremental: false);
    }

    /// <summary>
    /// Merges only when an earlier calculator exists and CanReplace allows it; the new calculator
    /// absorbs the earlier one's data.
    /// </summary>
    private void MergeCompatibleRotationSnapshot(SytanoRotationCalculator next)
    {
        SytanoRotationCalculator? previous = _rotationCalc;
        if (previous is null || !previous.CanReplace(next))
        {
            return;
        }
        // 同一归档窗口的分批刷新继续使用累计 T0/T1；新代码集先成功计算，再替换旧下标。
        next.Merge(previous);
    }

    #endregion
}
