namespace GalvaRia.Model;

/// <summary>
/// The Level-2 data sets a quote request can ask for.
/// </summary>
public enum Level2DataKind
{
    Order,
    Queue,
    Transaction,
    TransactionToOrder,
    ArbitrageNo,
    TransactionOneByOne,
    OrderOneByOne,
}
