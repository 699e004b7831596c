/*
 * String keys for market dataset request parameters.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public static class MarketDatasetParameters
{
    /// <summary>
    /// All keys are lowercase. The only multiword keys, nav_type and asset_type, use snake case.
    /// </summary>
    public const string Symbol = "symbol";
    public const string Symbols = "symbols";
    public const string Interval = "interval";
    public const string Start = "start";
    public const string End = "end";
    public const string Period = "period";
    public const string Limit = "limit";
    public const string Offset = "offset";
    public const string Report = "report";
    public const string Adjust = "adjust";
    public const string Range = "range";
    public const string NavType = "nav_type";
    public const string Session = "session";
    public const string Query = "query";
    public const string Exchange = "exchange";
    public const string AssetType = "asset_type";
}
