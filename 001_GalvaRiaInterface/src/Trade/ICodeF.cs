/*
 * Represents a parsed contract code: its exchange, its display and instrument ids, its product
 * class, its target contract, its option side and execute price. It also offers lookups for names,
 * varieties, time and leg symbols, and type checks such as TAS, serial and stock option.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// 代码转换接口
/// </summary>
public interface ICodeF
{
    Exchange_F Exchange { set; get; }
    bool IsBad { get; }
    /// <summary>
    /// 证券界面显示代码使用的规则,现在是大连的将大写字母转换为小写
    /// </summary>
    string DisplayCode { get; }
    string InstrumentId { get; }
    /// <summary>
    /// 因为2018年9月3日之前,股票选择权和期指与其他期权用的不是相同的Market枚举(期货也有)
    /// </summary>
    ProductClass ProductClass { get; }
    CodeModel CodeModel { get; }
    /// <summary>
    /// Returns another ICodeF, so lookups on the target contract can chain.
    /// </summary>
    ICodeF TargetContract { get; }
    OptionSide OptionSide { get; set; }
    double ExecutePrice { get; }

    string GetVarietyCode();
    string GetFutureVarietyCode();
    string GetVarietyChineseName();
    string GetChineseName();
    string GetTimeStr();
    bool IsTAS();
    bool IsSerial();
    bool IsStockOption();//个股期权
    bool IsStockOptionSubject(); //股票期权标的(除商品外)
    bool IsMaFutures();//商品期货（暂只有ma）

    /// <summary>
    /// 获取保护单用的期货代码：真实合约优先于连续合约
    /// </summary>
    /// <returns>完整代码(带交易所大写)；真实合约用 GetLegSymbol(0)，连续合约用 GetTASFutureSymbol()</returns>
    string GetTASFutureSymbol();
    string GetLegSymbol(int index);
    
}
