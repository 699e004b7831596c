using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// 合约对象
/// </summary>
public interface ICodeF
{
    //交易所
    Exchange_F Exchange { get; set; }
    //解析是否有误
    bool IsBad { get; }
    //显示代码
    string DisplayCode { get; }
    //交易所合约标识
    string InstrumentId { get; }
    //品种的对象
    ProductClass ProductClass { get; }
    //模型
    CodeModel CodeModel { get; }
    //引用另外对象，可以是标的，也可以是分析用的合约 future option option-future
    ICodeF TargetContract { get; }
    //期权方向
    OptionSide OptionSide { get; set; }
    /// <summary>
    /// Strike price; only meaningful for option codes.
    /// </summary>
    double ExecutePrice { get; }

    /// <summary>
    /// Helpers that derive variety codes, names and time text from the parsed code.
    /// </summary>
    public string GetVarietyCode();
    public string GetFutureVarietyCode();
    public string GetVarietyChineseName();
    public string GetChineseName();
    public string GetTimeStr();

    /// <summary>
    /// 是否是中金TAS合约
    /// </summary>
    public bool IsTAS();

    /// <summary>
    /// 判断是否是商品期货的连续合约代码
    /// </summary>
    bool IsSerial();

    /// <summary>
    /// Classification checks on the parsed code.
    /// </summary>
    bool IsStockOption();
    bool IsStockOptionSubject();
    bool IsMaFutures();

    /// <summary>
    /// 转换成TAS的期货合约code
    /// AG1K9_AG1L9 -> AG1K9&amp;L9.DCE
    /// </summary>
    string GetTASFutureSymbol();

    /// <summary>
    ///  AG1K9_AG1L9 -> index 0 AG1K9, index 1 AG1L9
    /// </summary>
    string GetLegSymbol(int index);
}

/// <summary>
/// 合约解析器生成器
/// </summary>
public interface ICodeCreator
{
    /// <summary>
    /// Parses a code in the context of an exchange; check IsBad on the result.
    /// </summary>
    ICodeF GetCode_F(string code, Exchange_F exchange_F);
    /// <summary>
    /// Same as above, but uses a market to give the context.
    /// </summary>
    ICodeF GetCode_F(string code, Market market);
}
