/*
 * Converts exchange contract symbols between forms: it expands three-digit year-month codes to
 * four digits, rebuilds spread symbols with the proper prefix, and compares the varieties of two
 * symbols. Each conversion first asks CodeDBManager.GetCodeModel for a stored record and uses its
 * DisplayCode or VarietyCode. Only when that fails does it fall back to regex parsing of the
 * symbol's letters and digits. CodeCreator is a small factory that returns Code_F instances
 * through the ICodeF interface.
 */
using GalvaRia.ServiceBase.MarketData;
using System;
using System.Text.RegularExpressions;
using GalvaRia.Model;
using GalvaRia.Util;
using GalvaRia.Logging;
using System.Runtime.CompilerServices;
using GalvaRia.Http;
using System.Text.Json;
using GalvaRia.Interface.Trade;
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using GalvaRia.Interface;
using Serilog.Events;
using GalvaRia.Model.Informations;

namespace GalvaRia.ServiceBase.Instruments
{
    public partial class CodeConvert
    {

        public static string GetDisplayCode(string symbol, Exchange_F exchange, DateTime tradeTime)
        {
            // A stored record wins; the date arithmetic below runs only when the lookup finds
            // nothing.
            var codemodel = CodeDBManager.GetCodeModel(symbol, exchange);

            if (codemodel != null)
            {
                return codemodel.DisplayCode;
            }

            var nosubStr = DigitIgnoreCaseRegex.Replace(symbol, "");
            var numStr = LetterIgnoreCaseRegex.Replace(symbol, "");
            // Example: "jd605" with a trade time in March 2025 gives letters "jd", digits 605 and
            // yymm 2503. Then 2503 / 1000 * 1000 = 2000, so 605 becomes 2605. That is not below
            // 2503, so the result is "jd2605". A result below the trade month has 1000 added.
            if (int.TryParse(numStr, out int num2) && num2 < 1000)
            {
                int.TryParse(tradeTime.ToString("yyMM"), out int yymm);
                num2 = num2 + (yymm / 1000 * 1000);
                if (num2 < yymm)
                {
                    num2 += 1000;
                }

                return nosubStr + num2.ToString();
            }

            // A symbol with a four-digit or longer number, or with no parsable digits, is returned
            // unchanged.
            return symbol;
        }

        /// <summary>
        /// 转换合约代号，将3位合约转换为4位合约
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="exchange"></param>
        /// <param name="tradeTime"></param>
        /// <returns></returns>
        public static string ConvertToFourSymbol(string symbol, Exchange_F exchange, DateTime tradeTime)
        {
            var codeF = new Code_F(symbol, exchange);
            // Only DCE symbols are converted; a bad or empty symbol, or any other exchange, is
            // returned as given.
            if (codeF.IsBad || string.IsNullOrEmpty(symbol) || exchange != Exchange_F.DCE)
            {
                return symbol;
            }

            if (codeF.ProductClass == ProductClass.ArbitrageType)
            {
                return ProcessArbitrageToFour(symbol, exchange, tradeTime);
            }

            if (codeF.ProductClass == ProductClass.OPT)
            {
                if (codeF.CodeModel != null)
                {
                    return codeF.CodeModel.DisplayCode;
                }

                // Example: a DCE option "jd605C340" with no stored record splits into "jd605" and
                // "C340", giving "jd2605C340" for a March 2025 trade time.
                var pattern = @"^([a-zA-Z]+\d+)([a-zA-Z]*\d+)$";
                var match = System.Text.RegularExpressions.Regex.Match(symbol, pattern);
                if (match.Success)
                {
                    // 第一部分 jd2605（期货部分）
                    var futurePart = match.Groups[1].Value;
                    // 第二部分 C340（期权部分）
                    var optionPart = match.Groups[2].Value;
                    return GetDisplayCode(futurePart, exchange, tradeTime) + optionPart;
                }
            }

            return GetDisplayCode(symbol, exchange, tradeTime);
        }

        /// <summary>
        /// 将SR2603 C123价差组合中的SR2603转换为SR2503 C123,以满足DCE计算价差的格式
        /// </summary>
        /// <param name="sourceCodeStr">源合约如SP jd2501&lh2501</param>
        /// <param name="exchange">交易所</param>
        /// <param name="exchangeTime">交易所代码完整时间</param>
        /// <returns>转完成的合约代码</returns>
        public static string ProcessArbitrageToFour(string sourceCodeStr, Exchange_F exchange, DateTime exchangeTime)
        {
            // Expects "PREFIX leg1&leg2". A symbol without a space or without '&' is returned
            // unchanged.
            string[] parts = sourceCodeStr.Split(' ');
            if (parts.Length < 2)
            {
                return sourceCodeStr;
            }

            var hasTwoLeg = parts[1].Split('&');
            if (hasTwoLeg.Length < 2)
            {
                return sourceCodeStr;
            }

            if (!new Code_F(sourceCodeStr, exchange).TryGetLegCodes(out var code1, out var code2))
            {
                return sourceCodeStr;
            }

            // Both legs must have stored records; otherwise the symbol is returned unchanged, and
            // no leg is converted by date.
            if (code1?.CodeModel != null && code2?.CodeModel != null)
            {
                var code1Str = code1.CodeModel.DisplayCode;
                var code2Str = code2.CodeModel.DisplayCode;
                return $"{parts[0]} {code1Str}&{code2Str}";
            }

            return sourceCodeStr;
        }

        /// <summary>
        /// 组合合率转交易所代码
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="exchange"></param>
        /// <returns></returns>
        public static string ArbitrageConvertToExchangeSymbol(string leftSymbol, string rightSymbol, Exchange_F exchange)
        {
            string letter1 = string.Empty;
            string letter2 = string.Empty;

            var code1 = CodeDBManager.GetCodeModel(leftSymbol, exchange);
            var code2 = CodeDBManager.GetCodeModel(rightSymbol, exchange);

            if (code1 != null && code2 != null)
            {
                letter1 = code1.VarietyCode;
                letter2 = code2.VarietyCode;
                // For the DaLianAvgFutures market, "maf" is removed from the variety before
                // comparing, so that leg is compared on the rest of its variety code.
                if (code1.MarketNumber == Markets.DaLianAvgFutures.ToString())
                {
                    letter1 = letter1.Replace("maf", "");
                }

                if (code2.MarketNumber == Markets.DaLianAvgFutures.ToString())
                {
                    letter2 = letter2.Replace("maf", "");
                }
            }
            else
            {
                // Without stored records, the first run of letters in each symbol stands in for
                // the variety. Example: "jd2605" and "jd2609" both give "jd".
                var matches1 = LettersRegex.Matches(leftSymbol);
                var matches2 = LettersRegex.Matches(rightSymbol);

                // 假设每个字符串中只有一个连续的字母部分
                if (matches1.Count > 0 && matches2.Count > 0)
                {
                    letter1 = matches1[0].Value;
                    letter2 = matches2[0].Value;
                }
            }

            // Non-DCE spreads use "SP" for the same variety and "SPC" otherwise; DCE uses "SPD"
            // and "IPS". If both letter lookups come up empty, the two empty strings count as the
            // same variety.
            var sh = exchange != Exchange_F.DCE ? letter1 == letter2 ? "SP" : "SPC" : letter1 == letter2 ? "SPD" : "IPS";
            return sh + " " + leftSymbol + "&" + rightSymbol;
        }

        /// <summary>
        /// 判断是不是同一品种的合约
        /// </summary>
        /// <param name="leftSymbol"></param>
        /// <param name="levtMarketNumber"></param>
        /// <param name="rightSymbol"></param>
        /// <param name="rightMarketNumber"></param>
        /// <returns></returns>
        public static bool IsSameVariety(string leftSymbol, Exchange_F exchangeLeft, string rightSymbol, Exchange_F exchangeRight)
        {
            if (string.IsNullOrEmpty(leftSymbol) || string.IsNullOrEmpty(rightSymbol))
            {
                return false;
            }

            string letter1 = string.Empty;
            string letter2 = string.Empty;

            var code1 = CodeDBManager.GetCodeModel(leftSymbol.Trim(), exchangeLeft);
            var code2 = CodeDBManager.GetCodeModel(rightSymbol.Trim(), exchangeRight);

            if (code1 != null && code2 != null)
            {
                letter1 = code1.VarietyCode;
                letter2 = code2.VarietyCode;

                if (code1.MarketNumber == Markets.DaLianAvgFutures.ToString())
                {
                    // Unlike ArbitrageConvertToExchangeSymbol, the variety is lowercased before
                    // "maf" is removed, but only for this market.
                    letter1 = letter1.ToLower().Replace("maf", "");
                }

                if (code2.MarketNumber == Markets.DaLianAvgFutures.ToString())
                {
                    letter2 = letter2.ToLower().Replace("maf", "");
                }
            }
            else
            {
                var matches1 = LettersRegex.Matches(leftSymbol);
                var matches2 = LettersRegex.Matches(rightSymbol);

                // 假设每个字符串中只有一个连续的字母部分
                if (matches1.Count > 0 && matches2.Count > 0)
                {
                    letter1 = matches1[0].Value;
                    letter2 = matches2[0].Value;
                }
            }

            // Ordinal, case-sensitive comparison: "JD" and "jd" differ. Two symbols with no
            // letters compare equal.
            return letter1.Equals(letter2);
        }

        /// <summary>
        /// Replacing these matches with "" strips every digit, leaving the letters of a symbol.
        /// </summary>
        [GeneratedRegex("[0-9]", RegexOptions.IgnoreCase)]
        private static partial Regex DigitIgnoreCaseRegex { get; }

        /// <summary>
        /// Replacing these matches with "" strips every letter, of either case, leaving the digits.
        /// </summary>
        [GeneratedRegex("[a-z]", RegexOptions.IgnoreCase)]
        private static partial Regex LetterIgnoreCaseRegex { get; }

        // 匹配一个或多个连续的字母
        [GeneratedRegex("[a-zA-Z]+")]
        private static partial Regex LettersRegex { get; }
    }

    public class CodeCreator : ICodeCreator
    {
        /// <summary>
        /// Each call builds a new Code_F; nothing is cached here.
        /// </summary>
        public ICodeF GetCode_F(string code, Exchange_F exchange_F)
        {
            return new Code_F(code, exchange_F);
        }

        public ICodeF GetCode_F(string code, Market market)
        {
            return new Code_F(code, market);
        }
    }
}
