namespace GalvaRia.Model;

/// <summary>
/// Kind of trading counter (the back-office system an account logs in to).
/// </summary>
public enum CounterType
{
    CTP,
    SubCTP,
    XTP,
    UFX,
    RTS,
    DMA,
    OKX,
    PBClient,
    SM,
    SIMNOW,
    Simulation,
    Module,
    Green,
    Kc9,
    KcNorth,
    KcSouth,
    Gold,
    KingstarGoldenBroker,
    GOption,
    GOptionO,
    Futures,
    Stock,
    ShareOption,
    CommodityOption,
    CommodityAndIndexOption,
    FXFutures,
    Spread,
    AutomationLink,
    Tongenju,
    Commodity,
    Financial,
    FullyIntegrated,
    TongLianHui,
    XONE,
    FEMAS,
    XinYuan,
}
