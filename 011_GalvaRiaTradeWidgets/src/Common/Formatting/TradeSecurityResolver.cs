using System;
using Avalonia.Data;
using Avalonia.Data.Converters;
using GalvaRia.Model;
using GalvaRia.Trade.Widgets.Common.Formatting;
using System.Linq;

namespace GalvaRia.Trade.Widgets.Common.Formatting
{
    /// <summary>
    /// Resolves a <see cref="Security"/> instance from a symbol and an exchange.
    /// Used by Trade widgets to look up market-specific attributes (e.g. display digits)
    /// for correct price formatting.
    /// </summary>
    public static class TradeSecurityResolver
    {
        /// <summary>
        /// Resolves the Security for the given symbol and exchange if needed.
        /// </summary>
        public static Security Resolve(string symbol, Exchange_F exchange)
        {
            // An empty symbol returns null without querying the code database.
            if (string.IsNullOrEmpty(symbol))
            {
                return null;
            }

            try
            {
                var codeModel = GalvaRia.ServiceBase.Instruments.CodeDBManager.GetCodeModel(symbol, exchange);
                // Without a market code no Security can be built, so the caller falls back to
                // default digits.
                if (codeModel == null || string.IsNullOrEmpty(codeModel.MarketCode))
                {
                    return null;
                }
                return new Security(codeModel.MarketCode, symbol);
            }
            catch (Exception ex)
            {
                // Lookup errors are logged and swallowed, so formatting falls back to 2 decimals
                // instead of breaking the grid.
                GalvaRia.Logging.LogHelper.Trade.LogError($"TradeSecurityResolver.Resolve failed: symbol={symbol}, exchange={exchange}, ex={ex}");
                return null;
            }
        }
    }
}
