using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// The asset classes the DSH host names securities by: the same classes the workspace reports for
/// its current security (option, stock, futures).
/// </summary>
internal static class DshAssetTypes
{
    internal const string Option = "option", Stock = "stock", Futures = "futures";

    internal static bool IsKnown(string assetType) => assetType is Option or Stock or Futures;

    /// <summary>
    /// The market decides the class; the security id that some callers hold is not needed for it.
    /// A market outside the three classes gives an empty type and false.
    /// </summary>
    internal static bool TryResolve(string market, string? securityId, out string assetType)
    {
        Market value = market;
        assetType = value.IsOption() || value.IsStockOption() ? Option
            : value.IsChinaStock() ? Stock
            : value.IsFutureOrSpot() || value.IsFuturesIndex() ? Futures
            : "";
        return assetType.Length > 0;
    }
}
