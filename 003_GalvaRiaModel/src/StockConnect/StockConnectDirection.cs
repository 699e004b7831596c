namespace GalvaRia.Model.StockConnect;

/// <summary>
/// Trading direction of Stock Connect fund information.
/// </summary>
public enum StockConnectDirection
{
    North,
    South,
}
