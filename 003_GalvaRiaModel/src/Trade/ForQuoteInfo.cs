namespace GalvaRia.Model;

/// <summary>
/// A request for quote.
/// </summary>
public class ForQuoteInfo
{
    public string Symbol { get; set; }
    public Exchange_F Exchange { get; set; }
    public DateTime InsertTime { get; set; }
    public ForQuoteStatus ForQuoteStatus { get; set; }
    public string StatusMsg { get; set; }
}
