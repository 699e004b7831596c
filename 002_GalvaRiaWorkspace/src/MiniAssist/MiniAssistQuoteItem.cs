/*
 * A bindable quote card for one security. The security, segment, key and code text are fixed at
 * construction. ApplyQuoteFields merges incoming fields into a dictionary that builds up across
 * calls. It then recomputes, in order, the name, price text, rise/fall texts and brushes, the
 * limit-price underline and the flash state. Display state is exposed as brush resource keys.
 * Computed properties such as RiseBadgeTextBrushKey, NightSessionText and HasLimitPriceUnderline
 * are announced from the setters they depend on. Flash tracking keeps the previous latest price
 * and bumps FlashRevision on every move, so listeners see a change even when the flash key
 * repeats.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Business.Formatting;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using System;
using System.Collections.Generic;

namespace GalvaRia.Workspace.MiniAssist;

public sealed class MiniAssistQuoteItem : ObservableObject
{
    private string _nameText;
    /// <summary>
    /// Accumulates every field ever received. Updates overwrite single keys and nothing is ever
    /// removed, so partial updates keep older values.
    /// </summary>
    private readonly Dictionary<QuoteField, object> _fields = new();
    private bool _hasRiseData;
    private bool _isNightSession;
    /// <summary>
    /// Increments once per detected price move.
    /// </summary>
    private int _flashRevision;
    /// <summary>
    /// NaN means no baseline price yet; the first valid price only sets it.
    /// </summary>
    private double _lastLatestValue = double.NaN;
    /// <summary>
    /// "--" stays until the first field update produces a formatted price.
    /// </summary>
    private string _priceText = "--";
    private string _priceBrushKey = "Brush.TextSecondary";
    private string _riseText = "--";
    private string _riseBrushKey = "Brush.TextSecondary";
    private string _riseAmountText = "--";
    private string _riseAmountBrushKey = "Brush.TextSecondary";
    private string _riseBackgroundBrushKey = "Brush.Transparent";
    private string _flashBrushKey = "Brush.SurfaceHover";
    private string _limitPriceUnderlineBrushKey = "Brush.Transparent";

    public MiniAssistQuoteItem(Security security, string nameText, MiniAssistSegment sourceSegment)
    {
        Security = security;
        SourceSegment = sourceSegment;
        // A blank name falls back to the contract code text.
        _nameText = string.IsNullOrWhiteSpace(nameText)
            ? security.Code.ToString()
            : nameText;
        CodeText = ResolveDisplayCode(security);
        // SecurityKey is the identity used for case-insensitive matching in the selection and
        // dedupe logic.
        SecurityKey = security.ToString();
    }

    public Security Security { get; }

    public MiniAssistSegment SourceSegment { get; }

    public string SecurityKey { get; }

    /// <summary>完整合约展示代码；期权走行情列表同款展示码，主力与套利合约保留交换所。</summary>
    public string CodeText { get; }

    /// <summary>
    /// Options use the option display code. China futures and arbitrage contracts use the code
    /// model's DisplayCode. Every path falls back to the raw contract code when the lookup is
    /// blank.
    /// </summary>
    private static string ResolveDisplayCode(Security security)
    {
        var contractCode = security.Code.ToString();
        if (security.Market.IsOption())
        {
            var optionDisplayCode = CodeDBManager.GetOptionDisplayCode(security);
            return string.IsNullOrWhiteSpace(optionDisplayCode) ? contractCode : optionDisplayCode;
        }

        if (security.Market.IsChinaFutures() || security.Market.IsArbitrageMarket())
        {
            var displayCode = CodeDBManager.GetCodeModel(contractCode, security.Market)?.DisplayCode;
            if (!string.IsNullOrWhiteSpace(displayCode))
            {
                return displayCode;
            }
        }

        return contractCode;
    }

    public string NameText
    {
        get => _nameText;
        private set => SetProperty(ref _nameText, value);
    }

    public string PriceText
    {
        get => _priceText;
        private set => SetProperty(ref _priceText, value);
    }

    public string PriceBrushKey
    {
        get => _priceBrushKey;
        private set => SetProperty(ref _priceBrushKey, value);
    }

    public string RiseText
    {
        get => _riseText;
        private set => SetProperty(ref _riseText, value);
    }

    public string RiseBrushKey
    {
        get => _riseBrushKey;
        private set => SetProperty(ref _riseBrushKey, value);
    }

    public string RiseAmountText
    {
        get => _riseAmountText;
        private set => SetProperty(ref _riseAmountText, value);
    }

    public string RiseAmountBrushKey
    {
        get => _riseAmountBrushKey;
        private set => SetProperty(ref _riseAmountBrushKey, value);
    }

    public string RiseBackgroundBrushKey
    {
        get => _riseBackgroundBrushKey;
        private set
        {
            // RiseBadgeTextBrushKey has no setter, so its change is raised here.
            // RefreshRiseFallDisplay assigns this after RiseBrushKey, from which the background is
            // derived.
            if (SetProperty(ref _riseBackgroundBrushKey, value))
            {
                OnPropertyChanged(nameof(RiseBadgeTextBrushKey));
            }
        }
    }

    public bool HasRiseData
    {
        get => _hasRiseData;
        private set
        {
            if (SetProperty(ref _hasRiseData, value))
            {
                OnPropertyChanged(nameof(RiseBadgeTextBrushKey));
            }
        }
    }

    /// <summary>
    /// 涨跌进度徽章文字始终使用白色；无涨跌数据时回退到行情文字色。
    /// </summary>
    public string RiseBadgeTextBrushKey => HasRiseData
        ? RiseBrushKey switch
        {
            "Brush.DataRise" => "Brush.White1",
            "Brush.DataFall" => "Brush.White1",
            _ => "Brush.DataUnchanged"
        }
        : _riseBrushKey;

    public string FlashBrushKey
    {
        get => _flashBrushKey;
        private set => SetProperty(ref _flashBrushKey, value);
    }

    public int FlashRevision
    {
        get => _flashRevision;
        private set => SetProperty(ref _flashRevision, value);
    }

    public bool IsNightSession
    {
        get => _isNightSession;
        private set
        {
            if (SetProperty(ref _isNightSession, value))
            {
                OnPropertyChanged(nameof(NightSessionText));
            }
        }
    }

    /// <summary>
    /// Empty outside the night session, so a bound label shows nothing.
    /// </summary>
    public string NightSessionText => IsNightSession ? "夜盘" : string.Empty;

    /// <summary>
    /// 期货专用：最新价触及涨停/跌停时，为现价文字添加红/绿下划线。
    /// Brush.Transparent 表示无下划线；非期货合约始终无下划线。
    /// </summary>
    public string LimitPriceUnderlineBrushKey
    {
        get => _limitPriceUnderlineBrushKey;
        private set
        {
            if (SetProperty(ref _limitPriceUnderlineBrushKey, value))
            {
                OnPropertyChanged(nameof(HasLimitPriceUnderline));
            }
        }
    }

    /// <summary>
    /// True for both limit-up and limit-down underlines.
    /// </summary>
    public bool HasLimitPriceUnderline => LimitPriceUnderlineBrushKey != "Brush.Transparent";
    /// <summary>
    /// NaN when no latest field has arrived yet.
    /// </summary>
    public double LatestValue => GetFieldValue(QuoteFields.latest);
    /// <summary>
    /// Recomputed on every read from the stored fields; RefreshRiseFallDisplay raises its change
    /// notification.
    /// </summary>
    public double DisplayReferenceValue => RiseFallReferenceResolver.GetDisplayReferencePrice(Security, _fields);

    public void ApplyQuoteFields(Dictionary<QuoteField, object> fields)
    {
        // Null or empty input changes nothing, including the flash baseline.
        if (fields is null || fields.Count == 0)
        {
            return;
        }

        foreach (var field in fields)
        {
            _fields[field.Key] = field.Value;
        }

        // PriceText must be set before RefreshRiseFallDisplay, because the price colour conversion
        // takes PriceText as input.
        NameText = ResolveName();
        PriceText = FieldTextConverter.Convert(Security, QuoteFields.latest, _fields, FieldValueFormat.market_precise);
        RefreshRiseFallDisplay();
        RefreshLimitPriceUnderline();
        // Flash runs last, after the merged latest value is in place.
        RefreshFlashState();
    }

    /// <summary>
    /// Public so colours can be recomputed from stored fields alone; it does nothing until at least
    /// one field has arrived.
    /// </summary>
    public void RefreshRiseFallDisplay()
    {
        if (_fields.Count == 0)
        {
            return;
        }

        PriceBrushKey = FieldColorKeyConverter.Convert(
            Security,
            QuoteFields.latest,
            _fields,
            FieldValueColor.rise_fall_by_preclose,
            PriceText);
        RiseText = FieldTextConverter.Convert(
            Security,
            QuoteFields.rise_percentage,
            _fields,
            FieldValueFormat.percentage);
        // HasRiseData must be set before ResolveRiseBackgroundBrushKey reads it below.
        HasRiseData = !FieldTextConverter.IsPlaceholderText(RiseText);
        RiseBrushKey = FieldColorKeyConverter.Convert(
            Security,
            QuoteFields.rise_percentage,
            _fields,
            FieldValueColor.rise_fall_by_zero,
            RiseText);
        RiseAmountText = FieldTextConverter.Convert(
            Security,
            QuoteFields.rise_amount,
            _fields,
            FieldValueFormat.precise);
        RiseAmountBrushKey = FieldColorKeyConverter.Convert(
            Security,
            QuoteFields.rise_amount,
            _fields,
            FieldValueColor.rise_fall_by_zero,
            RiseAmountText);
        // Derived from RiseBrushKey and HasRiseData, so it has to follow both.
        RiseBackgroundBrushKey = ResolveRiseBackgroundBrushKey();
        OnPropertyChanged(nameof(DisplayReferenceValue));
    }

    public void SetNightSession(bool isNightSession)
    {
        IsNightSession = isNightSession;
    }

    private string ResolveName()
    {
        // A non-placeholder security_name field wins. Otherwise the current name (from the
        // constructor or an earlier update) is kept.
        if (_fields.TryGetValue(QuoteFields.security_name, out var value))
        {
            var text = value.ValueAsString();
            if (!FieldTextConverter.IsPlaceholderText(text))
            {
                return text;
            }
        }
        return _nameText;
    }

    private string ResolveRiseBackgroundBrushKey()
    {
        if (!HasRiseData)
        {
            return "Brush.Transparent";
        }

        return RiseBrushKey switch
        {
            "Brush.DataRise" => "Brush.DataRise",
            "Brush.DataFall" => "Brush.DataFall",
            _ => "Brush.DataUnchanged10"
        };
    }

    /// <summary>
    /// 仅期货（中国期货/套利）有精确涨跌停价；比较前统一格式化为最小变动价位精度，
    /// 消除 double 浮点误差。严格比较三值相等，非涨跌专属的夜盘场景不会误报。
    /// </summary>
    private void RefreshLimitPriceUnderline()
    {
        // Latest and limit prices are compared as formatted display prices, so two doubles that
        // format to the same text count as equal. Whether a limit exists depends only on upperlim
        // or lowerlim being present and positive.
        var latest = LatestValue;
        var upper = GetFieldValue(QuoteFields.upperlim);
        var lower = GetFieldValue(QuoteFields.lowerlim);

        var latestText = FormatComparablePrice(latest);
        var upperText = FormatComparablePrice(upper);
        var lowerText = FormatComparablePrice(lower);

        var atLimitUp = IsValidPrice(latest) && IsValidPrice(upper)
            && string.Equals(latestText, upperText, StringComparison.Ordinal);
        var atLimitDown = IsValidPrice(latest) && IsValidPrice(lower)
            && string.Equals(latestText, lowerText, StringComparison.Ordinal);

        // If latest matches both limits, limit-up takes precedence.
        var brushKey = atLimitUp
            ? "Brush.DataRise"
            : atLimitDown
                ? "Brush.DataFall"
                : "Brush.Transparent";

        LimitPriceUnderlineBrushKey = brushKey;
    }

    private string FormatComparablePrice(double value)
    {
        if (!IsValidPrice(value))
        {
            // Invalid prices format to "--", but the IsValidPrice checks above keep two "--" texts
            // from matching.
            return "--";
        }

        return CodeDecimalHelper.FormatDisplayPrice(Security, value);
    }

    private static bool IsValidPrice(double value)
    {
        // Zero, negatives, NaN and infinities all count as no price.
        return double.IsFinite(value) && value > 0;
    }

    private double GetFieldValue(QuoteField field)
    {
        if (!_fields.TryGetValue(field, out var value))
        {
            // Missing fields read as NaN, which every caller treats as invalid.
            return double.NaN;
        }

        return value.ValueAsDouble();
    }

    /// <summary>
    /// For example, a first price of 100 only sets the baseline. Then 101 sets DataRise and bumps
    /// the revision. A repeat of 101 does nothing, and 100.5 sets DataFall and bumps it again.
    /// </summary>
    private void RefreshFlashState()
    {
        if (!_fields.TryGetValue(QuoteFields.latest, out var value))
        {
            return;
        }

        var latest = value.ValueAsDouble();
        // Non-positive or NaN prices neither flash nor move the baseline.
        if (double.IsNaN(latest) || latest <= 0)
        {
            return;
        }

        if (double.IsNaN(_lastLatestValue))
        {
            _lastLatestValue = latest;
            return;
        }

        // Only a difference below double.Epsilon, in effect an exact match, counts as unchanged.
        if (Math.Abs(latest - _lastLatestValue) < double.Epsilon)
        {
            return;
        }

        FlashBrushKey = latest > _lastLatestValue ? "Brush.DataRise" : "Brush.DataFall";
        _lastLatestValue = latest;
        FlashRevision++;
    }
}
