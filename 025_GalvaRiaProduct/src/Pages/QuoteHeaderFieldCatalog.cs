/*
 * Builds a static catalog of quote-header fields and maps a security's market to the field sets
 * shown for it. Each field is declared once through small factory helpers that fix its format,
 * color and value source. The fields are then reused, or altered with `with` copies, in two kinds
 * of sets: Category values, which hold a default list and an optional list for futures, options
 * and A-shares, and fixed QuoteHeaderPresentation values for Hong Kong, US, commodity index and
 * forex. ResolveCategory and ResolveFixed choose among these sets by market. Static initializers
 * run in textual order, so every field must be declared above any set that uses it.
 */
using GalvaRia.Business.Formatting;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Product.Pages;

/// <summary>现价行字段目录与市场注册表。</summary>
internal static class QuoteHeaderFieldCatalog
{
    /// <summary>
    /// Price fields use market_precise format and are colored up or down against the previous
    /// close.
    /// </summary>
    private static readonly QuoteHeaderField Open = Price("open", "开盘", QuoteFields.open);
    private static readonly QuoteHeaderField High = Price("high", "最高", QuoteFields.high);
    private static readonly QuoteHeaderField Low = Price("low", "最低", QuoteFields.low);
    private static readonly QuoteHeaderField Latest = Price("latest", "最新", QuoteFields.latest);
    /// <summary>
    /// Built with Field rather than Price, so it keeps market precision but gets plain color
    /// instead of rise/fall coloring.
    /// </summary>
    private static readonly QuoteHeaderField PreviousClose = Field(
        "previous-close", "昨收", QuoteFields.prev_close, FieldValueFormat.market_precise);
    private static readonly QuoteHeaderField UpperLimit = Price("upper-limit", "涨停", QuoteFields.upperlim);
    private static readonly QuoteHeaderField LowerLimit = Price("lower-limit", "跌停", QuoteFields.lowerlim);
    /// <summary>
    /// Uses Field's defaults: precise format and plain color.
    /// </summary>
    private static readonly QuoteHeaderField VolumeRatio = Field(
        "volume-ratio", "量比", QuoteFields.volume_ratio);
    private static readonly QuoteHeaderField Amplitude = Percent("amplitude", "振幅", QuoteFields.amplitude);
    private static readonly QuoteHeaderField Amount = Field(
        "amount", "成交额", QuoteFields.transaction_amount, FieldValueFormat.number);
    private static readonly QuoteHeaderField Average = Price("average", "均价", QuoteFields.average_price);
    private static readonly QuoteHeaderField Turnover = Percent("turnover", "换手", QuoteFields.turnover_rate);
    /// <summary>
    /// With signed set to true, Percent picks the percentage format and zero-based rise/fall
    /// coloring instead of percentage_no_plus and plain.
    /// </summary>
    private static readonly QuoteHeaderField Rise = Percent(
        "rise", "涨幅", QuoteFields.rise_percentage, signed: true);
    private static readonly QuoteHeaderField StockVolume = Volume("volume", "成交量", QuoteFields.transaction_volume);
    /// <summary>
    /// Volume sets plain color, and the `with` copy then overrides it: the outer entry is colored
    /// as rise and the inner entry below as fall.
    /// </summary>
    private static readonly QuoteHeaderField Outer = Volume(
        "outer-volume", "外盘", QuoteFields.out_volume) with { Color = FieldValueColor.rise };
    private static readonly QuoteHeaderField Inner = Volume(
        "inner-volume", "内盘", QuoteFields.new_in_volume) with { Color = FieldValueColor.fall };
    private static readonly QuoteHeaderField PeStatic = Field(
        "pe-static", "市盈(静)", QuoteFields.static_price_earnings, FieldValueFormat.earning_ratio);
    private static readonly QuoteHeaderField PeTtm = Field(
        "pe-ttm", "市盈(TTM)", QuoteFields.price_earnings_ttm, FieldValueFormat.earning_ratio);
    private static readonly QuoteHeaderField Pb = Field("pb", "市净率", QuoteFields.price_to_book_ratio, FieldValueFormat.earning_ratio);
    private static readonly QuoteHeaderField TotalValue = Field(
        "total-value", "总市值", QuoteFields.market_capitalization, FieldValueFormat.number);
    /// <summary>
    /// The quote field is looked up by numeric id through ById, not taken from a named QuoteFields
    /// member.
    /// </summary>
    private static readonly QuoteHeaderField CirculationValue = Field(
        "circulation-value", "流通值", ById(3475914U), FieldValueFormat.number);
    private static readonly QuoteHeaderField TotalShares = Field("total-shares", "总股本", ById(402U));
    private static readonly QuoteHeaderField FloatShares = Field(
        "float-shares", "流通股", QuoteFields.outstanding_shares);
    private static readonly QuoteHeaderField NetAssets = Field(
        "net-assets", "每股净资产", QuoteFields.net_assets_per_share, FieldValueFormat.precise_3);
    private static readonly QuoteHeaderField Profit = Field(
        "profit", "净利润", QuoteFields.JLR, FieldValueFormat.number);
    private static readonly QuoteHeaderField RiseAmount = Field(
        "rise-amount", "涨跌", QuoteFields.rise_amount, FieldValueFormat.market_precise,
        FieldValueColor.rise_fall_by_zero);
    /// <summary>
    /// Account fields carry no quote field; the value source is given by the QuoteHeaderFieldSource
    /// value alone.
    /// </summary>
    private static readonly QuoteHeaderField Margin = Account("margin", "保证金", QuoteHeaderFieldSource.Margin);
    /// <summary>
    /// Internal rather than private, so these two lookups are visible to the rest of the assembly;
    /// the A-share auction entries below also read them.
    /// </summary>
    internal static readonly QuoteField EarlyAuctionAmount = ById(68758U);
    internal static readonly QuoteField EarlyAuctionVolume = ById(68763U);
    /// <summary>
    /// The positional true is Percent's signed flag, giving a signed format and zero-based
    /// coloring.
    /// </summary>
    private static readonly QuoteHeaderField Speed = Percent("rise-speed", "涨速", QuoteFields.futures_rise_one_minutes, true);
    private static readonly QuoteHeaderField PositionRate = Percent(
        "position-rate", "日增仓%", QuoteFields.position_increase_daily_percent, true);
    /// <summary>
    /// A copy of Average that keeps key "average", label, format and color and swaps only the quote
    /// field. Futures and A-shares therefore each list an "average" entry that reads a different
    /// field.
    /// </summary>
    private static readonly QuoteHeaderField FuturesAverage = Average with
    {
        Field = QuoteFields.index_futures_average
    };
    /// <summary>
    /// Volume's plain color is replaced so that a positive daily change shows as rise and a
    /// negative one as fall.
    /// </summary>
    private static readonly QuoteHeaderField PositionChange = Volume(
        "position-change", "日增仓", QuoteFields.position_increase_daily) with { Color = FieldValueColor.rise_fall_by_zero };
    private static readonly QuoteHeaderField PreviousPosition = Volume(
        "previous-position", "昨持仓", QuoteFields.pre_posistion);
    private static readonly QuoteHeaderField Position = Volume("position", "持仓", QuoteFields.position);

    /// <summary>
    /// Default lists the entries shown out of the box, and Optional lists the extra candidates. The
    /// inline "volume" entry reads QuoteFields.TransactionVolume, while StockVolume, which has the
    /// same key, reads transaction_volume.
    /// </summary>
    public static readonly Category Futures = new(
        "futures",
        "期货",
        [
            Open, UpperLimit, LowerLimit, High, Low, FuturesAverage, VolumeRatio,
            Price("previous-settlement", "昨结", QuoteFields.pre_settlement),
            Price("settlement", "今结", QuoteFields.settlement_price), PositionChange, PreviousPosition,
            Position, Amplitude, Field("last-volume", "现手", QuoteFields.latest_transaction_volume_shou,
                FieldValueFormat.number),
            Volume("volume", "成交量", QuoteFields.TransactionVolume), Amount, Outer, Inner
        ],
        [
            PreviousClose, Speed, Account("leverage", "杠杆", QuoteHeaderFieldSource.Leverage), PositionRate,
            Margin
        ]);

    /// <summary>
    /// Default is spliced from Futures.Default. The [..9] slice copies indexes 0–8 (Open through
    /// settlement), then "iv" is inserted, then [9..] continues from PositionChange, and "expiry"
    /// is appended at the end. Reordering Futures.Default moves where "iv" lands. Futures must be
    /// initialized above this field, or the slice would read null.
    /// </summary>
    public static readonly Category Options = new(
        "options",
        "期权",
        [.. Futures.Default[..9], Option("iv", "隐含波动率", QuoteFields.implied_volatility,
            FieldValueFormat.percentage), .. Futures.Default[9..],
            Field("expiry", "到期日", QuoteFields.option_expire_day, FieldValueFormat.text,
                FieldValueColor.plain)],
        [
            PreviousClose, Speed, PositionRate,
            Price("intrinsic", "内在价值", QuoteFields.inner_value), Price("time-value", "时间价值", QuoteFields.time_value),
            Option("theory-price", "理论价格", QuoteFields.theory_price, FieldValueFormat.market_precise),
            Option("rho", "Rho", QuoteFields.rho, FieldValueFormat.precise_4),
            Option("delta", "Delta", QuoteFields.delta, FieldValueFormat.precise_4),
            Option("gamma", "Gamma", QuoteFields.gamma, FieldValueFormat.precise_4),
            Option("vega", "Vega", QuoteFields.vega, FieldValueFormat.precise_4),
            Option("theta", "Theta", QuoteFields.theta, FieldValueFormat.precise_4),
            Option("hv", "历史波动率", QuoteFields.history_volatility, FieldValueFormat.percentage),
            Field("option-leverage", "杠杆比率", QuoteFields.lever_ratio),
            Option("effective-leverage", "真实杠杆率", QuoteFields.real_lever_ratio),
            Percent("premium-rate", "溢价率", QuoteFields.maturity_premia),
            Account("premium", "权利金", QuoteHeaderFieldSource.Premium), Margin
        ]);

    /// <summary>
    /// Also returned for the USTM market by ResolveCategory. The optional entries built directly
    /// with the constructor use source Derived. Some of them pass an extra quote field as the last
    /// argument: outstanding_shares for auction-turnover and latest for dividend-yield.
    /// Dividend-yield has no primary field at all. Free-float value and free-float shares read the
    /// same id, but the value entry uses source FreeFloatValue.
    /// </summary>
    public static readonly Category Ashares = new(
        "a-shares",
        "A股",
        [
            Open, UpperLimit, LowerLimit, High, Low, Average, VolumeRatio, Turnover,
            Percent("real-turnover", "换手(实)", QuoteFields.real_turnover_rate), Amplitude, StockVolume, Amount, Outer, Inner,
            PeStatic, PeTtm, TotalValue, CirculationValue, TotalShares, FloatShares
        ],
        [
            Latest, Rise, Percent("rise-5d", "5日涨幅", ById(3250U), true),
            Percent("rise-10d", "10日涨幅", ById(3251U), true),
            Percent("rise-20d", "20日涨幅", ById(3252U), true),
            Field("net-inflow", "主力净额", QuoteFields.DDE_MONEY, FieldValueFormat.plus_unit_int,
                FieldValueColor.rise_fall_by_zero),
            Field("net-main-volume", "主力净量", ById(592888U), FieldValueFormat.precise_3, FieldValueColor.rise_fall_by_zero),
            Percent("auction-rise", "竞涨幅", ById(68762U), true),
            new QuoteHeaderField("auction-turnover", "竞换手", EarlyAuctionVolume,
                FieldValueFormat.percentage, FieldValueColor.plain,
                QuoteHeaderFieldSource.Derived,
                false, null, null, QuoteFields.outstanding_shares),
            Field("early-auction-value", "早竞额", EarlyAuctionAmount, FieldValueFormat.number),
            Volume("early-auction-volume", "早竞量", EarlyAuctionVolume),
            new QuoteHeaderField("auction-price-ratio", "今昨竞价比", EarlyAuctionAmount,
                FieldValueFormat.precise_3, FieldValueColor.plain,
                QuoteHeaderFieldSource.Derived),
            new QuoteHeaderField("auction-volume-ratio", "竞昨比", EarlyAuctionVolume,
                FieldValueFormat.percentage, FieldValueColor.plain,
                QuoteHeaderFieldSource.Derived),
            Pb with { Label = "市净(MRQ)" },
            Field("pe-dynamic", "市盈(动)", QuoteFields.price_to_earning_ratio_new, FieldValueFormat.earning_ratio),
            NetAssets, Supplement("industry", "所属行业"),
            new QuoteHeaderField("dividend-yield", "股息率", null, FieldValueFormat.percentage,
                FieldValueColor.plain, QuoteHeaderFieldSource.Derived,
                false, null, null, QuoteFields.latest),
            new QuoteHeaderField("free-float-value", "自由流通值", ById(380U), FieldValueFormat.number,
                FieldValueColor.plain, QuoteHeaderFieldSource.FreeFloatValue),
            Field("free-float-shares", "自由流通股", ById(380U)), Field("after-amount", "盘后额", QuoteFields.AfterMoney,
                FieldValueFormat.number), Volume("after-volume", "盘后量", QuoteFields.AfterVolume),
            Supplement("concepts", "概念")
        ]);

    /// <summary>
    /// Shared 52-week entries. Hong Kong relabels them and points them at other ids, while the US
    /// presentation uses them unchanged.
    /// </summary>
    private static readonly QuoteHeaderField WeekHigh = Price("year-high", "52周高", ById(95U));
    private static readonly QuoteHeaderField WeekLow = Price("year-low", "52周低", ById(96U));
    /// <summary>
    /// Entries wrapped in Full have FullRow set. StockVolume is relabeled and switched from
    /// market_volume to precise format. The two Supplement entries have no quote field and use text
    /// format. The 2 and QuoteHeaderHongKongSupplement.LoadAsync are passed to
    /// QuoteHeaderPresentation as given.
    /// </summary>
    public static readonly QuoteHeaderPresentation HongKong = new(
        [
            Latest, Average, RiseAmount, Open, Rise, High, Amplitude, Low,
            StockVolume with { Label = "总量", Format = FieldValueFormat.precise },
            VolumeRatio, Amount, Turnover, Outer, Inner,
            Full(Field("currency", "交易单位", ById(94U), FieldValueFormat.text)),
            Full(Field("spread", "买卖价差", ById(191U), FieldValueFormat.market_precise)),
            Full(Field("lot-size", "每手股数", ById(93U), FieldValueFormat.precise)),
            Full(WeekHigh with { Label = "52周最高价", Field = ById(970U) }),
            Full(WeekLow with { Label = "52周最低价", Field = ById(971U) }),
            Full(Supplement("closing-auction", "参与收市竞价交易")),
            Full(Supplement("volatility-control", "参与市场波动调节机制")),
            Full(PeStatic), Full(PeTtm), Full(Pb), Full(Profit),
            Full(Field("earnings-per-share", "每股收益", ById(1002U), FieldValueFormat.precise_3)),
            Full(NetAssets), Full(TotalValue), Full(CirculationValue with { Label = "流通市值" }),
            Full(TotalShares), Full(FloatShares with { Label = "流通股本" })
        ], 2, QuoteHeaderHongKongSupplement.LoadAsync);

    /// <summary>
    /// The after-rise percentage and the us-time supplement both set RequiredPrice to
    /// UsaAfterPrice. Shown values: after-change reads UsaAfterPrice with source UsaAfterRiseAmount
    /// and passes latest as the eighth argument. Ask volume is colored fall and bid volume rise,
    /// whatever their values.
    /// </summary>
    public static readonly QuoteHeaderPresentation UnitedStates = new(
        [
            Field("after-price", "盘后现价", QuoteFields.UsaAfterPrice,
                FieldValueFormat.market_precise, FieldValueColor.plain),
            Percent("after-rise", "盘后涨幅", QuoteFields.UsaAfterRisePercentage, signed: true) with
            {
                RequiredPrice = QuoteFields.UsaAfterPrice
            },
            new QuoteHeaderField("after-change", "盘后涨跌", QuoteFields.UsaAfterPrice,
                FieldValueFormat.market_precise, FieldValueColor.plain,
                QuoteHeaderFieldSource.UsaAfterRiseAmount, false, QuoteFields.latest),
            Supplement("us-time", "美东时间") with { RequiredPrice = QuoteFields.UsaAfterPrice }, Price("ask-price", "卖价", QuoteFields.ask_price_1),
            Field("ask-volume", "卖量", QuoteFields.ask_count_1, FieldValueFormat.precise, FieldValueColor.fall),
            Price("bid-price", "买价", QuoteFields.bid_price_1),
            Field("bid-volume", "买量", QuoteFields.bid_count_1, FieldValueFormat.precise, FieldValueColor.rise),
            Open, TotalValue, PreviousClose, Profit, High, Turnover, Low, Pb,
            StockVolume with { Label = "总量", Format = FieldValueFormat.precise },
            PeTtm, Full(WeekHigh), Full(WeekLow)
        ], 2, QuoteHeaderUsSupplement.LoadAsync);

    /// <summary>市场配置 UI 可编辑的市场字段范围。</summary>
    public static readonly IReadOnlyList<Category> Editable = [Futures, Options, Ashares];
    /// <summary>
    /// Private, so it is reachable only through ResolveFixed. It is built from the entry list
    /// alone, with no second argument or loader, and the amount entry is switched to precise
    /// format.
    /// </summary>
    private static readonly QuoteHeaderPresentation CommodityIndex = new([
        Open with { Label = "今开" }, PreviousClose, High, Low, Amplitude, VolumeRatio,
        FuturesAverage, PositionChange, PreviousPosition, Position, StockVolume,
        Amount with { Format = FieldValueFormat.precise }]);
    /// <summary>
    /// Forex shows only five price entries and also has no loader.
    /// </summary>
    private static readonly QuoteHeaderPresentation Forex = new([Open, PreviousClose, High, Low, Amplitude]);
    /// <summary>股票行推导字段的市场后备默认。</summary>
    public static Category? ResolveCategory(Security? security)
    {
        // Once IsNullOrBad returns false, security is dereferenced directly. The checks run in
        // order, so an option market returns Options before the futures test is reached. Markets
        // outside these three groups, such as Hong Kong or US equities, get null here.
        if (Security.IsNullOrBad(security)) return null;
        var market = security.Market;
        if (market.IsOption()) return Options;
        if (market.IsOnlyChinaFutures()) return Futures;
        if (market.IsOneOfShanghaiShenzhenStockA() || market == Markets.USTM) return Ashares;
        return null;
    }

    /// <summary>市场配置页固定字段，和推导字段分开管理。</summary>
    public static QuoteHeaderPresentation? ResolveFixed(Security? security)
    {
        // Checks run in this order: exact CommodityIndex match, then a forex type resolved from
        // the market's string name, then the equity-market gate, then Hong Kong, then US. A market
        // such as UsaBatsNyse gets UnitedStates even if IsOneOfUsa is false, because null is
        // returned only when both US tests fail, but it must still pass IsEquityStockMarket first.
        if (Security.IsNullOrBad(security)) return null;
        if (security.Market == Markets.CommodityIndex) return CommodityIndex;
        if (CapabilityMarketInstrumentTypes.TryResolve(security.Market.ToString(), out var type)
            && type == "forex") return Forex;
        if (!security.Market.IsEquityStockMarket()) return null;
        if (security.Market.IsOneOfHongkong()) return HongKong;
        if (!security.Market.IsOneOfUsa() && !security.Market.IsOneOf(Markets.UsaBatsNyse,
            Markets.UsaBatsNsdq)) return null;
        return UnitedStates;
    }

    /// <summary>
    /// Resolves a quote field from its numeric id through DataModelConstants, always passing 1 as
    /// the second argument.
    /// </summary>
    private static QuoteField ById(uint field) => DataModelConstants.GetQuoteField(field, 1);
    /// <summary>
    /// Base factory that the other helpers route through. It passes no source argument, and format
    /// and color default to precise and plain.
    /// </summary>
    private static QuoteHeaderField Field(
        string key, string label, QuoteField field, FieldValueFormat format = FieldValueFormat.precise,
        FieldValueColor color = FieldValueColor.plain) =>
        new(key, label, field, format, color);
    /// <summary>
    /// For example, Price("open", …) becomes Field with market_precise format and
    /// rise_fall_by_preclose color.
    /// </summary>
    private static QuoteHeaderField Price(string key, string label, QuoteField field) =>
        Field(key, label, field, FieldValueFormat.market_precise, FieldValueColor.rise_fall_by_preclose);
    private static QuoteHeaderField Volume(string key, string label, QuoteField field) =>
        Field(key, label, field, FieldValueFormat.market_volume, FieldValueColor.plain);
    /// <summary>
    /// Example: Percent("amplitude", …) gives percentage_no_plus and plain, while Percent("rise",
    /// …, signed: true) gives percentage and rise_fall_by_zero.
    /// </summary>
    private static QuoteHeaderField Percent(string key, string label, QuoteField field, bool signed = false) =>
        Field(key, label, field,
            signed ? FieldValueFormat.percentage : FieldValueFormat.percentage_no_plus,
            signed ? FieldValueColor.rise_fall_by_zero : FieldValueColor.plain);

    /// <summary>
    /// Option fields always use plain color and source ResolvedOption, and the format defaults to
    /// four decimals.
    /// </summary>
    private static QuoteHeaderField Option(
        string key, string label, QuoteField field, FieldValueFormat format = FieldValueFormat.precise_4) =>
        new(key, label, field, format, FieldValueColor.plain,
            QuoteHeaderFieldSource.ResolvedOption);
    /// <summary>
    /// Account fields always have a null quote field, precise format and plain color.
    /// </summary>
    private static QuoteHeaderField Account(
        string key, string label, QuoteHeaderFieldSource source) =>
        new(key, label, null, FieldValueFormat.precise, FieldValueColor.plain, source);
    /// <summary>
    /// Supplement fields have no quote field and are formatted as text from source TextSupplement.
    /// </summary>
    private static QuoteHeaderField Supplement(string key, string label) =>
        new(key, label, null, FieldValueFormat.text, FieldValueColor.plain,
            QuoteHeaderFieldSource.TextSupplement);
    /// <summary>
    /// A `with` expression creates a new record, so the shared field stays without FullRow and can
    /// be reused elsewhere.
    /// </summary>
    private static QuoteHeaderField Full(QuoteHeaderField field) => field with { FullRow = true };

    /// <summary>
    /// Fields is evaluated lazily on each access and yields Default entries before Optional ones.
    /// Duplicate keys across the two arrays are not filtered out.
    /// </summary>
    internal sealed record Category(
        string Key, string Title, QuoteHeaderField[] Default, QuoteHeaderField[] Optional)
    {
        /// <summary>收藏页配置支持的完整候选域（默认项在前）。</summary>
        public IEnumerable<QuoteHeaderField> Fields => Default.Concat(Optional);
    }
}
