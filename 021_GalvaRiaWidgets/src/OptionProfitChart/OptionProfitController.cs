/*
 * Builds and publishes the expiry profit-and-loss curve of one option leg (bought or sold, call or
 * put) against the underlying's price. Start checks the contract, resolves the underlying, takes
 * one realtime reply for each and condenses them into an OptionProfitLegModel, then subscribes to
 * pushes for both. Push handlers change premium or underlying price in that shared model and post
 * TryPublishSnapshot to the UI thread, which samples the profit function over a price range, adds
 * markers and raises SnapshotChanged. A version counter, bumped by setting Security, by Stop and
 * by each Start, lets an older Start stop after any await once a newer session has begun. Setting
 * Security only resets and shows a loading state, so Start must be called afterwards to load data.
 */
using System.Globalization;
using Avalonia.Threading;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Options;
using GalvaRia.Business.SecurityRequests;
using GalvaRia.CompositeControl.Plotting;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets.OptionProfitChart;

/// <summary>
/// 单腿期权收益控制器：
/// 1. 管理期权合约的实时报价订阅，在收到推送时重算标的价覆盖范围与收益序列；
/// 2. 将计算结果聚合为 <see cref="OptionProfitSnapshot"/> 推送给外层 UI 绘图与填充信息表。
/// </summary>
internal sealed class OptionProfitController : IDisposable
{
    /// <summary>
    /// Keys under which the two push jobs are registered in the feed scope, one for the option
    /// stream and one for the underlying stream.
    /// </summary>
    private const string OptionRealtimeFeedKey = "option-profit:option:realtime";
    private const string UnderlyingRealtimeFeedKey = "option-profit:underlying:realtime";
    /// <summary>
    /// Caps the curve size: ResolveSampleStep widens the step to stay near this count, and the
    /// sampling loop breaks once it holds MaxSampleCount + 3 points, before the closing xMax point
    /// is added.
    /// </summary>
    private const int MaxSampleCount = 800;

    /// <summary>
    /// Used for both the one-off request and the subscription; latest, pre_settlement, close and
    /// prev_close are price fallbacks in that order, and the rest feed side, name, dates and the
    /// info texts.
    /// </summary>
    private static readonly List<QuoteField> OptionFields =
    [
        QuoteFields.full_code,
        QuoteFields.security_name,
        QuoteFields.latest,
        QuoteFields.pre_settlement,
        QuoteFields.close,
        QuoteFields.prev_close,
        QuoteFields.option_callput_flag,
        QuoteFields.option_exercise_price,
        QuoteFields.option_expire_day,
        QuoteFields.option_exercise_day,
        QuoteFields.option_left_day,
        QuoteFields.inner_value,
        QuoteFields.time_value,
        QuoteFields.implied_volatility,
        QuoteFields.theory_price,
    ];

    /// <summary>
    /// latest drives the underlying marker and intrinsic-value fallback; upperlim and lowerlim
    /// bound the chart's price range.
    /// </summary>
    private static readonly List<QuoteField> UnderlyingFields =
    [
        QuoteFields.full_code,
        QuoteFields.latest,
        QuoteFields.upperlim,
        QuoteFields.lowerlim,
    ];

    /// <summary>
    /// Resolved once from the service locator when the controller is created.
    /// </summary>
    private readonly IQuoteDataCore _quoteCore = ServiceLocator.GetService<IQuoteDataCore>();
    private readonly WidgetFeedScope _feedScope;

    /// <summary>
    /// BadSecurity acts as the "nothing selected" value that Start turns into a prompt snapshot.
    /// </summary>
    private Security _security = Security.BadSecurity;
    private Security _underlyingSecurity = Security.BadSecurity;
    private OptionProfitMode _mode = OptionProfitMode.Buy;
    /// <summary>
    /// Null until a Start completes with enough data; the push handlers and TryPublishSnapshot all
    /// check it before use.
    /// </summary>
    private OptionProfitLegModel? _model;
    /// <summary>
    /// Incremented by every new session, Stop and reset; Start compares its captured copy with this
    /// after each await.
    /// </summary>
    private int _requestVersion;

    public event Action<OptionProfitSnapshot>? SnapshotChanged;

    public OptionProfitController()
    {
        _feedScope = new WidgetFeedScope(this);
    }

    /// <summary>绑定要分析的期权合约，只有与上次不同时才重置会话。</summary>
    public Security Security
    {
        get => _security;
        set
        {
            // Assigning the same contract again keeps the running subscriptions and model
            // untouched.
            if (value == _security)
            {
                return;
            }

            _security = value;
            // Bumps the version, drops the model and stops pushes, so an in-flight Start gives up
            // at its next version check.
            ResetSessionState();
            PublishEmptySnapshot("加载中...");
        }
    }

    public OptionProfitMode Mode
    {
        get => _mode;
        set
        {
            if (_mode == value)
            {
                return;
            }

            _mode = value;
            // IsBuy is the only side-dependent value in the model; premium, break-even and range
            // do not depend on buy or sell, so flipping it and republishing is enough.
            if (_model is not null)
            {
                _model.IsBuy = value == OptionProfitMode.Buy;
            }

            // With no model yet this publishes the "waiting for data" empty snapshot instead of a
            // curve.
            TryPublishSnapshot();
        }
    }

    /// <summary>
    /// 拉取合约静态信息与当前报价，构造计算上下文，然后订阅实时行情。
    /// 使用版本号保证并发 await 之后的残留分支不会覆盖掉新的合约会话。
    /// </summary>
    public async void Start()
    {
        // Stays 0 when Start fails before taking a version, which the catch block uses to tell
        // early failures from superseded ones.
        var version = 0;
        try
        {
            if (Security.IsNullOrBad(_security))
            {
                PublishEmptySnapshot("请选择期权合约");
                return;
            }

            if (!_security.Market.IsOption())
            {
                PublishEmptySnapshot("当前合约不支持此图表");
                return;
            }

            // Taken only after the cheap checks, so invalid contracts never bump the version.
            version = ++_requestVersion;
            var codeModel = CodeDBManager.GetCodeModel(_security.Code.ToString(), _security.Market);
            // A positive strike is required because every profit, break-even and range value is
            // derived from it.
            if (codeModel is null || codeModel.ExecutePrice <= 0)
            {
                LogHelper.Quote.LogWarn($"[OptionProfit] 静态合约信息不足，security={_security}, hasCodeModel={codeModel is not null}, executePrice={codeModel?.ExecutePrice}");
                PublishEmptySnapshot("非期权合约或合约信息不足");
                return;
            }

            // Old pushes stop before the first await so they cannot update a model while the new
            // one is being built.
            StopSubscriptions();
            // May yield BadSecurity; then the underlying request and subscription are skipped and
            // its latest price and limits stay NaN.
            var underlyingSecurity = await ResolveUnderlyingAsync(codeModel, _security);
            // Each await below is followed by this check; a mismatch means Security, Stop or
            // another Start moved on, and this call must not touch shared state.
            if (version != _requestVersion)
            {
                return;
            }

            _underlyingSecurity = underlyingSecurity;

            var optionReply = await _quoteCore.RequestRealtimeV2(_security, OptionFields);
            if (version != _requestVersion)
            {
                return;
            }

            var optionSecurityData = optionReply.data;
            if (!optionSecurityData.TryGetValue(_security, out var optionFields))
            {
                LogHelper.Quote.LogWarn($"[OptionProfit] 实时行情回包未包含期权合约，security={_security}");
                PublishEmptySnapshot("等待行情数据...");
                return;
            }

            // Empty default so that a missing underlying reply makes every underlying lookup
            // return NaN rather than fail.
            var underlyingFields = new Dictionary<QuoteField, object?>();
            if (!Security.IsNullOrBad(_underlyingSecurity))
            {
                var underlyingReply = await _quoteCore.RequestRealtimeV2(_underlyingSecurity, UnderlyingFields);
                if (version != _requestVersion)
                {
                    return;
                }

                if (underlyingReply.data.TryGetValue(_underlyingSecurity, out var underlyingData))
                {
                    underlyingFields = underlyingData;
                }
                else
                {
                    LogHelper.Quote.LogWarn($"[OptionProfit] 实时行情回包未包含标的合约，option={_security}, underlying={_underlyingSecurity}");
                }
            }

            // Returns null when no positive premium price or no price step/multiplier can be
            // found.
            var model = await BuildModelAsync(codeModel, optionFields, underlyingFields);
            if (version != _requestVersion)
            {
                return;
            }

            _model = model;
            if (_model is null)
            {
                PublishEmptySnapshot("期权收益图数据不足");
                return;
            }

            // Subscriptions start only once a model exists; if the version no longer matches, the
            // job is stopped instead of registered so it is not left running.
            var optionPushJob = _quoteCore.SubscribeRealtimeV2(_security, OptionFields);
            if (version != _requestVersion)
            {
                optionPushJob.Stop();
                return;
            }

            _feedScope.TryRegisterPushJob<IRealTimePushData>(OptionRealtimeFeedKey, _security, optionPushJob, OnOptionPushed);
            if (!Security.IsNullOrBad(_underlyingSecurity))
            {
                var underlyingPushJob = _quoteCore.SubscribeRealtimeV2(_underlyingSecurity, UnderlyingFields);
                if (version != _requestVersion)
                {
                    underlyingPushJob.Stop();
                    return;
                }

                _feedScope.TryRegisterPushJob<IRealTimePushData>(UnderlyingRealtimeFeedKey, _underlyingSecurity, underlyingPushJob, OnUnderlyingPushed);
            }

            LogHelper.Quote.LogInfo($"[OptionProfit] 初始化完成，mode={_mode}, option={_security}, underlying={_underlyingSecurity}, strike={_model.ExecutePrice}, optionPrice={_model.OptionPrice}, royalty={_model.Royalty}, priceStep={_model.PriceStep}, stepProfit={_model.StepProfit}");
            // First curve is published only after both subscriptions are in place.
            TryPublishSnapshot();
        }
        catch (Exception ex)
        {
            // Errors from superseded sessions or after the contract was cleared are swallowed so
            // they cannot overwrite the newer session's display.
            if ((version != 0 && version != _requestVersion) || Security.IsNullOrBad(_security))
            {
                return;
            }

            LogHelper.Quote.LogError($"[OptionProfit] 订阅失败 {_security}: {ex}");
            PublishEmptySnapshot("数据加载失败");
        }
    }

    public void Stop()
    {
        // Bumping the version makes any pending Start abandon its work; the model is kept, so a
        // later Mode change still republishes from it.
        _requestVersion++;
        StopSubscriptions();
    }

    public void Dispose()
    {
        // Stops first so no push job remains active when the feed scope is disposed.
        Stop();
        _feedScope.Dispose();
    }

    /// <summary>把期权/标的行情字段、静态合约信息整合成一个收益计算模型，所有派生字段在此一次性算好以便推送时只做乘法。</summary>
    private async Task<OptionProfitLegModel?> BuildModelAsync(
        CodeModel codeModel,
        Dictionary<QuoteField, object?> optionFields,
        Dictionary<QuoteField, object?> underlyingFields)
    {
        // Same price fallback chain as OnOptionPushed; zero or missing prices move on to the next
        // field.
        var optionPrice = ExtractFirstPositive(optionFields,
            QuoteFields.latest,
            QuoteFields.pre_settlement,
            QuoteFields.close,
            QuoteFields.prev_close);
        if (double.IsNaN(optionPrice))
        {
            LogHelper.Quote.LogWarn($"[OptionProfit] 权利金字段为空，security={_security}, fields={optionFields.Count}");
            return null;
        }

        // Market-based rules are tried first; only when they fail is the trade order code fetched
        // and looked up as a futures variety.
        if (!TryResolveTradingParameters(_security, _underlyingSecurity, out var priceStep, out var stepProfit))
        {
            var orderCode = await TradeOrderCodeHelper.GetOrderCodeAsync(_security);
            if (!TryResolveTradingParametersByOrderCode(orderCode, out priceStep, out stepProfit))
            {
                LogHelper.Quote.LogWarn($"[OptionProfit] 无法解析合约乘数或最小变动价位，security={_security}, underlying={_underlyingSecurity}, orderCode={orderCode}");
                return null;
            }
        }

        // Decimal places come from the price step, e.g. 0.001 gives 3, and are used for all
        // rounding and formatting of this leg.
        var digit = ResolveDigit(priceStep, _underlyingSecurity);
        // Premium per contract, e.g. price 0.0520 with multiplier 10000 gives 520.
        var royalty = optionPrice * stepProfit;
        var targetLatest = ExtractFirstPositive(underlyingFields, QuoteFields.latest);
        var targetLowerLimit = ExtractFirstPositive(underlyingFields, QuoteFields.lowerlim);
        var targetUpperLimit = ExtractFirstPositive(underlyingFields, QuoteFields.upperlim);
        var isCall = ResolveOptionSide(codeModel, optionFields) == OptionSide.Call;
        // royalty / stepProfit equals the option price, so a call with strike 3.000 and price
        // 0.052 breaks even at 3.052 and a put at 2.948.
        var balancePrice = isCall
            ? codeModel.ExecutePrice + royalty / stepProfit
            : codeModel.ExecutePrice - royalty / stepProfit;

        return new OptionProfitLegModel
        {
            OptionSecurity = _security,
            TargetSecurity = _underlyingSecurity,
            OptionName = ResolveOptionName(codeModel, optionFields),
            IsBuy = _mode == OptionProfitMode.Buy,
            IsCall = isCall,
            ExecutePrice = codeModel.ExecutePrice,
            OptionPrice = optionPrice,
            Royalty = royalty,
            PriceStep = priceStep,
            StepProfit = stepProfit,
            Digit = digit,
            BalancePrice = Math.Round(balancePrice, digit),
            TargetLatest = targetLatest,
            TargetLowerLimit = targetLowerLimit,
            TargetUpperLimit = targetUpperLimit,
            ExpiryDateText = ResolveDateText(codeModel, optionFields),
            RemainingDaysText = ResolveRemainingDaysText(codeModel, optionFields),
            IntrinsicValueText = ResolvePriceText(optionFields, QuoteFields.inner_value, digit,
                () => CalcIntrinsicValue(codeModel.ExecutePrice, targetLatest, isCall)),
            TimeValueText = ResolvePriceText(optionFields, QuoteFields.time_value, digit,
                () => optionPrice - CalcIntrinsicValue(codeModel.ExecutePrice, targetLatest, isCall)),
            ImpliedVolatilityText = ResolveVolatilityText(optionFields),
            TheoreticalPriceText = ResolvePriceText(optionFields, QuoteFields.theory_price, digit),
        };
    }

    /// <summary>更新期权价与盈亏平衡点（权利金 = 最新价 × 乘数），然后投递到 UI 线程重算图表。</summary>
    private void OnOptionPushed(IPushJob<IRealTimePushData> job, IRealTimePushData pushData)
    {
        // Pushes before Start finishes, or after a reset, are ignored.
        if (_model is null)
        {
            return;
        }

        // Only the entry for the current option counts; a push carrying other securities leaves
        // the model unchanged.
        var optionData = pushData.FindDataBySecurity(_security);
        if (optionData is null || optionData.Count == 0)
        {
            return;
        }

        var optionPrice = ExtractFirstPositive(optionData,
            QuoteFields.latest,
            QuoteFields.pre_settlement,
            QuoteFields.close,
            QuoteFields.prev_close);
        if (double.IsNaN(optionPrice))
        {
            return;
        }

        // Mutates the shared model on the calling thread, repeating the premium and break-even
        // formulas from BuildModelAsync, then leaves publication to the UI thread.
        _model.OptionPrice = optionPrice;
        _model.Royalty = optionPrice * _model.StepProfit;
        _model.BalancePrice = Math.Round(_model.IsCall
            ? _model.ExecutePrice + _model.Royalty / _model.StepProfit
            : _model.ExecutePrice - _model.Royalty / _model.StepProfit, _model.Digit);

        // Posted rather than called so SnapshotChanged is raised on the UI thread.
        Dispatcher.UIThread.Post(TryPublishSnapshot);
    }

    /// <summary>仅更新标的价，用于重算横轴范围与盈亏平衡线。</summary>
    private void OnUnderlyingPushed(IPushJob<IRealTimePushData> job, IRealTimePushData pushData)
    {
        // Same guards as the option handler: no model, no matching entry or no positive price
        // means no update.
        if (_model is null)
        {
            return;
        }

        var underlyingData = pushData.FindDataBySecurity(_underlyingSecurity);
        if (underlyingData is null || underlyingData.Count == 0)
        {
            return;
        }

        var latest = ExtractFirstPositive(underlyingData, QuoteFields.latest);
        if (double.IsNaN(latest))
        {
            return;
        }

        // BuildRange does not read TargetLatest, so this moves the underlying marker and
        // UnderlyingPrice while the axis range stays set by limits, strike and break-even.
        _model.TargetLatest = latest;
        Dispatcher.UIThread.Post(TryPublishSnapshot);
    }

    private void TryPublishSnapshot()
    {
        // Also reached from the Mode setter before Start completes.
        if (_model is null)
        {
            PublishEmptySnapshot("等待行情数据...");
            return;
        }

        BuildRange(_model, out var xMin, out var xMax);
        var sampleStep = ResolveSampleStep(xMin, xMax, _model.PriceStep);
        var xValues = new List<double>();
        var yValues = new List<double>();
        // Each step is rounded to Digit so repeated additions of, say, 0.001 do not drift into
        // values like 2.7009999.
        for (var price = xMin; price < xMax; price = Math.Round(price + sampleStep, _model.Digit))
        {
            xValues.Add(price);
            yValues.Add(GetOptionProfit(_model, price));
            // Hard stop even if the step is too small for the range; with the xMax point below,
            // the curve holds at most 804 points.
            if (xValues.Count > MaxSampleCount + 2)
            {
                break;
            }
        }

        // Appends the right edge so the curve always reaches xMax, including when xMin is not
        // below xMax and the loop ran zero times.
        if (xValues.Count == 0 || xValues[^1] < xMax)
        {
            xValues.Add(xMax);
            yValues.Add(GetOptionProfit(_model, xMax));
        }

        var markers = BuildMarkers(_model, xMin, xMax);
        // Y 轴范围取 ±权利金 * 2
        var yMax = _model.Royalty * 2;
        // E.g. a premium of 520 gives a Y range of −1040 to 1040, regardless of side.
        var yMin = -_model.Royalty * 2;
        var snapshot = new OptionProfitSnapshot
        {
            Security = _security,
            Title = $"单腿期权：{_model.OptionName}",
            LatestText = FormatNumber(_model.OptionPrice, _model.Digit),
            ExpiryDateText = _model.ExpiryDateText,
            IntrinsicValueText = _model.IntrinsicValueText,
            ImpliedVolatilityText = _model.ImpliedVolatilityText,
            TheoreticalPriceText = _model.TheoreticalPriceText,
            TimeValueText = _model.TimeValueText,
            StrikePriceText = FormatNumber(_model.ExecutePrice, _model.Digit),
            RemainingDaysText = _model.RemainingDaysText,
            Side = _model.IsCall ? OptionSide.Call : OptionSide.Put,
            StrikePrice = _model.ExecutePrice,
            OptionPrice = _model.OptionPrice,
            Royalty = _model.Royalty,
            UnderlyingPrice = _model.TargetLatest,
            XValues = xValues.ToArray(),
            YValues = yValues.ToArray(),
            BreakEvenPrice = _model.BalancePrice,
            YMin = yMin,
            YMax = yMax,
            Markers = markers,
        };

        PublishSnapshot(snapshot);
    }

    /// <summary>
    /// 计算横轴范围：取平衡价 / 行权价 / 标的涨跌停价中的正值确定两端，
    /// 若某一端恰为平衡价或行权价，则向外扩展区间长度的 1/8 作为余量。
    /// </summary>
    private static void BuildRange(OptionProfitLegModel model, out double xMin, out double xMax)
    {
        // MinPositive and MaxPositive skip NaN limits, so without underlying data the range is
        // spanned by strike and break-even only.
        var rawMin = MinPositive(model.BalancePrice, model.TargetLowerLimit, model.ExecutePrice);
        var rawMax = MaxPositive(model.BalancePrice, model.TargetUpperLimit, model.ExecutePrice);
        // Fallback of 60% to 140% of the strike, e.g. strike 3.000 gives 1.8 to 4.2.
        if (double.IsNaN(rawMin) || double.IsNaN(rawMax) || rawMax <= rawMin)
        {
            rawMin = model.ExecutePrice * 0.6;
            rawMax = model.ExecutePrice * 1.4;
        }

        // Padding applies to a side only when that side is bounded by break-even or strike,
        // keeping those points off the chart edge; limit-bounded sides stay as they are.
        var hasBreakEvenBoundary = NearlyEqual(rawMin, model.BalancePrice) || NearlyEqual(rawMin, model.ExecutePrice);
        var hasBreakEvenBoundaryOnRight = NearlyEqual(rawMax, model.BalancePrice) || NearlyEqual(rawMax, model.ExecutePrice);
        if (hasBreakEvenBoundary && hasBreakEvenBoundaryOnRight)
        {
            // E.g. strike 3.000 and break-even 3.052 with no limits: padding 0.0065 gives 2.9935
            // to 3.0585, snapped below to 2.993 and 3.059.
            var padding = (rawMax - rawMin) / 8;
            // Clamped at zero so padding never produces a negative price.
            rawMin = Math.Max(0, rawMin - padding);
            rawMax += padding;
        }
        else if (hasBreakEvenBoundary)
        {
            rawMin = Math.Max(0, rawMin - (rawMax - rawMin) / 8);
        }
        else if (hasBreakEvenBoundaryOnRight)
        {
            rawMax += (rawMax - rawMin) / 8;
        }

        // Snapped outward to whole price steps, then rounded to Digit to strip any residual noise.
        xMin = Math.Round(FloorToStep(rawMin, model.PriceStep), model.Digit);
        xMax = Math.Round(CeilingToStep(rawMax, model.PriceStep), model.Digit);
    }

    /// <summary>
    /// 依次标记盈亏平衡点、行权价与标的最新价，只标记落在横轴范围内的点。
    /// </summary>
    private static List<PlotMarker> BuildMarkers(OptionProfitLegModel model, double xMin, double xMax)
    {
        var markers = new List<PlotMarker>();
        // The break-even marker sits at profit 0 and draws a horizontal reference line; the other
        // markers take their Y from the profit function.
        if (IsInRange(model.BalancePrice, xMin, xMax))
        {
            markers.Add(new PlotMarker
            {
                X = model.BalancePrice,
                Y = 0,
                Color = "Brush.TextSecondary",
                ShowHorizontalLine = true,
            });
        }

        if (IsInRange(model.ExecutePrice, xMin, xMax))
        {
            markers.Add(new PlotMarker
            {
                X = model.ExecutePrice,
                Y = GetOptionProfit(model, model.ExecutePrice),
                Color = "Brush.StatusInfo100"
            });
        }

        // TargetLatest is NaN without underlying data, and IsInRange then skips this marker.
        if (IsInRange(model.TargetLatest, xMin, xMax))
        {
            markers.Add(new PlotMarker
            {
                X = model.TargetLatest,
                Y = GetOptionProfit(model, model.TargetLatest),
                Color = "Brush.DataAveLine"
            });
        }

        return markers;
    }

    /// <summary>
    /// 单腿期权到期收益公式：
    /// - 买 call：低于行权价只亏一次权利金；高于行权价扣权利金后再加上 (期末标的 - 行权价) * 乘数；
    /// - 买 put：低于行权价扣权利金后加上 (行权价 - 期末标的) * 乘数；高于行权价只亏一次权利金；
    /// - 卖 call / put 与买方对称，盈亏绝对值相同但方向相反；结果按 Digit 四舍五入。
    /// </summary>
    private static double GetOptionProfit(OptionProfitLegModel model, double futurePrice)
    {
        // Example for a bought call with strike 3.000, premium 520 and multiplier 10000: at 3.100
        // the profit is 0.1 × 10000 − 520 = 480, at 3.052 it is 0, and at or below 3.000 it is
        // −520.
        double profit;
        if (model.IsBuy && model.IsCall)
        {
            profit = futurePrice <= model.ExecutePrice
                ? -model.Royalty
                : (futurePrice - model.ExecutePrice) * 1 * model.StepProfit - model.Royalty;
        }
        else if (model.IsBuy && !model.IsCall)
        {
            profit = futurePrice <= model.ExecutePrice
                ? (model.ExecutePrice - futurePrice) * 1 * model.StepProfit - model.Royalty
                : -model.Royalty;
        }
        else if (!model.IsBuy && model.IsCall)
        {
            profit = futurePrice <= model.ExecutePrice
                ? model.Royalty
                : model.Royalty - (futurePrice - model.ExecutePrice) * 1 * model.StepProfit;
        }
        else
        {
            // Sold put example with the same numbers: at 2.900 the profit is 520 − 0.1 × 10000 =
            // −480, and above the strike it stays at +520.
            profit = futurePrice <= model.ExecutePrice
                ? model.Royalty - (model.ExecutePrice - futurePrice) * 1 * model.StepProfit
                : model.Royalty;
        }

        return Math.Round(profit, model.Digit);
    }

    private async Task<Security> ResolveUnderlyingAsync(CodeModel codeModel, Security optionSecurity)
    {
        // The option catalog is tried first; the static Subject code lookup is used only when it
        // gives nothing.
        var target = await OptionSecurityCatalog.GetTargetSecurityAsync(optionSecurity);
        if (!Security.IsNullOrBad(target))
        {
            return target;
        }

        var subject = codeModel.Subject;
        if (string.IsNullOrWhiteSpace(subject))
        {
            return Security.BadSecurity;
        }

        var underlyingModel = CodeDBManager.GetCodeModelByCode(subject);
        // An underlying is built only when its code model has a market code; otherwise BadSecurity
        // is returned.
        return underlyingModel is not null && !string.IsNullOrWhiteSpace(underlyingModel.MarketCode)
            ? new Security(underlyingModel.MarketCode, subject)
            : Security.BadSecurity;
    }

    /// <summary>
    /// 解析最小变动价位/合约乘数：
    /// 沪深交易所期权、标的为沪深基金时固定为 0.001 / 10000；
    /// 标的为沪深指数时固定为 0.01 / 100；
    /// 标的为国内期货时按其合约代码去 <see cref="VarietyManager"/> 查合约乘数。
    /// </summary>
    private static bool TryResolveTradingParameters(Security optionSecurity, Security targetSecurity,
        out double priceStep, out double stepProfit)
    {
        priceStep = 0;
        stepProfit = 0;

        // The option market rule takes precedence over any underlying-based rule, and the checks
        // below run in order until one matches.
        if (optionSecurity.Market == Markets.SHANGFOption || optionSecurity.Market == Markets.SHENFOption)
        {
            priceStep = 0.001d;
            stepProfit = 10000;
            return true;
        }

        if (!Security.IsNullOrBad(targetSecurity) &&
            (targetSecurity.Market == Markets.ShanghaiFund || targetSecurity.Market == Markets.ShenzhenFund))
        {
            priceStep = 0.001d;
            stepProfit = 10000;
            return true;
        }

        if (!Security.IsNullOrBad(targetSecurity) &&
            (targetSecurity.Market == Markets.ShanghaiIndex || targetSecurity.Market == Markets.ShenzhenIndex))
        {
            priceStep = 0.01d;
            stepProfit = 100;
            return true;
        }

        if (!Security.IsNullOrBad(targetSecurity) && targetSecurity.Market.IsOnlyChinaFutures())
        {
            // The underlying futures contract's InstrumentId serves as the order code for the
            // variety lookup.
            var orderCode = new Code_F(targetSecurity.Code.ToString(), targetSecurity.Market).InstrumentId;
            return TryResolveTradingParametersByOrderCode(orderCode, out priceStep, out stepProfit);
        }

        // False here makes BuildModelAsync retry using the option's trade order code.
        return false;
    }

    private static bool TryResolveTradingParametersByOrderCode(string orderCode, out double priceStep, out double stepProfit)
    {
        priceStep = 0;
        stepProfit = 0;
        if (string.IsNullOrWhiteSpace(orderCode))
        {
            return false;
        }

        // No exchange is given, so only the variety code derived from the order code selects the
        // VarietyManager entry.
        var code_F = new Code_F(orderCode, Exchange_F.NONE);
        var varietyCode = code_F.GetVarietyCode();
        if (!VarietyManager.VarietyInfos.TryGetValue(varietyCode, out var varietyInfo) ||
            varietyInfo.PriceStep <= 0)
        {
            return false;
        }

        priceStep = varietyInfo.PriceStep;
        // Multiplier is BidUnit × TradeUnit, e.g. 1 × 10 gives 10; a zero product fails the
        // lookup.
        stepProfit = varietyInfo.BidUnit * varietyInfo.TradeUnit;
        return stepProfit > 0;
    }

    /// <summary>优先依据期权报价字段判断涨/跌权，其次回退到静态合约信息。</summary>
    private static OptionSide ResolveOptionSide(CodeModel codeModel, Dictionary<QuoteField, object?> optionFields)
    {
        if (optionFields.TryGetValue(QuoteFields.option_callput_flag, out var sideValue))
        {
            var sideText = sideValue.ValueAsString();
            // Letters are matched case-insensitively; any value other than C, P, 1 or 2 falls back
            // to the static side.
            if (string.Equals(sideText, "C", StringComparison.OrdinalIgnoreCase) || sideText == "1")
            {
                return OptionSide.Call;
            }

            if (string.Equals(sideText, "P", StringComparison.OrdinalIgnoreCase) || sideText == "2")
            {
                return OptionSide.Put;
            }
        }

        return codeModel.OptionSide;
    }

    /// <summary>
    /// 以最小变动价位（<paramref name="priceStep"/>）的整数倍作为采样步长，使采样数不超过 <see cref="MaxSampleCount"/>；
    /// 价位无效时按区间均分，步长至少为 1。
    /// </summary>
    private static double ResolveSampleStep(double xMin, double xMax, double priceStep)
    {
        // Without a usable step the range is split evenly, but never finer than 1, so small ranges
        // may yield only the endpoints.
        if (priceStep <= 0 || xMax <= xMin)
        {
            return Math.Max(1, (xMax - xMin) / MaxSampleCount);
        }

        // E.g. 2.700 to 3.300 with step 0.001 gives about 601 samples, so multiplier 1; a range
        // 2.0 wide gives 2001, multiplier 3 and step 0.003.
        var sampleCount = (int)Math.Ceiling((xMax - xMin) / priceStep) + 1;
        var multiplier = Math.Max(1, (int)Math.Ceiling(sampleCount / (double)MaxSampleCount));
        return priceStep * multiplier;
    }

    private void ResetSessionState()
    {
        // Bumped before stopping subscriptions so a Start that resumes later sees it is stale.
        _requestVersion++;
        _model = null;
        StopSubscriptions();
    }

    private void StopSubscriptions()
    {
        _feedScope.StopAll();
    }

    private void PublishEmptySnapshot(string message = "")
    {
        // The empty snapshot carries only the contract and the status message for the UI to show.
        PublishSnapshot(OptionProfitSnapshot.Empty(_security, message));
    }

    private void PublishSnapshot(OptionProfitSnapshot snapshot)
    {
        // SnapshotChanged always fires on the UI thread: directly when already there, otherwise
        // via a posted callback.
        if (Dispatcher.UIThread.CheckAccess())
        {
            SnapshotChanged?.Invoke(snapshot);
            return;
        }

        Dispatcher.UIThread.Post(() => SnapshotChanged?.Invoke(snapshot));
    }

    private static string ResolveOptionName(CodeModel codeModel, Dictionary<QuoteField, object?> optionFields)
    {
        if (optionFields.TryGetValue(QuoteFields.security_name, out var name))
        {
            var value = name.ValueAsString();
            // "--" is treated as a missing name; the fallback prefers the static Name and then
            // DisplayCode.
            if (!string.IsNullOrWhiteSpace(value) && value != "--")
            {
                return value;
            }
        }

        return string.IsNullOrWhiteSpace(codeModel.Name) ? codeModel.DisplayCode : codeModel.Name;
    }

    private static string ResolveDateText(CodeModel codeModel, Dictionary<QuoteField, object?> optionFields)
    {
        // 行情字段的到期日优先，缺失时退回静态合约信息里配置的到期日。
        var text = ExtractString(optionFields, QuoteFields.option_expire_day, QuoteFields.option_exercise_day);
        // The static ExpiryDate is returned unchecked and may itself be empty.
        return !string.IsNullOrWhiteSpace(text) && text != "--"
            ? text
            : codeModel.ExpiryDate;
    }

    private static string ResolveRemainingDaysText(CodeModel codeModel, Dictionary<QuoteField, object?> optionFields)
    {
        // A zero or missing day count from quotes falls through to computing days from the expiry
        // date.
        var leftDay = ExtractFirstPositive(optionFields, QuoteFields.option_left_day);
        if (!double.IsNaN(leftDay))
        {
            return $"{(int)Math.Round(leftDay)}天";
        }

        // Only yyyyMMdd text parses; days count from today's local date and clamp at 0 for expired
        // contracts.
        if (DateTime.TryParseExact(ResolveDateText(codeModel, optionFields), "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var expiryDate))
        {
            var days = Math.Max(0, (expiryDate.Date - DateTime.Now.Date).Days);
            return $"{days}天";
        }

        return "--";
    }

    /// <summary>
    /// 解析某个数值字段，行情缺失时允许传入 fallback 计算函数（例如用本地重算的内在价值替代空字段）。
    /// </summary>
    private static string ResolvePriceText(Dictionary<QuoteField, object?> fields, QuoteField field, int digit,
        Func<double>? fallback = null)
    {
        // Zero counts as missing here, so a quoted intrinsic value of 0 is replaced by the
        // fallback's result.
        var value = ExtractFirstPositive(fields, field);
        if (double.IsNaN(value) && fallback is not null)
        {
            value = fallback();
        }

        return FormatNumber(value, digit);
    }

    private static string ResolveVolatilityText(Dictionary<QuoteField, object?> fields)
    {
        var value = ExtractFirstPositive(fields, QuoteFields.implied_volatility);
        if (double.IsNaN(value))
        {
            return "--";
        }

        // Values below 1 are read as fractions: 0.235 shows as 23.5%, while 23.5 shows unchanged
        // as 23.5%.
        if (value < 1)
        {
            value *= 100;
        }

        return $"{value.ToString("0.##", CultureInfo.InvariantCulture)}%";
    }

    private static double CalcIntrinsicValue(double strikePrice, double targetLatest, bool isCall)
    {
        // NaN propagates so callers show "--" when the underlying price is unknown.
        if (double.IsNaN(targetLatest))
        {
            return double.NaN;
        }

        // E.g. strike 3.000 and underlying 3.100 gives 0.1 for a call and 0 for a put.
        return isCall
            ? Math.Max(targetLatest - strikePrice, 0)
            : Math.Max(strikePrice - targetLatest, 0);
    }

    /// <summary>按候选顺序取第一个正数字段值（0 / NaN / 无穷都视为缺失）。</summary>
    private static double ExtractFirstPositive(Dictionary<QuoteField, object?> fields, params QuoteField[] candidateFields)
    {
        foreach (var field in candidateFields)
        {
            if (!fields.TryGetValue(field, out var value))
            {
                continue;
            }

            // Negative values are skipped along with zero, so the next candidate field is tried.
            var parsed = value.ValueAsDouble();
            if (parsed > 0 && !double.IsNaN(parsed) && !double.IsInfinity(parsed))
            {
                return parsed;
            }
        }

        return double.NaN;
    }

    private static string ExtractString(Dictionary<QuoteField, object?> fields, params QuoteField[] candidateFields)
    {
        foreach (var field in candidateFields)
        {
            if (!fields.TryGetValue(field, out var value))
            {
                continue;
            }

            // Empty or "--" values move on to the next candidate; with none left an empty string
            // is returned.
            var parsed = value.ValueAsString();
            if (!string.IsNullOrWhiteSpace(parsed) && parsed != "--")
            {
                return parsed;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// 根据最小变动价位反推小数位数（例如 0.0001 -> 4 位）：
    /// 取其字符串形式里 '.' 之后的位数。
    /// 无法解析时再按合约的 <see cref="CodeDecimalHelper.ResolveDisplayDigits"/> 回退展示位，最终兜底为 2。
    /// </summary>
    private static int ResolveDigit(double priceStep, Security security)
    {
        if (priceStep > 0)
        {
            // E.g. 0.001 prints as "0.001", the dot is at index 1 and the length is 5, giving 3
            // digits.
            var stepText = priceStep.ToString("G", CultureInfo.InvariantCulture);
            var dotIndex = stepText.IndexOf('.');
            if (dotIndex >= 0)
            {
                return stepText.Length - dotIndex - 1;
            }
        }

        // Reached for whole-number steps such as 1, which print without a dot.
        return Security.IsNullOrBad(security)
            ? 2
            : (int)CodeDecimalHelper.ResolveDisplayDigits(security);
    }

    private static string FormatNumber(double value, int digit)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return "--";
        }

        // Digits are clamped to 0–6 so format strings always stay valid.
        return value.ToString("F" + Math.Clamp(digit, 0, 6), CultureInfo.InvariantCulture);
    }

    private static double MinPositive(params double[] values)
    {
        // Sentinel start value; nonpositive and NaN inputs never replace it, so all-invalid input
        // returns NaN.
        var min = double.MaxValue;
        foreach (var value in values)
        {
            if (value > 0 && !double.IsNaN(value) && value < min)
            {
                min = value;
            }
        }

        return min == double.MaxValue ? double.NaN : min;
    }

    private static double MaxPositive(params double[] values)
    {
        var max = double.MinValue;
        foreach (var value in values)
        {
            if (value > 0 && !double.IsNaN(value) && value > max)
            {
                max = value;
            }
        }

        return max == double.MinValue ? double.NaN : max;
    }

    private static bool IsInRange(double value, double min, double max)
    {
        return !double.IsNaN(value) && value >= min && value <= max;
    }

    private static bool NearlyEqual(double left, double right)
    {
        // Absolute tolerance of 1e-7, enough for prices already rounded to at most a few decimals.
        return !double.IsNaN(left) && !double.IsNaN(right) && Math.Abs(left - right) < 0.0000001d;
    }

    /// <summary>向下对齐到最小价格变动的整数倍，避免横轴起点落在浮点噪声位置上。</summary>
    private static double FloorToStep(double value, double step)
    {
        if (step <= 0)
        {
            return value;
        }

        // Decimal division avoids binary error, e.g. 2.9935 / 0.001 floors to exactly 2993 and
        // yields 2.993.
        var decimalStep = (decimal)step;
        return (double)(Math.Floor((decimal)value / decimalStep) * decimalStep);
    }

    /// <summary>向上对齐到最小价格变动的整数倍，避免横轴终点落在浮点噪声位置上。</summary>
    private static double CeilingToStep(double value, double step)
    {
        if (step <= 0)
        {
            return value;
        }

        // Same decimal approach upward, e.g. 3.0585 / 0.001 ceils to 3059 and yields 3.059.
        var decimalStep = (decimal)step;
        return (double)(Math.Ceiling((decimal)value / decimalStep) * decimalStep);
    }

    /// <summary>
    /// Per-session state: init values stay fixed, while IsBuy, OptionPrice, Royalty, BalancePrice
    /// and TargetLatest are rewritten by the Mode setter and push handlers.
    /// </summary>
    private sealed class OptionProfitLegModel
    {
        /// <summary>买方为 true；切换买/卖模式时更新。</summary>
        public bool IsBuy { get; set; }
        public bool IsCall { get; init; }
        public Security OptionSecurity { get; init; } = Security.BadSecurity;
        public Security TargetSecurity { get; init; } = Security.BadSecurity;
        public string OptionName { get; init; } = string.Empty;
        public double ExecutePrice { get; init; }
        public double OptionPrice { get; set; }
        /// <summary>
        /// Premium per contract, always OptionPrice × StepProfit.
        /// </summary>
        public double Royalty { get; set; }
        public double PriceStep { get; init; }
        /// <summary>
        /// Contract multiplier converting a price difference into money per contract.
        /// </summary>
        public double StepProfit { get; init; }
        public int Digit { get; init; }
        public string ExpiryDateText { get; init; } = "--";
        public string RemainingDaysText { get; init; } = "--";
        public string IntrinsicValueText { get; init; } = "--";
        public string TimeValueText { get; init; } = "--";
        public string ImpliedVolatilityText { get; init; } = "--";
        public string TheoreticalPriceText { get; init; } = "--";
        public double BalancePrice { get; set; }
        public double TargetLatest { get; set; }
        /// <summary>
        /// NaN when the underlying reply lacked a positive limit; range building then ignores it.
        /// </summary>
        public double TargetLowerLimit { get; init; }
        public double TargetUpperLimit { get; init; }
    }
}
