/*
 * Runs a one-off diagnostic that checks whether the arbitrage markets in ProbeTargets return
 * contracts, realtime fields, pushes and market.ini content, and records the answers as a Markdown
 * report. StartIfRequested starts RunAsync in the background at most once per process. RunAsync
 * first waits for a control block to return data, then runs G0-1 to G0-4 in order, and every step
 * appends to the same StringBuilder. The per-market contract lists from G0-1 supply the samples
 * for G0-2 and G0-3. Each step catches errors per market and writes them into its table row, so
 * one failing market does not stop the others.
 */
using System.Globalization;
using System.Text;
using GalvaRia.Business.Paths;
using GalvaRia.Business.SecurityRequests;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.Arbitrage;

/// <summary>
/// 标准套利行情链路 Gate 0 实测探针。
/// 目的：在改造决策前，用真实终端先回答四个问题 ——
///        1. 五个套利板块（ZSTL/DSTL/GQTL/SHTL/SNETL）在服务端到底有没有合约；
///        2. 这些合约能否命中既有的实时行情请求入口，是否已带 rise_amount/rise_percentage；
///        3. 能否命中订阅/取消订阅入口并收到推送；
///        4. market.ini 接口在套利市场码上的真实反应。
///    不开界面，只写日志和报告文件，方便无人值守抓取。默认不挂载。
/// </summary>
public static class ArbitrageQuoteGateProbe
{
    /// <summary>
    /// When Block is null, G0-1 falls back to requesting the market list by MarketCode. MarketCode
    /// is also the dictionary key between steps and the market that G0-4 parses.
    /// </summary>
    private sealed record ArbitrageProbeTarget(string DisplayName, string MarketCode, Block Block);

    /// <summary>
    /// Only the value "1", or "true" in any letter case, enables the probe; an unset variable
    /// leaves it off.
    /// </summary>
    private const string EnableEnvironmentVariable = "GALVARIA_ARBITRAGE_GATE0";

    /// <summary>
    /// The array order sets the row order in every report table. Market codes should be distinct,
    /// because G0-1 stores results by MarketCode and a repeated code would overwrite the earlier
    /// list.
    /// </summary>
    private static readonly ArbitrageProbeTarget[] ProbeTargets =
    [
        new ArbitrageProbeTarget("郑商套利", "UZFM", Blocks.ZSTL),
        new ArbitrageProbeTarget("大商套利", "UDFM", Blocks.DSTL),
        new ArbitrageProbeTarget("广期套利", "UGAM", Blocks.GQTL),
        new ArbitrageProbeTarget("上期套利", "USAM", Blocks.SHTL),
        new ArbitrageProbeTarget("上能套利", "UNAM", Blocks.SNETL),
    ];

    /// <summary>
    /// G0-3 waits this long for each market that has samples, one market after another, so five
    /// populated markets take about 150 seconds.
    /// </summary>
    private static readonly TimeSpan PushObserveWindow = TimeSpan.FromSeconds(30);

    /// <summary>抽样合约数：每个套利市场最多拿这么多条做 G0-2/G0-3。</summary>
    private const int SampleSecurityCount = 10;

    /// <summary>
    /// Built once during type initialization and reused by both the G0-2 request and the G0-3
    /// subscription, so the two steps ask for the same fields.
    /// </summary>
    private static readonly List<QuoteField> ProbeFields = CreateProbeFields();
    private static readonly TimeSpan ReadinessPollInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// With the 5-second interval this allows about 36 × 5 = 180 seconds of waiting, plus request
    /// time, before the readiness wait gives up.
    /// </summary>
    private const int MaxReadinessAttempts = 36;

    /// <summary>
    /// Flag is 0 until the first start and 1 afterwards; it is never reset.
    /// </summary>
    private static int _started;

    public static void StartIfRequested()
    {
        if (!IsEnabled()) return;
        // Exchange returns the previous value, so only the first caller sees 0 and proceeds. Later
        // calls return even after the earlier run has finished.
        if (Interlocked.Exchange(ref _started, 1) != 0) return;

        LogHelper.Quote.LogInfo("ArbitrageQuoteGateProbe: 已挂载，等待行情链路就绪后执行 Gate 0 实测。");
        // The task is not awaited; RunAsync handles its own exceptions and always attempts to
        // write the report.
        _ = Task.Run(RunAsync);
    }

    private static bool IsEnabled()
    {
        var value = Environment.GetEnvironmentVariable(EnableEnvironmentVariable);
        return string.Equals(value, "1", StringComparison.Ordinal)
               || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 轮询用「大商所期货板块」探测行情链路是否就绪。
    /// 判「是否空」必须先确认**对照组**（大商所期货板块）有数据，否则「套利 0 条」无法分辨是市场无数据还是链路没就绪。
    /// </summary>
    private static async Task<int> WaitForQuoteReadyAsync()
    {
        for (var attempt = 1; attempt <= MaxReadinessAttempts; attempt++)
        {
            try
            {
                var reply = await BlockSecurityRequestManager
                    .GetSortSecuritiesByBlockid(
                        Blocks.da_shang_futures,
                        new SortArgs(0, 0, SortOrder.None, QuoteFields.full_code))
                    .ConfigureAwait(false);
                // A null reply or a null security list counts as zero, which leads to another
                // attempt.
                var count = reply?.securities?.Count ?? 0;
                if (count > 0)
                {
                    LogHelper.Quote.LogInfo($"ArbitrageQuoteGateProbe: 行情就绪（大商所期货 {count} 条，第 {attempt} 次探测）。");
                    return count;
                }
            }
            catch (Exception ex)
            {
                // A failed attempt is only logged, and the loop still waits and retries until the
                // attempts run out.
                LogHelper.Quote.LogInfo($"ArbitrageQuoteGateProbe: 第 {attempt} 次就绪探测失败，ex={ex.Message}");
            }

            // The delay runs after both empty results and exceptions; a successful attempt returns
            // before it.
            await Task.Delay(ReadinessPollInterval).ConfigureAwait(false);
        }

        LogHelper.Quote.LogError("ArbitrageQuoteGateProbe: 等待行情就绪超时，仍继续执行实测并在报告中标注。");
        // Zero tells RunAsync that readiness was never confirmed, and RunAsync prints a warning
        // next to the control count.
        return 0;
    }

    private static async Task RunAsync()
    {
        var report = new StringBuilder();
        report.AppendLine("# 标准套利行情 Gate 0 实测报告");
        report.AppendLine();
        // Uses local machine time.
        report.AppendLine($"- 生成时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        report.AppendLine($"- 取样条数：{SampleSecurityCount}；推送观察窗口：{PushObserveWindow.TotalSeconds:F0} 秒");
        report.AppendLine();

        try
        {
            // The steps run even after a readiness timeout, so the report is still produced and
            // only carries the warning.
            var controlGroupCount = await WaitForQuoteReadyAsync().ConfigureAwait(false);
            report.AppendLine($"- 对照组（大商所期货板块 `da_shang_futures`）合约数：{controlGroupCount}{(controlGroupCount == 0 ? "（**行情链路未就绪，下面的空结果不能当作服务端无数据的证据**）" : "（行情链路已就绪）")}");
            report.AppendLine();

            var quoteDataCore = ServiceLocator.GetService<IQuoteDataCore>();
            // G0-1 must run before G0-2 and G0-3, because they only sample from its per-market
            // lists. G0-4 works from ProbeTargets alone.
            var blockSecurities = await RunG01Async(quoteDataCore, report).ConfigureAwait(false);
            await RunG02Async(quoteDataCore, blockSecurities, report).ConfigureAwait(false);
            await RunG03Async(quoteDataCore, blockSecurities, report).ConfigureAwait(false);
            await RunG04Async(quoteDataCore, report).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            report.AppendLine();
            report.AppendLine($"## 探针异常终止：{ex}");
            LogHelper.Quote.LogError($"ArbitrageQuoteGateProbe Error: {ex}");
        }

        // Reached after both normal completion and the outer catch, so a partial report is still
        // saved.
        WriteReport(report.ToString());
    }

    /// <summary>G0-1：已登记套利板块的合约请求。</summary>
    private static async Task<Dictionary<string, List<Security>>> RunG01Async(
        IQuoteDataCore quoteDataCore, StringBuilder report)
    {
        report.AppendLine("## G0-1 套利板块合约请求");
        report.AppendLine();
        report.AppendLine("| 板块 | 市场 | 请求入口 | 合约数 | 样本 |");
        report.AppendLine("|---|---|---|---|---|");

        var result = new Dictionary<string, List<Security>>(StringComparer.Ordinal);

        foreach (var target in ProbeTargets)
        {
            // The label records which request path this row used, matching the branch below.
            var entry = target.Block != null ? "BlockSecurityRequestManager" : "RequestMarketSecurityListV2";
            // Stays empty if the request throws, so the market still gets a dictionary entry with
            // zero contracts.
            List<Security> securities = [];
            string sample;

            try
            {
                ISortedCollectionData? reply;
                if (target.Block != null)
                {
                    reply = await BlockSecurityRequestManager
                        .GetSortSecuritiesByBlockid(
                            target.Block,
                            new SortArgs(0, 0, SortOrder.None, QuoteFields.full_code))
                        .ConfigureAwait(false);
                }
                else
                {
                    reply = await quoteDataCore
                        .RequestMarketSecurityListV2(Market.Parse(target.MarketCode), 0, 0, QuoteFields.full_code, SortOrder.None)
                        .ConfigureAwait(false);
                }

                securities = reply?.securities ?? [];
                // Shows at most the first three contracts as market:code. For example, 25
                // contracts produce a count of 25 and three sample entries.
                sample = securities.Count > 0
                    ? string.Join("、", securities.Take(3).Select(s => $"{s.Market}:{s.Code}"))
                    : "—";
            }
            catch (Exception ex)
            {
                sample = $"异常：{ex.GetType().Name} {ex.Message}";
                LogHelper.Quote.LogError($"ArbitrageQuoteGateProbe G0-1 Error: target={target.DisplayName}, ex={ex}");
            }

            // Indexer assignment keeps the last list if a market code repeats.
            result[target.MarketCode] = securities;
            report.AppendLine($"| {target.DisplayName} | {target.MarketCode} | {entry} | {securities.Count} | {sample} |");
        }

        report.AppendLine();
        return result;
    }

    /// <summary>G0-2：实时行情字段请求。</summary>
    private static async Task RunG02Async(
        IQuoteDataCore quoteDataCore, Dictionary<string, List<Security>> blockSecurities, StringBuilder report)
    {
        report.AppendLine("## G0-2 实时行情请求");
        report.AppendLine();

        foreach (var target in ProbeTargets)
        {
            // Returns up to SampleSecurityCount contracts; an empty list means G0-1 found none or
            // failed.
            var samples = TakeSamples(blockSecurities, target.MarketCode);
            report.AppendLine($"### {target.DisplayName}（{target.MarketCode}）");
            report.AppendLine();

            if (samples.Count == 0)
            {
                report.AppendLine("G0-1 无合约，跳过。");
                report.AppendLine();
                continue;
            }

            try
            {
                var reply = await quoteDataCore
                    .RequestRealtimeV2(samples, ProbeFields)
                    .ConfigureAwait(false);
                var data = reply?.data;

                // A null or empty map is reported as an empty packet, which keeps it separate from
                // a partial hit.
                if (data == null || data.Count == 0)
                {
                    report.AppendLine("返回空包（data 为空）。");
                    report.AppendLine();
                    continue;
                }

                report.AppendLine("| 合约 | security_name | original_code | latest | prev_close | rise_amount | rise_percentage |");
                report.AppendLine("|---|---|---|---|---|---|---|");
                foreach (var security in samples)
                {
                    // Fields stays null when the reply has no entry for this contract, and
                    // Describe then marks the cell as absent.
                    data.TryGetValue(security, out var fields);
                    report.AppendLine(
                        $"| {security.Market}:{security.Code} " +
                        $"| {Describe(fields, QuoteFields.security_name)} " +
                        $"| {Describe(fields, QuoteFields.original_code)} " +
                        $"| {Describe(fields, QuoteFields.latest)} " +
                        $"| {Describe(fields, QuoteFields.prev_close)} " +
                        $"| {Describe(fields, QuoteFields.rise_amount)} " +
                        $"| {Describe(fields, QuoteFields.rise_percentage)} |");
                }

                // For example, 10 samples with 7 returned entries gives a hit of 7/10 and 3
                // absent. The hit figure uses data.Count, while the absent figure counts only
                // samples missing from the map.
                var absent = samples.Count(s => !data.ContainsKey(s));
                report.AppendLine();
                report.AppendLine($"命中 {data.Count}/{samples.Count}，缺席 {absent} 条。");
            }
            catch (Exception ex)
            {
                report.AppendLine($"请求异常：{ex.GetType().Name} {ex.Message}");
                LogHelper.Quote.LogError($"ArbitrageQuoteGateProbe G0-2 Error: market={target.MarketCode}, ex={ex}");
            }

            // A closing blank line follows each market, including after a request error.
            report.AppendLine();
        }
    }

    /// <summary>G0-3：订阅/取消订阅入口与推送接收。</summary>
    private static async Task RunG03Async(
        IQuoteDataCore quoteDataCore, Dictionary<string, List<Security>> blockSecurities, StringBuilder report)
    {
        report.AppendLine("## G0-3 行情推送订阅");
        report.AppendLine();
        report.AppendLine("| 板块 | 市场 | 订阅合约数 | 观察窗口内推送次数 |");
        report.AppendLine("|---|---|---|---|");

        foreach (var target in ProbeTargets)
        {
            var samples = TakeSamples(blockSecurities, target.MarketCode);
            if (samples.Count == 0)
            {
                report.AppendLine($"| {target.DisplayName} | {target.MarketCode} | 0 | G0-1 无合约，跳过 |");
                continue;
            }

            var pushCount = 0;
            // Starts empty so the finally block can iterate safely when SubscribeRealtimeV2
            // throws.
            var jobs = new List<IPushJob<IRealTimePushData>>();

            try
            {
                // ToList materializes the jobs once, so the same job objects get the handlers and
                // are stopped later.
                jobs = quoteDataCore.SubscribeRealtimeV2(samples, ProbeFields).ToList();
                foreach (var job in jobs)
                {
                    job.Pushed += (_, _) =>
                    {
                        // Pushes may arrive on other threads while this method waits, so the
                        // increment is atomic.
                        Interlocked.Increment(ref pushCount);
                    };
                }

                await Task.Delay(PushObserveWindow).ConfigureAwait(false);
                // Only pushes counted before this read appear in the report; a push that arrives
                // between the read and Stop is not reported.
                report.AppendLine($"| {target.DisplayName} | {target.MarketCode} | {samples.Count} | {Volatile.Read(ref pushCount)} |");
            }
            catch (Exception ex)
            {
                report.AppendLine($"| {target.DisplayName} | {target.MarketCode} | {samples.Count} | 异常：{ex.GetType().Name} {ex.Message} |");
                LogHelper.Quote.LogError($"ArbitrageQuoteGateProbe G0-3 Error: market={target.MarketCode}, ex={ex}");
            }
            finally
            {
                // Every job created for this market is stopped before the next market subscribes,
                // including after an exception.
                foreach (var job in jobs)
                {
                    job.Stop();
                }
            }
        }

        report.AppendLine();
    }

    /// <summary>G0-4：market.ini 精度请求。</summary>
    private static async Task RunG04Async(IQuoteDataCore quoteDataCore, StringBuilder report)
    {
        report.AppendLine("## G0-4 market.ini 精度请求");
        report.AppendLine();
        report.AppendLine("| 市场 | 内容长度 | 首 200 字符 |");
        report.AppendLine("|---|---|---|");

        foreach (var target in ProbeTargets)
        {
            try
            {
                var iniInfo = await quoteDataCore
                    .RequestMarketIniFileV2(Market.Parse(target.MarketCode), 0)
                    .ConfigureAwait(false);
                // A null reply becomes an empty string, which reports length 0 and a dash.
                var content = iniInfo?.AsString() ?? string.Empty;
                // Keeps at most 200 characters. Line breaks become spaces and pipes become slashes
                // so the text fits in one Markdown table cell; a 350-character file shows only its
                // first 200.
                var head = content.Length == 0
                    ? "—"
                    : content[..Math.Min(200, content.Length)].Replace("\r", " ").Replace("\n", " ").Replace("|", "/");
                report.AppendLine($"| {target.MarketCode} | {content.Length} | {head} |");
            }
            catch (Exception ex)
            {
                report.AppendLine($"| {target.MarketCode} | — | 异常：{ex.GetType().Name} {ex.Message} |");
                LogHelper.Quote.LogError($"ArbitrageQuoteGateProbe G0-4 Error: market={target.MarketCode}, ex={ex}");
            }
        }

        report.AppendLine();
    }

    private static List<Security> TakeSamples(
        Dictionary<string, List<Security>> blockSecurities, string marketCode)
    {
        // An unknown market yields an empty list, and callers treat that as "no contracts, skip".
        if (!blockSecurities.TryGetValue(marketCode, out var securities))
        {
            return [];
        }

        // Take copes with short lists: 4 contracts give 4 samples and 25 give 10.
        return securities.Take(SampleSecurityCount).ToList();
    }

    /// <summary>
    /// Separate markers tell apart three cases: the contract is missing from the reply, the field
    /// is missing, or the field is present but null. Other values are formatted with the invariant
    /// culture.
    /// </summary>
    private static string Describe(Dictionary<QuoteField, object>? fields, QuoteField field)
    {
        if (fields == null) return "缺席";
        if (!fields.TryGetValue(field, out var value)) return "无字段";
        if (value == null) return "null";
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>字段尽量全收集：security_name / original_code / full_code / latest / prev_close + 涨跌幅模式字段。</summary>
    private static List<QuoteField> CreateProbeFields()
    {
        List<QuoteField> fields =
        [
            QuoteFields.security_name,
            QuoteFields.original_code,
            QuoteFields.full_code,
            QuoteFields.latest,
            QuoteFields.prev_close,
        ];
        // The resolver adds its rise/fall mode fields through the list's Add method, after the
        // five fixed fields.
        RiseFallReferenceResolver.AppendRiseFallModeDisplayFields(fields.Add);
        return fields;
    }

    private static void WriteReport(string content)
    {
        try
        {
            // Fixed file name in the log directory, so each run replaces the previous report.
            var path = Path.Combine(AppPaths.LogDir, "arbitrage-gate0-report.md");
            File.WriteAllText(path, content, Encoding.UTF8);
            LogHelper.Quote.LogInfo($"ArbitrageQuoteGateProbe: Gate 0 实测完成，报告已写入 {path}。");
        }
        catch (Exception ex)
        {
            // If the write fails, the whole report body goes into the error log so its content is
            // not lost.
            LogHelper.Quote.LogError($"ArbitrageQuoteGateProbe: 报告写盘失败，ex={ex}，正文如下：\n{content}");
        }
    }
}
