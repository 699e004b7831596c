namespace GalvaRia.CompositeControl.KeyboardElf;

/// <summary>
/// 键盘精灵数据源抽象。
/// 搜索浮层通过它获取本地或服务器匹配项，具体数据来源可以来自产品代码表后端，
/// 也可以来自兼容本地文件，或者按 App/Client 变体注入不同实现。
/// </summary>
public interface IKeyboardElfDataProvider
{
    /// <summary>
    /// 按关键字搜索候选项。
    /// </summary>
    /// <param name="keyword">用户输入的搜索关键字。</param>
    /// <param name="maxCount">最大返回项数。</param>
    /// <returns>匹配的候选项列表。</returns>
    Task<List<KeyboardElfItem>> SearchAsync(string keyword, int maxCount = 20);

    /// <summary>
    /// 获取最近搜索历史。
    /// </summary>
    /// <param name="maxCount">最大返回项数。</param>
    /// <returns>最近搜索历史列表。</returns>
    Task<List<KeyboardElfItem>> GetHistoryAsync(int maxCount = 10);
}

/// <summary>
/// 键盘精灵历史记录数据源抽象。
/// </summary>
public interface IKeyboardElfHistoryDataProvider
{
    /// <summary>
    /// 从最近历史中移除指定项。
    /// </summary>
    Task<bool> RemoveHistoryAsync(KeyboardElfItem item);
}

/// <summary>
/// 服务器增强数据源抽象（可选接口）。
/// 当本地数据源无法满足搜索需求时，可以通过此接口从服务器补充搜索结果。
/// </summary>
public interface IServerKeyboardElfDataProvider
{
    /// <summary>
    /// 通过服务器搜索匹配项。
    /// </summary>
    /// <param name="keyword">用户输入的搜索关键字。</param>
    /// <param name="maxCount">最大返回项数。</param>
    /// <returns>匹配的候选项列表。</returns>
    Task<List<KeyboardElfItem>> SearchFromServerAsync(string keyword, int maxCount = 20);
}

/// <summary>
/// 键盘精灵搜索类型（多选标志）。
/// 通过设置不同 bit 位控制查询范围，方便兼容原客户端“搜索条件选择”能力。
/// </summary>
[Flags]
public enum KeyboardElfSearchType
{
    /// <summary>
    /// 不搜索任何类型。
    /// </summary>
    None = 0,

    /// <summary>
    /// 搜索期货。
    /// </summary>
    Futures = 1,

    /// <summary>
    /// 搜索证券。
    /// </summary>
    Stocks = 2,

    /// <summary>
    /// 搜索期权。
    /// </summary>
    Options = 4,

    /// <summary>
    /// 全部类型。
    /// </summary>
    All = Futures | Stocks | Options
}

/// <summary>
/// 匹配字段指示。
/// 用来记录搜索项命中的是代码、名称还是拼音，便于前端做下划线高亮。
/// </summary>
public enum KeyboardElfMatchField
{
    /// <summary>
    /// 未指定，不参与高亮。
    /// </summary>
    None,

    /// <summary>
    /// 匹配的是代码字段。
    /// </summary>
    Code,

    /// <summary>
    /// 匹配的是名称字段。
    /// </summary>
    Name,

    /// <summary>
    /// 匹配的是拼音字段或拼音首字母字段。
    /// </summary>
    Pinyin
}

/// <summary>
/// 键盘精灵分类标签。
/// 对应现代键盘精灵顶部页签，以及传统产品代码窗口顶部一级功能的完整类型集合。
/// </summary>
public enum KeyboardElfTabKind
{
    /// <summary>
    /// All is first, and therefore the default tab. The tab set is wider than
    /// KeyboardElfSearchType, which has only futures, stocks and options bits. Arbitrage, Overseas,
    /// ForeignExchange and Other have no matching search flag, and Securities pairs with the Stocks
    /// bit under a different name.
    /// </summary>
    All,
    Futures,
    Options,
    Arbitrage,
    Overseas,
    ForeignExchange,
    Securities,
    Other,
    /// <summary>Stocks split out of Securities (equity and NEEQ markets).</summary>
    Stock,
    /// <summary>Exchange-traded funds split out of Securities.</summary>
    Etf
}

/// <summary>
/// 键盘精灵视图模式。
/// 控制浮层是展示“最近搜索”、匹配结果，还是空状态提示。
/// </summary>
public enum KeyboardElfViewMode
{
    /// <summary>
    /// Recent is first, so a default-initialised mode shows the recent list.
    /// </summary>
    Recent,
    Results,
    Empty
}

/// <summary>
/// 左侧配置项字段类型。
/// 对应现代键盘精灵最近搜索列表中“图、涨速、量、仓、额、仓增比、累幅、资比、资流、差价、昨收、昨结”等可配置字段。
/// 仅定义类型枚举，不参与业务逻辑与数据获取；实际取值由独立窗口通过行情服务订阅或读取。
/// </summary>
public enum LeftItemFieldType
{
    /// <summary>
    /// 未指定或不适用。
    /// </summary>
    None,

    /// <summary>
    /// 缩略走势图。
    /// </summary>
    Chart,

    /// <summary>
    /// 瞬时涨跌。
    /// </summary>
    Rise,

    /// <summary>
    /// 瞬时涨速。
    /// </summary>
    RiseSpeed,

    /// <summary>
    /// 成交量。
    /// </summary>
    Volumn,

    /// <summary>
    /// 持仓量。
    /// </summary>
    Position,

    /// <summary>
    /// 成交额。
    /// </summary>
    Amount,

    /// <summary>
    /// 仓增比。
    /// </summary>
    PositionIncrease,

    /// <summary>
    /// 振幅（累幅）。
    /// </summary>
    Amplitude,

    /// <summary>
    /// 委差（资比）。
    /// </summary>
    CapitalDeposit,

    /// <summary>
    /// 资金流（资流）。
    /// </summary>
    CapitalFlow,

    /// <summary>
    /// 价差。
    /// </summary>
    PriceDiff,

    /// <summary>
    /// 昨收。
    /// </summary>
    PreClose,

    /// <summary>
    /// 昨结。
    /// </summary>
    PreSettle,

    /// <summary>
    /// 统一左侧数据窗口。
    /// 由键盘精灵窗口承载，不能作为一个键盘精灵搜索项使用。
    /// </summary>
    WaitSelect
}
