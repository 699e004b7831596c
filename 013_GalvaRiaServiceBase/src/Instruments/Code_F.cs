/*
 * Represents a futures, option or arbitrage contract code and works out its exchange, variety,
 * product class and trading identifier from the code string. Each constructor calls Init, which
 * first runs GetVarietyCode. That method looks the code up in CodeDBManager. When no record
 * exists, it treats a code with a space and '&' as an arbitrage pair, and otherwise scans the
 * characters in SetOptionData for an option marker. Init then settles the exchange from
 * VarietyManager and, for CZCE contracts without a code record, converts between three- and
 * four-digit year-month forms. Option contracts hold their underlying as another Code_F, and
 * equality and hashing use InstrumentId and Exchange.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using System.Text.RegularExpressions;

namespace GalvaRia.ServiceBase.Instruments
{
    /// <summary>
    /// 证券代码类,描述了一支证券中所需的全面信息.
    /// </summary>
    public class Code_F : ICodeF
    {
        /// <summary>
        /// Shared sentinel with an empty code and no exchange, so IsBad is true for it.
        /// </summary>
        public static readonly Code_F BadValue = new Code_F("", Exchange_F.NONE);

        public string InstrumentId { get; private set; } = string.Empty;

        public Exchange_F Exchange
        {
            get
            {
                // When no exchange is known yet, the getter tries the variety table and stores any
                // market it finds, so later reads, Equals and GetHashCode see the resolved value.
                if (this._exchange == Exchange_F.NONE)
                {
                    string varietyCode = this.GetVarietyCode();
                    if (VarietyManager.VarietyInfos.ContainsKey(varietyCode))
                    {
                        this._exchange = VarietyManager.VarietyInfos[varietyCode].Market;
                    }
                }

                return this._exchange;
            }

            set
            {
                this._exchange = value;
            }
        }

        /// <summary>
        /// A code is bad when its database record has an empty trade code, when it has no display
        /// code, or when the exchange still resolves to NONE after the getter's lookup.
        /// </summary>
        public bool IsBad
        {
            get
            {
                if (this.CodeModel != null && string.IsNullOrEmpty(this.CodeModel.TradeCode))
                {
                    return true;
                }
                return string.IsNullOrEmpty(this._displayCode) || this.Exchange == Exchange_F.NONE;
            }
        }

        public string DisplayCode => this._displayCode;

        public ProductClass ProductClass { get; private set; } = ProductClass.Futures;

        public CodeModel? CodeModel { get; private set; }

        public Code_F? TargetContract { get; private set; }

        ICodeF? ICodeF.TargetContract => this.TargetContract;

        public OptionSide OptionSide { get; set; }

        public double ExecutePrice { get; private set; }

        /// <summary>
        /// The market is mapped to an Exchange_F first, so both constructors end in the same Init
        /// path.
        /// </summary>
        public Code_F(string code, Model.Market market)
        {
            Exchange_F exchange_F = QuerySupport.GetExchange_F(code, market);
            this.Init(code, exchange_F);
        }

        public Code_F(string code, Exchange_F exchange)
        {
            this.Init(code, exchange);
        }

        private void Init(string code, Exchange_F exchange)
        {
            this._displayCode = code;
            this._exchange = exchange;
            // GetVarietyCode runs before anything else, because it fills CodeModel, ProductClass,
            // ExecutePrice, OptionSide and sometimes TargetContract and the exchange, and the
            // steps below read all of them.
            this._varietyCode = this.GetVarietyCode();
            string strCZCEVariety = string.Empty;

            // A database record is taken as authoritative: its trade and display codes are used as
            // they are, and the CZCE rewriting below is skipped.
            if (this.CodeModel != null)
            {
                this.InstrumentId = this.CodeModel.TradeCode;
                this._displayCode = this.CodeModel.DisplayCode;
                if (this.CodeModel.ProductClass == ProductClass.Option ||
                    this.CodeModel.ProductClass == ProductClass.StockOption)
                {
                    this.TargetContract = new Code_F(this.CodeModel.Subject, Exchange_F.NONE);
                }

                return;
            }

            // An unknown variety keeps the code as the instrument id and may still get an exchange
            // from the stock-index lookup. A known variety overrides whatever exchange the caller
            // passed.
            if (!VarietyManager.VarietyInfos.TryGetValue(this._varietyCode, out VarietyInfo varietyInfo))
            {
                this.InstrumentId = code;
                if (this._exchange == Exchange_F.NONE)
                {
                    this._exchange = QuerySupport.GetStockIndexExchange(code);
                }
            }
            else
            {
                this._exchange = varietyInfo.Market;
            }

            // CFFEX options get their underlying from QuerySupport, since SetOptionData skips
            // building one for CFFEX.
            if (this._exchange == Exchange_F.CFFEX && this.ProductClass == ProductClass.Option)
            {
                this.TargetContract = QuerySupport.GetCFFEXOptionTarget(this.GetFutureVarietyCode());
            }

            // CZCE codes other than arbitrage pairs are rewritten into CZCE's three-digit month
            // form, with the four-digit form kept for display.
            if (this._exchange == Exchange_F.CZCE && this.ProductClass != ProductClass.Arbitrage)
            {
                if (this.ProductClass == ProductClass.Option)
                {
                    // With digits stripped, "SR409MSC5000" becomes "SRMSC", so the serial marker
                    // "MS" is put back into the rebuilt symbol.
                    string varietyCode = Regex.Replace(code, @"[0-9]", "");
                    if (varietyCode.EndsWith("MSC") || varietyCode.EndsWith("MSP"))
                    {
                        if (varietyCode.Length > 2)
                        {
                            strCZCEVariety = "MS";
                        }
                    }

                    string strDisplayCode;
                    // The option symbol is rebuilt from the underlying's CZCE symbol: for
                    // underlying "SR409", a call at 5000 gives instrument id "SR409C5000".
                    string CZCESymbol = GetCZCESymbol(this.TargetContract.InstrumentId, out strDisplayCode);
                    string strSide = this.OptionSide == OptionSide.Call ? "C" : "P";
                    this.InstrumentId = CZCESymbol + strCZCEVariety + strSide + this.ExecutePrice.ToString();
                    this._displayCode = strDisplayCode + strCZCEVariety + strSide + this.ExecutePrice.ToString();
                }
                else
                {
                    // Futures codes pass through GetCZCESymbol, which also replaces the display
                    // code.
                    this.InstrumentId = GetCZCESymbol(code, out this._displayCode);
                }
            }
            else
            {
                this.InstrumentId = code;
            }
        }

        /// <summary>
        /// Splits the code into letters and digits and converts between a three-digit and a
        /// four-digit year-month. The returned value is the exchange symbol, and displayCode gets
        /// the four-digit form.
        /// </summary>
        private string GetCZCESymbol(string futureCode, out string displayCode)
        {
            string result = futureCode;
            displayCode = futureCode;
            string strCode = Regex.Replace(futureCode, @"[0-9]", "");
            string strDate = Regex.Replace(futureCode, "[a-z]", "", RegexOptions.IgnoreCase);
            // A three-digit date gets the thousands of the server's yyMM added, plus 1000 more if
            // the result is earlier than now. For 409 with yyMM 2603: 409 + 2000 = 2409, which is
            // below 2603, so the display code becomes "SR3409".
            if (int.TryParse(strDate, out int nDate) && nDate < 1000)
            {
                int nNowYMD = 0;
                int.TryParse(DateTimeService.ServerTime.ToString("yyMM"), out nNowYMD);
                nDate += (nNowYMD / 1000) * 1000;
                if (nDate < nNowYMD)
                {
                    nDate += 1000;
                }

                displayCode = strCode + nDate.ToString();
            }
            else if (nDate > 1000)
            {
                // A four-digit date drops its first digit: "SR2409" gives symbol "SR409" and keeps
                // "SR2409" for display. Text that fails to parse leaves both values unchanged.
                result = strCode + strDate.Substring(1, 3);
            }

            return result;
        }

        /// <summary>
        /// 返回证券的代码.
        /// </summary>
        /// <returns>证券的代码.</returns>
        public override string ToString()
        {
            return this._displayCode;
        }

        /// <summary>
        /// 获取期货品种 
        /// 支持格式rb1605 CF1509 SPD a1511&a1512 iopt1582 -AL1509
        /// 如果获取失败返回 string.empty
        /// </summary>
        /// <returns></returns>
        public string GetVarietyCode()
        {
            // The variety code is cached after the first resolution, so later calls return it
            // without a database lookup.
            if (!string.IsNullOrEmpty(this._varietyCode))
            {
                return this._varietyCode;
            }

            if (string.IsNullOrEmpty(this._displayCode))
            {
                return string.Empty;
            }

            // Looking up the record here also fills ProductClass, the exchange and, for options,
            // strike and side as side effects that Init depends on.
            this.CodeModel = CodeDBManager.GetCodeModel(this._displayCode, this._exchange);
            if (this.CodeModel != null)
            {
                this.ProductClass = this.CodeModel.ProductClass;
                if (!VarietyManager.VarietyInfos.TryGetValue(this.CodeModel.VarietyCode, out VarietyInfo varietyInfo))
                {
                    if (this._exchange == Exchange_F.NONE)
                    {
                        this._exchange = QuerySupport.GetExchangeByMarketCode(this.CodeModel.MarketCode);
                    }
                }
                else
                {
                    this._exchange = varietyInfo.Market;
                }

                if (this.ProductClass == ProductClass.Option ||
                    this.ProductClass == ProductClass.StockOption)
                {
                    this.ExecutePrice = this.CodeModel.ExecutePrice;
                    this.OptionSide = this.CodeModel.OptionSide;
                }

                this._varietyCode = this.CodeModel.VarietyCode;
                return this._varietyCode;
            }

            // Arbitrage codes such as "SPD a1511&a1512" keep every letter and separator except
            // digits as their variety code.
            if (this._displayCode.Contains(" ") && this._displayCode.Contains("&"))
            {
                this.ProductClass = ProductClass.Arbitrage;
                this._varietyCode = Regex.Replace(this._displayCode, @"[0-9]", "");
                return this._varietyCode;
            }

            this._varietyCode = this.SetOptionData(this.DisplayCode);
            if (!string.IsNullOrEmpty(this._varietyCode))
            {
                // Strips the "TAS" suffix from the variety and removes "MS" from serial-option
                // varieties, so "-SRMS" becomes "-SR".
                this._varietyCode = this._varietyCode.Replace("TAS", "");
                if (this._varietyCode.EndsWith("MS") && this._varietyCode.Length > 2)
                {
                    this._varietyCode = this._varietyCode.Replace("MS", "");
                }
            }

            return this._varietyCode;
        }

        /// <summary>
        /// Scans the code, collecting ASCII letters into _varietyCode. A 'C' or 'P' at position 3
        /// or later marks an option: the text before it becomes the underlying, and the text after
        /// it becomes the strike.
        /// </summary>
        private string SetOptionData(string _displayCode)
        {
            for (int i = 0; i < _displayCode.Length; i++)
            {
                char chr = _displayCode[i];
                // Any character above 128 makes the whole code yield an empty variety.
                if (chr > 128)
                {
                    // 如果发现中文字符,则无效
                    return string.Empty;
                }

                // Positions 0 to 2 are never taken as option markers, so varieties that begin with
                // C or P, such as "CF409", stay futures.
                if (i >= 3)
                {
                    if (chr == 'C' || chr == 'P')
                    {
                        // A leading "-" on the variety marks it as an option variety, and
                        // GetFutureVarietyCode removes it.
                        this._varietyCode = "-" + this._varietyCode;
                        this.ProductClass = ProductClass.Option;
                        // For "SR409C5000" the underlying is "SR409" and the strike parses as
                        // 5000. Dashes around both parts are trimmed, and a trailing "MS" is
                        // removed from the underlying.
                        string targetCode = _displayCode.Substring(0, i).Trim('-');
                        if (targetCode.EndsWith("MS") && targetCode.Length > 2)
                        {
                            targetCode = targetCode.Replace("MS", "");
                        }

                        // Building the underlying runs the full constructor on it, including its
                        // own database and variety lookups.
                        if (this._exchange != Exchange_F.CFFEX)
                        {
                            this.TargetContract = new Code_F(targetCode, this._exchange);
                        }

                        if (double.TryParse(_displayCode.Substring(i + 1).Trim('-'), out double dprice))
                        {
                            this.ExecutePrice = dprice;
                        }

                        this.OptionSide = chr == 'C' ? OptionSide.Call : OptionSide.Put;
                        // The marker letter is not added to the variety. The scan continues, so
                        // later letters are still collected.
                        continue;
                    }
                }

                if ((chr >= 'A' && chr <= 'Z') || (chr >= 'a' && chr <= 'z'))
                {
                    this._varietyCode += chr;
                }
            }

            return this._varietyCode;
        }

        /// <summary>
        /// 获取期货品种，去除了品种前面的-
        /// </summary>
        /// <returns></returns>
        public string GetFutureVarietyCode()
        {
            return this.GetVarietyCode().TrimStart('-');
        }

        /// <summary>
        /// 品种中文名
        /// </summary>
        /// <returns></returns>
        public string GetVarietyChineseName()
        {
            string key = this.GetVarietyCode();
            if (!VarietyManager.VarietyInfos.ContainsKey(key))
            {
                return string.Empty;
            }

            return VarietyManager.VarietyInfos[key].Name;
        }

        public string GetChineseName()
        {
            if (this.CodeModel != null)
            {
                return this.CodeModel.Name;
            }

            if (this.ProductClass == ProductClass.Option || this.ProductClass == ProductClass.Arbitrage)
            {
                // 期权合约名就是代码
                return this._displayCode;
            }

            // The name is built from the variety's name plus the code with its letters removed,
            // for example the name of "rb" followed by "2405" for "rb2405", and "TAS" is appended
            // for TAS codes.
            string chineseName = this.GetVarietyChineseName() + this.GetTimeStr();
            if (!this.IsTAS())
            {
                return chineseName;
            }

            return chineseName + "TAS";
        }

        public string GetTimeStr()
        {
            if (string.IsNullOrEmpty(this._displayCode))
            {
                return string.Empty;
            }

            return Regex.Replace(this._displayCode, @"[a-z]", "", RegexOptions.IgnoreCase);
        }

        public bool IsTAS()
        {
            if (string.IsNullOrEmpty(this._displayCode))
            {
                return false;
            }

            if (this._displayCode.EndsWith("TAS"))
            {
                return true;
            }
            return false;
        }

        public bool IsSerial()
        {
            // A serial option is one whose digit-free display code ends in "MSP" or "MSC".
            string varietyCode = this._displayCode;
            varietyCode = Regex.Replace(varietyCode, @"[0-9]", "");
            if (varietyCode.EndsWith("MSP") || varietyCode.EndsWith("MSC"))
            {
                return true;
            }

            return false;
        }

        public bool IsStockOption()
        {
            return this.CodeModel != null && (this.CodeModel.MarketCode == Markets.SHANGFOption.ToString() ||
                this.CodeModel.MarketCode == Markets.SHENFOption.ToString());
        }

        public bool IsStockOptionSubject()
        {
            return this.CodeModel != null && (this.CodeModel.MarketCode == Markets.ShanghaiFund.ToString() ||
                this.CodeModel.MarketCode == Markets.ShenzhenFund.ToString());
        }

        public bool IsMaFutures()
        {
            return this.CodeModel != null && this.CodeModel.MarketCode == Markets.DaLianAvgFutures.ToString();
        }

        /// <summary>
        /// Removes every "TAS" occurrence from the instrument id, not only a trailing one.
        /// </summary>
        public string GetTASFutureSymbol()
        {
            if (InstrumentId.EndsWith("TAS"))
            {
                return InstrumentId.Replace("TAS", "");
            }

            return InstrumentId;
        }

        public string? GetLegSymbol(int index)
        {
            string? result = null;
            if (this.ProductClass == ProductClass.Arbitrage)
            {
                // The legs follow the first space, separated by '&'. For "SPD a1511&a1512", index
                // 1 gives "a1512", and an index out of range gives null.
                string[] legs = this.InstrumentId.Split(' ')[1].Split('&');
                if (index >= 0 && index < legs.Length)
                {
                    result = legs[index];
                }
            }

            return result;
        }

        private Exchange_F _exchange = Exchange_F.NONE;
        private string _displayCode;
        private string _varietyCode = string.Empty;

        public override bool Equals(object? obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (obj is Code_F)
            {
                var c1 = obj as Code_F;
                return this.InstrumentId == c1!.InstrumentId && this.Exchange == c1.Exchange;
            }

            return false;
        }

        /// <summary>
        /// Uses the same two members as Equals and ==, so equal codes hash alike. Both read
        /// Exchange through its getter, which may resolve it lazily.
        /// </summary>
        public override int GetHashCode()
        {
            return Exchange.GetHashCode() + this.InstrumentId.GetHashCode();
        }

        public static bool operator ==(Code_F? lhs, Code_F? rhs)
        {
            if ((object?)lhs == null)
            {
                return (object?)rhs == null;
            }
            if ((object?)rhs == null)
            {
                return false;
            }

            return lhs.Exchange == rhs.Exchange && lhs.InstrumentId == rhs.InstrumentId;
        }

        public static bool operator !=(Code_F? lhs, Code_F? rhs)
        {
            return !(lhs == rhs);
        }
    }
}
