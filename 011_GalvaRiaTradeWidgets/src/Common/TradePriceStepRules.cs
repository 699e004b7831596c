using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;

namespace GalvaRia.Trade.Widgets.Common;

/// <summary>
/// Price-step rules shared by the order and position price dialogs. A step is known only when the
/// contract's variety reports a positive one; with an unknown step no tick alignment is checked.
/// </summary>
internal static class TradePriceStepRules
{
    internal static bool CanCheckTickAlignment(decimal priceStep) => priceStep > 0;

    /// <summary>
    /// The contract's price step from its variety, or 0 when the contract or its variety is not
    /// known.
    /// </summary>
    internal static decimal ResolveKnownPriceStep(string? symbol, Exchange_F exchange)
    {
        if (string.IsNullOrWhiteSpace(symbol))
            return 0m;

        var contract = CodeDBManager.GetCodeModel(symbol, exchange);
        if (contract?.VarietyCode != null &&
            VarietyManager.VarietyInfos.TryGetValue(contract.VarietyCode, out var varietyInfo) &&
            varietyInfo.PriceStep > 0)
        {
            return (decimal)varietyInfo.PriceStep;
        }

        return 0m;
    }
}
