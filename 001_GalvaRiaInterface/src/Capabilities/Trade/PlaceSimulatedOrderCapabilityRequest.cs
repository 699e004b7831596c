/*
 * Fields of a simulated-order request. Left at their defaults, Side is "buy", Offset is "open",
 * Quantity is 1 and Price is 0, and every nullable field starts null.
 */
namespace GalvaRia.Interface.Capabilities.Trade;

public sealed class PlaceSimulatedOrderCapabilityRequest
{
    public string? AccountId { get; set; }

    public string? Keyword { get; set; }

    public string? Code { get; set; }

    public string? Market { get; set; }

    public string Side { get; set; } = "buy";

    public string Offset { get; set; } = "open";

    public double Price { get; set; }

    public int Quantity { get; set; } = 1;

    public string? HedgeFlag { get; set; }

    public string? Note { get; set; }
}
