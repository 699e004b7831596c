/*
 * Turns a contract code string into a trading identity: the code sent for trading (InstrumentId),
 * the code shown to users, the exchange, the product class and, for options, the side, strike and
 * underlying. Construction runs Init, which calls GetVarietyCode first. GetVarietyCode looks the
 * code up in CodeDBManager. Failing that, it treats codes with both ' ' and '&' as spreads, or
 * parses option short codes through SetOptionData, and caches the result in _varietyCode. Init
 * then picks the exchange from VarietyManager and, for CZCE, converts between three- and
 * four-digit months with GetCZCESymbol. Equality and hashing compare only InstrumentId and
 * Exchange.
 */
using System;
using System.Text.RegularExpressions;

using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;

namespace GalvaRia.ServiceBase.Instruments;
/// <summary>
/// 证券信息（期货，现货，期权合约）
/// </summary>
public partial class Code_F : ICodeF
{
    /// <summary>
    /// 无效期货合约信息
    /// </summary>
    public static readonly Code_F BadValue = new Code_F(string.Empty, Exchange_F.Null);

    /// <summary>
    /// 交易的代码
    /// </summary>
    public string InstrumentId { get; private set; } = string.Empty;

    // 交易所
    private Exchange_F _exchange;
    /// <summary>
    /// While the stored exchange is Null, every read tries the variety table again. That read calls
    /// GetVarietyCode, which can also load CodeModel and change ProductClass.
    /// </summary>
    public Exchange_F Exchange
    {
        get
        {
            if (_exchange == Exchange_F.Null)
            {
                string varietyCode = GetVarietyCode();
                if (VarietyManager.VarietyInfos.TryGetValue(varietyCode, out VarietyInfo? varietyInfo))
                {
                    _exchange = varietyInfo.Market;
                }
            }
            return _exchange;
        }
        set { _exchange = value; }
    }

    /// <summary>
    /// 代码模型
    /// </summary>
    public CodeModel? CodeModel { get; private set; }

    /// <summary>
    /// 对于组合合约，这个属性表示对该合约或默认主力合约进行的操作
    /// </summary>
    public Code_F? TargetContract { get; private set; }

    /// <summary>
    /// Explicit interface implementation that returns the same underlying contract, typed as
    /// ICodeF.
    /// </summary>
    ICodeF? ICodeF.TargetContract => TargetContract;

    /// <summary>
    /// 合约的方向(只在期权合约中有效)
    /// </summary>
    public OptionSide OptionSide { get; set; }

    /// <summary>
    /// 执行价(只在期权合约中有效)
    /// </summary>
    public double ExecutePrice { get; private set; }

    /// <summary>
    /// 是否合法的期货合约
    /// </summary>
    public bool IsBad
    {
        get
        {
            // A database entry with no trade code marks the contract bad even when the display
            // code and exchange are set.
            if (this.CodeModel is not null && string.IsNullOrEmpty(this.CodeModel.TradeCode))
            {
                return true;
            }
            return string.IsNullOrEmpty(_displayCode)
                   || this.Exchange == Exchange_F.Null;// 没有交易所就无法向云通服报价
        }
    }

    /// <summary>
    /// Starts as the raw constructor code. Init may replace it with the database display code or
    /// the CZCE four-digit month form.
    /// </summary>
    private string _displayCode;

    /// <summary>
    /// 显示的代码
    /// </summary>
    public string DisplayCode => _displayCode;

    /// <summary>
    /// 产品类型
    /// </summary>
    public ProductClass ProductClass { get; private set; } = ProductClass.Futures;

    /// <summary>
    /// 品种代码
    /// </summary>
    private string _varietyCode = string.Empty;
    /// <summary>
    /// Maps the market to an exchange through QuerySupport, then follows the same Init path as the
    /// other constructor.
    /// </summary>
    public Code_F(string code, Market market)
    {
        Exchange_F exchange = QuerySupport.GetExchange_F(code, market);
        Init(code, exchange);
    }

    public Code_F(string code, Exchange_F exchange)
    {
        Init(code, exchange);
    }

    /// <summary>
    /// GetVarietyCode must run first because it fills CodeModel, ProductClass, ExecutePrice,
    /// OptionSide and possibly TargetContract, and the later branches read all of these.
    /// </summary>
    private void Init(string code, Exchange_F exchange)
    {
        _displayCode = code;
        _exchange = exchange;
        _varietyCode = GetVarietyCode();

        string tasStr = string.Empty;
        // A database hit is used as is: its trade and display codes are taken directly, and none
        // of the exchange or CZCE rewriting below runs.
        if (this.CodeModel is not null)
        {
            InstrumentId = this.CodeModel.TradeCode;
            _displayCode = this.CodeModel.DisplayCode;
            if (CodeModel.ProductClass == ProductClass.StockOption || CodeModel.ProductClass == ProductClass.HighStockOption)
            {
                TargetContract = new Code_F(CodeModel.Subject, Exchange_F.Null);
            }
            return;
        }

        // With no variety entry the raw code is kept as InstrumentId, and a missing exchange falls
        // back to the stock-index lookup.
        if (!VarietyManager.VarietyInfos.TryGetValue(_varietyCode, out VarietyInfo? varietyInfo))
        {
            InstrumentId = code;
            if (_exchange == Exchange_F.Null)
            {
                _exchange = QuerySupport.GetStockIndexExchange(code);
            }
        }
        else
        {
            _exchange = varietyInfo.Market;
        }

        // CFFEX options get their underlying from QuerySupport, because SetOptionData builds no
        // TargetContract for CFFEX.
        if (_exchange == Exchange_F.CFFEX && ProductClass == ProductClass.StockOption)
        {
            TargetContract = QuerySupport.GetCFFEXOptionTarget(GetFutureVarietyCode());
        }

        // Spreads skip the CZCE rewriting, and every other exchange keeps the constructor code as
        // InstrumentId.
        if (_exchange == Exchange_F.CZCE && ProductClass != ProductClass.Spread)
        {
            if (ProductClass == ProductClass.StockOption)
            {
                // Digits are removed so the serial marker shows at the end; for example, letters
                // SRMSC keep "MS" between the month and the side letter.
                var code2 = DigitRegex().Replace(code, "");
                if (code2.EndsWith("MSC") || code2.EndsWith("MSP"))
                {
                    if (code2.Length > 2)
                    {
                        tasStr = "MS";
                    }
                }
                var side = OptionSide == OptionSide.Call ? "C" : "P";
                // The trade code joins the underlying's three-digit CZCE symbol, the MS marker,
                // the side letter and the strike, while the display code uses the four-digit
                // month. An underlying SR2501 with side Put and strike 5000 gives SR501P5000 and
                // SR2501P5000.
                InstrumentId = GetCZCESymbol(TargetContract!.InstrumentId, out string symbol2) + tasStr + side + ExecutePrice.ToString();
                _displayCode = symbol2 + tasStr + side + ExecutePrice.ToString();
            }
            else
            {
                InstrumentId = GetCZCESymbol(code, out _displayCode);
            }
        }
        else
        {
            InstrumentId = code;
        }
    }

    /// <summary>
    /// Splits the code into its letters and its digits to convert between CZCE's three-digit
    /// trading month and a four-digit display month. With three digits, the decade comes from
    /// server time yyMM. At 2405, SR501 gives 2000+501 = 2501, displayed as SR2501. SR312 gives
    /// 2312, which is below 2405, so 1000 is added and it displays as SR3312. In that branch the
    /// returned trade symbol is the input unchanged.
    /// </summary>
    private string GetCZCESymbol(string futureCode, out string displayCode)
    {
        string symbol = futureCode;
        displayCode = futureCode;
        string varietyCode = DigitRegex().Replace(futureCode, "");
        string str = LetterIgnoreCaseRegex().Replace(futureCode, "");
        if (int.TryParse(str, out int num) && num < 1000)
        {
            int result = 0;
            int.TryParse(DateTimeService.ServerTime.ToString("yyMM"), out result);
            num += result / 1000 * 1000;
            if (num < result)
            {
                num += 1000;
            }
            displayCode = varietyCode + num.ToString();
        }
        else
        {
            // With four digits the first digit is dropped for trading, so SR2501 becomes SR501
            // while the display keeps SR2501. A value of exactly 1000, or a code with no digits
            // (num stays 0), passes through unchanged.
            if (num > 1000)
            {
                //郑州交易所最新接口期货月份只支持3位,交易代码为: CZCE.CF.AP803--交易代码中月份只有打印依旧使用4位
#pragma warning disable S2589 // 布尔表达式不能为 "false"、永远不会为 "true"
                symbol = varietyCode + str.Substring(1, 3);
#pragma warning restore S2589 // 布尔表达式不能为 "false"、永远不会为 "true"
            }
        }
        return symbol;
    }
    public override string ToString()
    {
        return _displayCode;
    }

    /// <summary>
    /// Resolves and caches the variety code, and as it does so fills CodeModel, ProductClass, the
    /// exchange and the option fields. Once _varietyCode is non-empty, later calls return it with
    /// no lookup. An empty display code returns empty without querying the database.
    /// </summary>
    public string GetVarietyCode()
    {
        if (!string.IsNullOrEmpty(_varietyCode))
            return _varietyCode;

        if (string.IsNullOrEmpty(_displayCode))
            return string.Empty;

        CodeModel = CodeDBManager.GetCodeModel(_displayCode, _exchange);

        if (this.CodeModel != null)
        {
            this.ProductClass = CodeModel.ProductClass;
            if (!VarietyManager.VarietyInfos.TryGetValue(this.CodeModel.VarietyCode, out VarietyInfo? variety))
            {
                // A variety missing from VarietyManager falls back to the entry's market code, but
                // only when no exchange was given.
                if (_exchange == Exchange_F.Null)
                {
                    _exchange = QuerySupport.GetExchangeByMarketCode(CodeModel.MarketCode);
                }
            }
            else
            {
                _exchange = variety.Market;
            }

            if (ProductClass == ProductClass.StockOption || ProductClass == ProductClass.HighStockOption)
            {
                ExecutePrice = this.CodeModel.ExecutePrice;
                OptionSide = this.CodeModel.OptionSide;
            }
            _varietyCode = this.CodeModel.VarietyCode;
            return _varietyCode;
        }
        else if (_displayCode.Contains(' ') && _displayCode.Contains('&'))// 组合合约参考FIN-231，3位的期权牛市、熊市价差如IO2401C3000 - IO2401C3100
        {
            ProductClass = ProductClass.Spread;
            // The spread variety is the whole display code without digits, so spaces and '&' stay
            // in it.
            _varietyCode = DigitRegex().Replace(_displayCode, "");
            return _varietyCode;
        }
        else
        {
            // 这种情况下针对期权简码的处理
            _varietyCode = SetOptionData(DisplayCode);
        }

        // TAS and serial MS markers are removed to reach the base variety, so APTAS becomes AP. A
        // bare MS is kept because of the length check.
        if (!string.IsNullOrEmpty(_varietyCode))
        {
            _varietyCode = _varietyCode.Replace("TAS", "");
            if (_varietyCode.EndsWith("MS") && _varietyCode.Length > 2)
                _varietyCode = _varietyCode.Replace("MS", "");
        }
        return _varietyCode;

    }

    /// <summary>
    /// 设置期权的相关信息(只在期权合约有效)
    /// </summary>
    private string SetOptionData(string _displayCode)
    {
        // Walks the short code once. ASCII letters accumulate into the _varietyCode field, since
        // the parameter only shadows its name. Any character above 128 returns empty, and an
        // uppercase C or P at index 3 or later marks an option. For m2405-C-3000 the C at index 6
        // gives variety -m, underlying m2405, strike 3000 and side Call. A C or P at index 0 to 2
        // counts as a letter, so CF2501 stays a future with variety CF.
        char[] chars = _displayCode.ToCharArray();
        for (int i = 0; i < chars.Length; ++i)
        {
            char ch = chars[i];
            if (ch > 128)
            {
                return string.Empty;
            }
            else if (i >= 3 && (ch == 'C' || ch == 'P'))
            {
                // The leading '-' tags the variety as an option, and GetFutureVarietyCode strips
                // it again.
                _varietyCode = "-" + _varietyCode;
                this.ProductClass = ProductClass.StockOption;
                string target = _displayCode.Substring(0, i).Trim('-');
                if (target.EndsWith("MS") && target.Length > 2)
                {
                    target = target.Replace("MS", "");
                }
                if (_exchange != Exchange_F.CFFEX)
                {
                    // Builds the underlying as a separate Code_F, which runs its own lookup and
                    // Init.
                    TargetContract = new Code_F(target, _exchange);
                }
                if (double.TryParse(_displayCode.Substring(i + 1).Trim('-'), out double executePrice))
                {
                    ExecutePrice = executePrice;
                }
                OptionSide = ch == 'C' ? OptionSide.Call : OptionSide.Put;
            }
            else if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z'))
            {
                _varietyCode += ch;
            }
        }
        return _varietyCode;
    }

    /// <summary>
    /// 获取期货品种代码
    /// </summary>
    /// <returns>去掉前导'-'的品种代码</returns>
    public string GetFutureVarietyCode()
    {
        string varietyCode = GetVarietyCode();
        return varietyCode.TrimStart('-');
    }

    /// <summary>
    /// 获取品种名称
    /// </summary>
    /// <returns>中文名</returns>
    public string GetVarietyChineseName()
    {
        string varietyCode = GetVarietyCode();
        if (VarietyManager.VarietyInfos.TryGetValue(varietyCode, out VarietyInfo? varietyInfo))
        {
            return varietyInfo.Name;
        }
        return string.Empty;
    }


    /// <summary>
    /// 获取中文名称
    /// </summary>
    /// <returns></returns>
    public string GetChineseName()
    {
        if (this.CodeModel != null)
            return this.CodeModel.Name;

        // Options and spreads have no name made of variety and month, so their display code is
        // returned.
        if (this.ProductClass == ProductClass.StockOption || this.ProductClass == ProductClass.Spread)
        {
            return _displayCode;
        }

        // GetTimeStr strips only letters, so AP2501TAS yields 2501, and the TAS suffix is added
        // back below.
        string chineseName = GetVarietyChineseName() + GetTimeStr();

        if (IsTAS())
            chineseName += "TAS";

        return chineseName;
    }


    /// <summary>
    /// 合约的月份
    /// </summary>
    public string GetTimeStr()
    {
        if (string.IsNullOrEmpty(_displayCode))
        {
            return string.Empty;
        }

        return LetterIgnoreCaseRegex().Replace(_displayCode, "");
    }

    /// <summary>
    /// 是否TAS合约
    /// </summary>
    /// <returns>true-TAS合约，false-不是</returns>
    public bool IsTAS()
    {
        if (string.IsNullOrEmpty(_displayCode))
        {
            return false;
        }

        if (_displayCode.EndsWith("TAS"))
            return true;

        return false;
    }

    /// <summary>
    /// 串行合约
    /// </summary>
    /// <returns>true-串行合约，false-不是</returns>
    public bool IsSerial()
    {
        var code = _displayCode;
        // Digits are removed first, so SR2501MSC5000 reduces to SRMSC and counts as serial.
        code = DigitRegex().Replace(code, "");
        if (code.EndsWith("MSP") || code.EndsWith("MSC"))
            return true;

        return false;
    }
    public bool IsStockOption()
    {
        // Decided only by the database market code, so a code with no CodeModel is never a stock
        // option here.
        return CodeModel is not null && (CodeModel.MarketCode == Markets.SHANGFOption.ToString() || CodeModel.MarketCode == Markets.SHENFOption.ToString());
    }

    public bool IsStockOptionSubject()
    {
        return CodeModel is not null && (CodeModel.MarketCode == Markets.ShanghaiFund.ToString() || CodeModel.MarketCode == Markets.ShenzhenFund.ToString());
    }

    /// <summary>
    /// 是否为均价期货
    /// </summary>
    public bool IsMaFutures()
    {
        return CodeModel is not null && (CodeModel.MarketCode == Markets.DaLianAvgFutures.ToString());
    }


    /// <summary>
    /// 查询流动性数据需要用到的期货合约数据
    /// </summary>
    /// <returns></returns>
    public string GetTASFutureSymbol()
    {
        if(InstrumentId.EndsWith("TAS"))
        {
            // Replace removes every TAS occurrence, not just a trailing one.
            return InstrumentId.Replace("TAS", "");
        }

        return InstrumentId;
    }
    /// <summary>
    /// 获取组合合约的单腿/子合约
    /// </summary>
    /// <param name="index">下标</param>
    /// <returns>返回对应下标的合约，下标不存在时，返回空</returns>
    public string? GetLegSymbol(int index)
    {
        string? result = null;
        if (ProductClass == ProductClass.Spread)
        {
            // Expects a prefix, a space and legs joined by '&'. For X a2405&a2409, index 1 gives
            // a2409, and an index outside the legs gives null.
            var reg = InstrumentId.Split(' ')[1].Split('&');
            if (index >= 0 && index < reg.Length)
            {
                result = reg[index];
            }
        }
        return result;
    }

    /// <summary>
    /// 相等比较
    /// </summary>
    /// <param name="obj">待比较项</param>
    /// <returns>比较结果</returns>
    public override bool Equals(object? obj)
    {
        if (obj == null)
            return false;

        if (obj is Code_F tag)
        {
            // Reads the Exchange getter, so comparing can trigger lazy exchange resolution.
            return this.InstrumentId == tag.InstrumentId && this.Exchange == tag.Exchange;
        }
        return false;
    }

    public override int GetHashCode()
    {
        // Combines the same two values that Equals and == compare, so equal contracts hash alike.
        return this.Exchange.GetHashCode() + InstrumentId.GetHashCode();
    }

    /// <summary>
    /// 相等判断运算符重载
    /// </summary>
    /// <param name="lhs">左操作数</param>
    /// <param name="rhs">右操作数</param>
    /// <returns>比较结果</returns>
    public static bool operator ==(Code_F? lhs, Code_F? rhs)
    {
        if (lhs is null)
        {
            return rhs is null;
        }

        if (rhs is null)
        {
            return false;
        }

        return lhs.Exchange == rhs.Exchange && lhs.InstrumentId == rhs.InstrumentId;
    }

    /// <summary>
    /// 不等判断运算符重载
    /// </summary>
    /// <param name="lhs">左操作数</param>
    /// <param name="rhs">右操作数</param>
    /// <returns>比较结果</returns>
    public static bool operator !=(Code_F? lhs, Code_F? rhs)
    {
        return !(lhs == rhs);
    }

    /// <summary>
    /// Strips ASCII digits, leaving the letters of a code.
    /// </summary>
    [GeneratedRegex("[0-9]")]
    private static partial Regex DigitRegex();

    /// <summary>
    /// Strips ASCII letters of either case, leaving the month digits.
    /// </summary>
    [GeneratedRegex("[a-z]", RegexOptions.IgnoreCase)]
    private static partial Regex LetterIgnoreCaseRegex();
}
