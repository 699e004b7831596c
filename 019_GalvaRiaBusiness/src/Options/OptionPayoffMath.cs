namespace GalvaRia.Business.Options;

/// <summary>
/// Expiry payoff of one option leg. premiumCost is the premium for one contract (option price ×
/// multiplier) and stepProfit the multiplier; results are rounded to digits.
/// </summary>
public static class OptionPayoffMath
{
    /// <summary>
    /// A buyer loses at most the premium and gains the intrinsic value × multiplier; a seller's
    /// result is the same amount with the opposite sign.
    /// </summary>
    public static double CalculateProfit(double underlyingPrice, double executePrice, double premiumCost, double stepProfit, bool isCall, bool isBuy, int digits)
    {
        var intrinsic = isCall
            ? Math.Max(0, underlyingPrice - executePrice)
            : Math.Max(0, executePrice - underlyingPrice);
        var buyerProfit = intrinsic * stepProfit - premiumCost;
        return Math.Round(isBuy ? buyerProfit : -buyerProfit, digits);
    }

    /// <summary>
    /// A call breaks even at strike + premium per unit and a put at strike − premium per unit. Null
    /// when the multiplier is not positive.
    /// </summary>
    public static double? CalculateBreakEven(double executePrice, double premiumCost, double stepProfit, bool isCall, int digits)
    {
        if (stepProfit <= 0)
        {
            return null;
        }

        var premiumPerUnit = premiumCost / stepProfit;
        return Math.Round(isCall ? executePrice + premiumPerUnit : executePrice - premiumPerUnit, digits);
    }
}
