/*
 * Mutable request objects filled by callers of the trade capabilities; nullable members act as
 * optional filters or identifiers.
 */
namespace GalvaRia.Interface.Capabilities.Trade;

public sealed class GetAssetSummaryCapabilityRequest
{
    public string? AccountId { get; set; }
}

public sealed class GetPositionSummaryCapabilityRequest
{
    public string? AccountId { get; set; }

    public string? Symbol { get; set; }
}

public sealed class GetOrdersCapabilityRequest
{
    public string? AccountId { get; set; }

    public string? Symbol { get; set; }

    public string? Status { get; set; }

    /// <summary>
    /// Defaults to 20; this class sets no bound on the value.
    /// </summary>
    public int MaxCount { get; set; } = 20;
}

public sealed class GetTransactionsCapabilityRequest
{
    public string? AccountId { get; set; }

    public string? Symbol { get; set; }

    public int MaxCount { get; set; } = 20;
}

public sealed class ValidateOrderCapabilityRequest
{
    public string? AccountId { get; set; }

    /// <summary>
    /// None of Keyword, Code or Market is required by this class.
    /// </summary>
    public string? Keyword { get; set; }

    public string? Code { get; set; }

    public string? Market { get; set; }

    /// <summary>
    /// Plain strings defaulting to buy and open; their values are not checked here.
    /// </summary>
    public string Side { get; set; } = "buy";

    public string Offset { get; set; } = "open";

    /// <summary>
    /// Price has no default, so it stays 0 unless set.
    /// </summary>
    public double Price { get; set; }

    public int Quantity { get; set; } = 1;

    public string? HedgeFlag { get; set; }
}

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

    /// <summary>
    /// Only the simulated order request carries a note.
    /// </summary>
    public string? Note { get; set; }
}
