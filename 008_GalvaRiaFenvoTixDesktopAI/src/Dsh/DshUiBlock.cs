namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>Why DshUiPolicy keeps a node out of a UI snapshot; None means it may be published.</summary>
internal enum DshUiBlock
{
    None,
    DshPanel,
    Password,
    TradeWindow,
    TradeControl,
    NotAllowed
}
