/*
 * Turns exchange contract symbols into display codes, mainly for CZCE symbols whose year is a
 * single digit. GetDisplayCode first asks the code table and, failing that, widens a three-digit
 * year-month to four digits using the trade time. ConvertToFourSymbol sends CZCE arbitrage symbols
 * to ProcessArbitrageToFour and splits option symbols so that only the underlying part is widened.
 * ArbitrageConvertToExchangeSymbol builds a spread symbol with a type prefix, and IsSameVariety
 * compares two varieties. Both take variety codes from the code table and fall back to the first
 * letter run of each symbol.
 */
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Model;
using System;
using System.Text.RegularExpressions;
using GalvaRia.Util;

namespace GalvaRia.ServiceBase.Instruments
{
    /// <summary>
    /// 信息模块的API接口类
    /// </summary>
    public class CodeConvert
    {
        /// <summary>
        /// Resolves a display code for one symbol, trying a code table lookup first and date
        /// arithmetic second.
        /// </summary>
        public static string GetDisplayCode(string symbol, GalvaRia.Model.Exchange_F exchange, DateTime tradeTime)
        {
            // A code table hit returns the stored display code as is, and no date arithmetic is
            // done.
            CodeModel codeModel = CodeDBManager.GetCodeModel(symbol, exchange);
            if (codeModel != null)
            {
                return codeModel.DisplayCode;
            }

            // cleanedSymbol keeps everything but the digits and numbersSymbol keeps everything but
            // ASCII letters, so "SR601" gives "SR" and "601".
            string cleanedSymbol = Regex.Replace(symbol, "[0-9]", "", RegexOptions.IgnoreCase);
            string numbersSymbol = Regex.Replace(symbol, "[a-z]", "", RegexOptions.IgnoreCase);

            // Only a leftover that parses as an integer below 1000 is widened. Four-digit codes,
            // or leftovers with other characters, fall through and are returned unchanged.
            int symbolNum = 0;
            // 替换数字
            if (int.TryParse(numbersSymbol, out symbolNum) && symbolNum < 1000)
            {
                int target = 0;
                // 判断时间
                int.TryParse(tradeTime.ToString("yyMM"), out target);

                // The decade of the trade time is added. With trade time March 2025, target is
                // 2503 and "SR601" gives 601 + 2000 = 2601, so the result is "SR2601".
                symbolNum = symbolNum + (target / 1000) * 1000;
                // A result earlier than the trade month is moved on by 1000. For example, 501 +
                // 2000 = 2501 is below 2503, so the result becomes 3501.
                if (symbolNum < target)
                {
                    symbolNum = symbolNum + 1000;
                }

                return cleanedSymbol + symbolNum.ToString();
            }

            return symbol;
        }

        /// <summary>
        /// 合约代码三位年月转为四位显示代码
        /// </summary>
        public static string ConvertToFourSymbol(string symbol, GalvaRia.Model.Exchange_F exchange, DateTime tradeTime)
        {
            Code_F code = new Code_F(symbol, exchange);
            // Only CZCE symbols are converted. Unparseable or empty symbols, and symbols for any
            // other exchange, come back unchanged.
            if (code.IsBad || string.IsNullOrEmpty(symbol) || exchange != Exchange_F.CZCE) return symbol;
            if (code.ProductClass == ProductClass.Arbitrage)
            {
                return ProcessArbitrageToFour(symbol, exchange, tradeTime);
            }

            if (code.ProductClass == ProductClass.Option)
            {
                if (code.CodeModel != null) return code.CodeModel.DisplayCode;
                // Splits an option symbol into underlying and strike part. "SR601C5000" gives
                // "SR601" and "C5000", and only the first part is widened. When the symbol does
                // not match, the whole symbol goes to GetDisplayCode below.
                string pattern = @"^([a-zA-Z]+\d+)([a-zA-Z]*\d+)$";
                Match match = Regex.Match(symbol, pattern);
                if (match.Success)
                {
                    string part1 = match.Groups[1].Value;
                    string part2 = match.Groups[2].Value;
                    return GetDisplayCode(part1, exchange, tradeTime) + part2;
                }
            }

            return GetDisplayCode(symbol, exchange, tradeTime);
        }
        /// <summary>
        /// 套利合约代码转为两腿的显示代码
        /// </summary>
        public static string ProcessArbitrageToFour(string sourceCodeStr, GalvaRia.Model.Exchange_F exchange, DateTime exchangeTime)
        {
            // Expects "TYPE LEFT&RIGHT", for example "SPD SR601&SR605". The type prefix is kept
            // and each leg is replaced by its stored display code. The symbol is returned
            // unchanged when the shape does not fit, when the legs cannot be resolved, or when
            // either leg has no code model.
            string[] tArry = sourceCodeStr.Split(' ');
            if (tArry.Length < 2) return sourceCodeStr;
            string[] symbols = tArry[1].Split('&');
            if (symbols.Length < 2) return sourceCodeStr;
            Code_F leftCode, rightCode;
            if (!new Code_F(sourceCodeStr, exchange).TryGetLegCodes(out leftCode, out rightCode)) return sourceCodeStr;
            if (leftCode?.CodeModel != null && rightCode?.CodeModel != null)
            {
                return $"{tArry[0]} {leftCode.CodeModel.DisplayCode}&{rightCode.CodeModel.DisplayCode}";
            }

            return sourceCodeStr;
        }

        /// <summary>
        /// 套利合约
        /// </summary>
        /// <param name="leftSymbol">套利key Zn9101</param>
        /// <param name="rightSymbol">套利key Zn9203</param>
        /// <param name="exchange">交易所</param>
        public static string ArbitrageConvertToExchangeSymbol(string leftSymbol, string rightSymbol, GalvaRia.Model.Exchange_F exchange)
        {
            // Both varieties start empty. If the code table knows only one leg, both legs use the
            // letter fallback.
            string leftVariety = string.Empty;
            string rightVariety = string.Empty;
            var leftCode = CodeDBManager.GetCodeModel(leftSymbol, exchange);
            var rightCode = CodeDBManager.GetCodeModel(rightSymbol, exchange);
            if (leftCode != null && rightCode != null)
            {
                leftVariety = leftCode.VarietyCode;
                rightVariety = rightCode.VarietyCode;
                //@来去掉平均价后缀
                if (leftCode.MarketNumber == Markets.DaLianAvgFutures.ToString())
                {
                    // This Replace is case-sensitive, whereas IsSameVariety lowercases first.
                    leftVariety = leftVariety.Replace("maf", "");
                }
                if (rightCode.MarketNumber == Markets.DaLianAvgFutures.ToString())
                {
                    rightVariety = rightVariety.Replace("maf", "");
                }
            }
            else
            {
                // Each variety is the first run of letters, so "ZC601" gives "ZC". If either
                // symbol has no letters, both varieties stay empty, compare equal and pick the
                // same-variety type.
                var leftMatches = Regex.Matches(leftSymbol, @"[a-zA-Z]+");
                var rightMatches = Regex.Matches(rightSymbol, @"[a-zA-Z]+");
                if (leftMatches.Count > 0 && rightMatches.Count > 0)
                {
                    leftVariety = leftMatches[0].Value;
                    rightVariety = rightMatches[0].Value;
                }
            }

            string type;
            // CZCE uses "SPD" for same-variety spreads and "IPS" for cross-variety spreads. Any
            // other exchange uses "SP" and "SPC". For example, "ZC601" and "ZC605" on CZCE give
            // "SPD ZC601&ZC605".
            switch (exchange)
            {
                case GalvaRia.Model.Exchange_F.CZCE:
                    type = leftVariety == rightVariety ? "SPD" : "IPS";
                    break;
                default:
                    type = leftVariety == rightVariety ? "SP" : "SPC";
                    break;
            }
            return $"{type} {leftSymbol}&{rightSymbol}";
        }

        /// <summary>
        /// 1.区分是不是相同的品种，'合约品种'相同返回true，不同返回false
        /// 2.相同的市场：按照品种判别(如玻璃2201-2311，相同)
        /// 3.不同的市场：按照symbol判别(如中行原油-内行原油，相同)
        /// </summary>
        /// <param name="leftSymbol">左边柜台代码</param>
        /// <param name="rightSymbol">右边柜台代码</param>
        /// <param name="exchangeLeft">左边交易所</param>
        /// <param name="exchangeRight">右边交易所</param>
        /// <returns></returns>
        public static bool IsSameVariety(string leftSymbol, Exchange_F exchangeLeft, string rightSymbol, Exchange_F exchangeRight)
        {
            // Null or empty input is never the same variety.
            if (string.IsNullOrEmpty(leftSymbol) || string.IsNullOrEmpty(rightSymbol)) return false;
            string leftVariety = string.Empty;
            string rightVariety = string.Empty;
            // Only the lookup uses the trimmed symbol. The letter fallback works on the raw
            // symbols, which only matters for letters.
            var leftCode = CodeDBManager.GetCodeModel(leftSymbol.Trim(), exchangeLeft);
            var rightCode = CodeDBManager.GetCodeModel(rightSymbol.Trim(), exchangeRight);
            if (leftCode != null && rightCode != null)
            {
                leftVariety = leftCode.VarietyCode;
                rightVariety = rightCode.VarietyCode;
                //@来去掉平均价后缀
                if (leftCode.MarketNumber == Markets.DaLianAvgFutures.ToString())
                {
                    leftVariety = leftVariety.ToLower().Replace("maf", "");
                }
                if (rightCode.MarketNumber == Markets.DaLianAvgFutures.ToString())
                {
                    rightVariety = rightVariety.ToLower().Replace("maf", "");
                }
            }
            else
            {
                var leftMatches = Regex.Matches(leftSymbol, @"[a-zA-Z]+");
                var rightMatches = Regex.Matches(rightSymbol, @"[a-zA-Z]+");
                if (leftMatches.Count > 0 && rightMatches.Count > 0)
                {
                    leftVariety = leftMatches[0].Value;
                    rightVariety = rightMatches[0].Value;
                }
            }

            // Equals is ordinal and case-sensitive, and only average-price varieties are
            // lowercased before it. Two symbols without letters that are both missing from the
            // table compare as equal.
            return leftVariety.Equals(rightVariety);
        }
    }
}
