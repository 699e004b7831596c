/*
 * Parses a text code list into items holding market, code, name and market display. Each line is
 * split on '|' and its fields are read by position; a missing display falls back to the market
 * text. Items are equal by market text and code alone, and the hash uses the same pair, so a set
 * keeps one item per market and code. TotallyEquals also compares the name and both display
 * strings.
 */
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using System.Collections.Generic;

namespace GalvaRia.QuoteCenter.ReplyData
{
    public class CodeListItem : ICodeListItem
    {
        public const string SpecialBlockCopyStr = "SPECIALBLOCKCOPY";
        public const string SpecialBlockStr = "SPECIALBLOCK";
        public const string SpecialStr = "SPECIAL";

        private string market_str { get; set; }
        private string code { get; set; }
        private string name { get; set; }
        private string market_display { get; set; }
        private string code_display { get; set; }
        private Market market { get; set; }
        public string MarketStr => market_str;

        public string CodeStr => code;

        public string Name => name;
        public string MarketDisplay => market_display;

        public string CodeDisplay => code_display;

        public Market Market => market;

        /// <summary>
        /// The code is shown as it is, and the market is parsed from its raw text.
        /// </summary>
        public CodeListItem(string name, string marketStr, string code, string marketDisplay)
        {
            this.name = name;
            market_str = marketStr;
            this.code = code;
            market_display = marketDisplay;
            code_display = code;
            // Market is parsed from the raw market text, so the display string has no effect on
            // it.
            market = Market.Parse(marketStr);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (!(obj is CodeListItem)) return false;
            CodeListItem that = (CodeListItem)obj;
            return market_str.Equals(that.market_str) && code.Equals(that.code);
        }

        public override int GetHashCode()
        {
            return System.HashCode.Combine(market_str, code);
        }

        /// <summary>
        /// 只有确实相等的才相等 市场代码名临界显示字符串 都被窥破才相等
        /// </summary>
        public bool TotallyEquals(object obj)
        {
            if (obj == null) return false;
            if (!(obj is CodeListItem)) return false;
            CodeListItem that = (CodeListItem)obj;
            return market_str.Equals(that.market_str) && code.Equals(that.code) && name.Equals(that.name) && market_display.Equals(that.market_display) && code_display.Equals(that.code_display);
        }
    }

    public class CodeListReplyData : ICodeListReplyData
    {
        List<ICodeListItem> _data = new();
        public List<ICodeListItem> Data => _data;

        public CodeListReplyData(DataResponseV2 data_response)
        {
            // The string is read before the bad check, but a bad response still leaves the list
            // empty.
            var str = data_response.AsString();
            if (data_response.IsBad) return;

            // Lines split on '\n' only, so a '\r' before the newline stays at the end of that
            // line's last field.
            var reply_datas = str.Split('\n', System.StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in reply_datas)
            {
                if (item.Length == 0) continue;
                // Empty entries are kept so the fields stay in place. For "M||Name", the code is
                // empty and the name stays in the name slot.
                var token = item.Split('|', System.StringSplitOptions.None);
                var market_str = string.Empty;
                var code = string.Empty;
                var name = string.Empty;
                var market_display = string.Empty;
                // For example, "M|C|N" gives market M, code C, name N and display M by fallback,
                // and "M|C|N|D" sets display D. Fields after the fourth are ignored, and a line
                // "M" leaves the code and name empty.
                for (int i = 0; i < token.Length; i++)
                {
                    switch (i)
                    {
                        case 0:
                            market_str = token[0];
                            continue;
                        case 1:
                            code = token[1];
                            continue;
                        case 2:
                            name = token[2];
                            continue;
                        case 3:
                            market_display = token[3];
                            break;
                        default:
                            continue;
                    }
                }
                if (market_display.Length == 0) market_display = market_str;
                CodeListItem item1 = new CodeListItem(name, market_str, code, market_display);
                _data.Add(item1);
            }
        }

        /// <summary>
        /// Stores the given list itself, so later changes to it show through Data.
        /// </summary>
        public CodeListReplyData(List<ICodeListItem> data)
        {
            _data = data;
        }
    }
}
