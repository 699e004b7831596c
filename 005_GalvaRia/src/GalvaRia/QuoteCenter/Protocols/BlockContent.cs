/*
 * Parses a semicolon-separated string response into one flat list of securities. In each block,
 * the first token is parsed as the market, and every token after it becomes a code in that market.
 * Empty tokens are dropped.
 */
using System;
using System.Collections.Generic;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.QuoteCore.Protocols;
using System.Linq;
using GalvaRia.Model;

namespace GalvaRia.QuoteCenter.Protocols
{

    public class BlockContent
    {
        public List<Security> Securities => _securities;

        public static BlockContent ParseFromDataResponseV2(DataResponseV2 data_response)
        {
                var block_ctx = new BlockContent();
                string s = data_response.AsString();
                var blocks = s.Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries);
                foreach (var block_data in blocks)
                {
                    // Example: "1(A,B)" splits into [1, A, B], which gives two securities, A and
                    // B, in the market parsed from 1.
                    var block = block_data.Split(new char[]{'(', ',', ')'}, StringSplitOptions.RemoveEmptyEntries).ToList();
                    var market = Market.Parse(block[0]);

                    block.RemoveAt(0);//market_index
                    foreach (var code in block)
                    {
                        var c = new Code(code);
                        block_ctx.Securities.Add(new Security(market, c));
                    }
                }
                return block_ctx;
        }

        private readonly List<Security> _securities = [];
    }
}
