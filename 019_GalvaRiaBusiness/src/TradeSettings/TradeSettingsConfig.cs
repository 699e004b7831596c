/*
 * Defines the trade panel's persisted settings tree: TradeSettingsConfig holds one object per
 * settings page, each built with its own defaults. Alongside it are helper types for default
 * quantities, fill and fund-percent modes, and close-today priority. Two parts carry logic.
 * TradeDefaultQuantitySettings picks a per-variety default lot count by product class.
 * CloseTodayPrioritySettings builds its default list from the CFFEX and SHFE futures varieties
 * held by VarietyManager, and checks codes against that same catalog.
 * SimulationAccountSettingsConfig is declared here but is not a member of TradeSettingsConfig.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.Configuration;

namespace GalvaRia.Business.TradeSettings;

/// <summary>
/// 交易面板设置
/// </summary>
public class TradeSettingsConfig
{
    /// <summary>
    /// Each section initializer calls that type's CreateDefault, so a newly constructed config
    /// never starts with a null section.
    /// </summary>
    public TradeGeneralSettings General { get; set; } = TradeGeneralSettings.CreateDefault();

    public TradeDefaultPriceSettings DefaultPrice { get; set; } = TradeDefaultPriceSettings.CreateDefault();

    public TradeDefaultQuantitySettings DefaultQuantity { get; set; } = TradeDefaultQuantitySettings.CreateDefault();

    /// <summary>
    /// Building this default queries VarietyManager for the priority list, so the list reflects
    /// whatever varieties are loaded when the config object is created.
    /// </summary>
    public CloseTodayPrioritySettings CloseToday { get; set; } = CloseTodayPrioritySettings.CreateDefault();

    public TradeFollowPriceSettings FollowPrice { get; set; } = TradeFollowPriceSettings.CreateDefault();

    public TradeOverPriceSettings OverPrice { get; set; } = TradeOverPriceSettings.CreateDefault();

    public TradeConditionOrderSettings ConditionOrder { get; set; } = TradeConditionOrderSettings.CreateDefault();

    public TradeStopOrderSettings StopOrder { get; set; } = TradeStopOrderSettings.CreateDefault();

    public TradeGridStrategySettings GridStrategy { get; set; } = TradeGridStrategySettings.CreateDefault();

    public static TradeSettingsConfig CreateDefault() => new();
}

/// <summary>一般设置页</summary>
public class TradeGeneralSettings
{
    public bool EnableTradeSound { get; set; } = true;
    public bool ClickMaxQtyToFill { get; set; } = true;
    public bool ConfirmDoubleClickOrderActions { get; set; } = true;
    /// <summary>启用持仓行双击平仓（打开对应平仓侧挂单窗口）</summary>
    public bool EnableDoubleClickPositionQuickClose { get; set; } = true;
    public bool ShowTradePromptAtBottomRight { get; set; } = true;
    public bool ShowMarketValueEquity { get; set; } = true;
    public bool ConfirmEntrust { get; set; } = true;
    public bool ConfirmWhenClosableQtyInsufficient { get; set; } = true;
    public bool ConfirmReverseOrder { get; set; } = true;
    /// <summary>开新同向委托时自动撤销旧同向未成委托（仅编辑删除/撤单，不撤对侧，不影响反手单）</summary>
    public bool AutoCancelSameSideOrder { get; set; } = true;
    /// <summary>
    /// Unlike the other general switches, these two default to off.
    /// </summary>
    public bool QuickModifyConfirm { get; set; }
    public bool AutoOpenClose { get; set; }

    public static TradeGeneralSettings CreateDefault() => new();
}

/// <summary>默认价格类型页</summary>
/// <remarks>
/// 交易面板"价格类型"ComboBox 的初始选中值。
/// </remarks>
public class TradeDefaultPriceSettings
{
    /// <summary>
    /// 默认委托价格类型 — 交易面板使用方向无关的默认价格类型（旧字段，向下兼容）。
    /// </summary>
    public OrderType DefaultOrderPriceType { get; set; } = OrderType.Limit;
    /// <summary>反手委托价格类型</summary>
    public OrderType ReverseOrderPriceType { get; set; } = OrderType.Limit;
    /// <summary>比例平仓委托价格类型</summary>
    public OrderType RatioClosePriceType { get; set; } = OrderType.Limit;
    /// <summary>清算持仓委托价格类型</summary>
    public OrderType AccountClearPriceType { get; set; } = OrderType.Limit;
    /// <summary>一键加锁委托价格类型</summary>
    public OrderType QuickLockPriceType { get; set; } = OrderType.Limit;

    /// <summary>开多（买入开仓）默认价格类型</summary>
    public OrderType BuyOpenPriceType { get; set; } = OrderType.Limit;
    /// <summary>开空（卖出开仓）默认价格类型</summary>
    public OrderType SellOpenPriceType { get; set; } = OrderType.Limit;
    /// <summary>平仓默认价格类型</summary>
    public OrderType ClosePriceType { get; set; } = OrderType.Limit;
    public bool FollowSelectedInstruction { get; set; } = true;

    public static TradeDefaultPriceSettings CreateDefault() => new();
}

/// <summary>
/// 默认数量页
/// </summary>
public class TradeDefaultQuantitySettings
{
    /// <summary>是否按品种设置默认下单数量</summary>
    public bool UseVarietyMode { get; set; } = true;

    /// <summary>品种代码（VarietyCode）→ 默认手数</summary>
    public Dictionary<string, int> FuturesVarietyDefaultQty { get; set; } = new();
    /// <summary>
    /// Option and stock-option varieties share this map; arbitrage uses the next one.
    /// TryGetVarietyDefaultQuantity makes the choice.
    /// </summary>
    public Dictionary<string, int> OptionsVarietyDefaultQty { get; set; } = new();
    public Dictionary<string, int> ArbitrageVarietyDefaultQty { get; set; } = new();

    /// <summary>采取手数 - 四个下拉预设</summary>
    public int[] MultiplierPresets { get; set; } = [1, 2, 3, 5];

    /// <summary>按百分比开仓 - 四个下拉预设</summary>
    public int[] FundPercentPresets { get; set; } = [30, 50, 80, 100];

    /// <summary>持仓手数填充模式</summary>
    public string PositionFillMode { get; set; } = PositionFillModes.VarietyDefault;
    /// <summary>
    /// Expected to hold one of the FundPercentBaseModes constants. The default of 30 for
    /// FundPercent matches the first FundPercentPresets entry.
    /// </summary>
    public string FundPercentBaseMode { get; set; } = FundPercentBaseModes.AvailableCapital;
    public int FundPercent { get; set; } = 30;
    /// <summary>
    /// Looks up a default lot count in the map selected by product class. quantity is preset to
    /// DefaultOrderQuantity, so callers get 1 even when false is returned.
    /// </summary>
    public bool TryGetVarietyDefaultQuantity(ProductClass productClass, string varietyCode, out int quantity)
    {
        quantity = DefaultOrderQuantity;
        // Null, empty or whitespace codes return false before any map is consulted.
        if (string.IsNullOrWhiteSpace(varietyCode))
        {
            return false;
        }

        // Product classes other than the four listed get a null map and end in false.
        var map = productClass switch
        {
            ProductClass.Futures => FuturesVarietyDefaultQty,
            ProductClass.Option or ProductClass.StockOption => OptionsVarietyDefaultQty,
            ProductClass.Arbitrage => ArbitrageVarietyDefaultQty,
            _ => null
        };
        // Keys match using the dictionary's own comparer, which is case-sensitive for the
        // default-constructed maps. Values of zero or less count as absent. Example: Futures map
        // {"rb": 5} with code "rb" gives 5 and true; {"rb": 0} gives 1 and false.
        if (map is not null && map.TryGetValue(varietyCode, out var qty) && qty > 0)
        {
            quantity = qty;
            return true;
        }

        return false;
    }

    public static TradeDefaultQuantitySettings CreateDefault() => new();

    /// <summary>
    /// Fallback lot count returned through quantity whenever no positive per-variety value is
    /// found.
    /// </summary>
    public const int DefaultOrderQuantity = 1;
}

/// <summary>模拟账户设置</summary>
public class SimulationAccountSettingsConfig
{
    /// <summary>Annualized margin rate percentage. 3 means 3%.</summary>
    public decimal AnnualizedMarginRate { get; set; } = 3m;

    /// <summary>Broker fee multiple shown on the trading panel.</summary>
    public decimal FeeRateMultiple { get; set; } = 5.00m;

    public static SimulationAccountSettingsConfig CreateDefault() => new();
}

/// <summary>
/// 持仓手数填充模式枚举（UI 配置项用）
/// </summary>
public static class PositionFillModes
{
    /// <summary>该合约默认手数 — 使用当前合约设置的默认下单数量</summary>
    public const string VarietyDefault = "该合约默认手数";
    /// <summary>该合约全部可用持仓 — 填入当前合约可平总持仓</summary>
    public const string AllAvailableForContract = "该合约全部可用持仓";
    /// <summary>沿用上次选择 — 跟隨上次下單時用的方式與基數</summary>
    public const string LastUsed = "沿用上次选择";

    /// <summary>可选项列表（用于 UI 下拉源）。仅保留"该合约默认手数"和"该合约全部可用持仓"</summary>
    public static readonly string[] All =
    [
        VarietyDefault,        // 该合约默认手数 - 使用当前合约设置的默认下单数量
        AllAvailableForContract,  // 该合约全部可用持仓 - 填入当前合约可平总持仓
    ];
}

/// <summary>
/// 按可用资金百分比开仓基数模式枚举（UI 配置项用）
/// </summary>
public static class FundPercentBaseModes
{
    /// <summary>可用资金百分比 — 基于 Account.Available 算</summary>
    public const string AvailableCapital = "可用资金百分比";
    /// <summary>权益资金百分比 — 基于 Account.Balance 算</summary>
    public const string EquityCapital = "权益资金百分比";

    public static readonly string[] All = [AvailableCapital, EquityCapital];
}

/// <summary>
/// 持仓视图-今优先平仓 — 控制下单面板平仓时是否优先平今仓
/// </summary>
public class CloseTodayPrioritySettings
{
    /// <summary>
    /// 是否启用今优先功能（默认开）。
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// 优先平今仓的品种代码列表，使用 <see cref="GalvaRia.Model.VarietyInfo.Type"/> 的
    /// 合约产品类型编码存储（小写，例如 <c>if</c> / <c>ic</c> / <c>ih</c> / <c>im</c>）；
    /// 匹配时忽略大小写。
    /// </summary>
    public List<string> PriorityVarieties { get; set; } = CreateDefaultPriorityVarieties();

    /// <summary>创建内置默认今优先品种列表</summary>
    public static List<string> CreateDefaultPriorityVarieties()
    {
        // Keeps futures varieties on CFFEX or SHFE and trims and lower-cases their Type codes. It
        // then drops blank codes, removes case-insensitive duplicates and sorts, so a given
        // catalog always yields the same ordered list. The market and class filter mirrors
        // IsCloseTodaySupportedVariety.
        return GalvaRia.ServiceBase.Instruments.VarietyManager.VarietyInfos.Values
            .Where(v => (v.Market == Exchange_F.CFFEX || v.Market == Exchange_F.SHFE) && v.ProductClass == ProductClass.Futures)
            .Select(v => v.Type?.Trim().ToLowerInvariant())
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(v => v, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static CloseTodayPrioritySettings CreateDefault() => new();

    /// <summary>判断指定合约是否应优先平今仓</summary>
    public bool ShouldCloseToday(string varietyCode)
    {
        // Each guard returns false: the feature is off, the code is null or empty, the code is not
        // a CFFEX or SHFE futures type, or the list is empty. Only then is a case-insensitive
        // membership test run. Example: list ["if"] with code "IF" is true when the catalog has a
        // CFFEX futures variety of Type "if".
        if (!Enabled) return false;
        if (string.IsNullOrEmpty(varietyCode)) return false;
        if (!IsCloseTodaySupportedVariety(varietyCode)) return false;
        if (PriorityVarieties.Count == 0) return false;
        return PriorityVarieties.Any(v => string.Equals(v, varietyCode, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Scans the full loaded catalog on every call. A code kept in PriorityVarieties but absent
    /// from the catalog as a CFFEX or SHFE futures type therefore yields false.
    /// </summary>
    private static bool IsCloseTodaySupportedVariety(string varietyCode)
    {
        return GalvaRia.ServiceBase.Instruments.VarietyManager.VarietyInfos.Values.Any(variety =>
        {
            var matchesProduct = variety.ProductClass == ProductClass.Futures
                && (variety.Market == Exchange_F.CFFEX || variety.Market == Exchange_F.SHFE);
            return matchesProduct && string.Equals(variety.Type, varietyCode, StringComparison.OrdinalIgnoreCase);
        });
    }
}
