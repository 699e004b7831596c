namespace GalvaRia.Model.StockConnect;

/// <summary>
/// Stock Connect channel. The values follow the order of the channel codes that
/// StockConnectFundService requests (total, Shanghai, Shenzhen), which casts the position to this
/// enum.
/// </summary>
public enum StockConnectChannel
{
    StockConnect,
    ShanghaiConnect,
    ShenzhenConnect,
}
