/*
 * Keeps a static registry of calculators keyed by the FieldID of each calculator's result field,
 * and the static constructor fills it once. Callers check whether a field is computed, ask for the
 * fields and related securities it depends on, and then call Calc, which hands the security to the
 * matching calculator. An unknown or null field gives an empty list from the dependency lookups
 * and null from Calc. So null means no calculator, while NaN comes from a calculator that could
 * not compute.
 */
using GalvaRia.Logging;
using GalvaRia.Model;

namespace GalvaRia.QuoteCenter.Calculators;

using System.Collections.Concurrent;

public static class CalculatorCenter
{
    static readonly ConcurrentDictionary<uint, ICalculatorInterface> calcobjs;

    /// <summary>
    /// The static constructor runs before the class is first used, so every listed calculator is
    /// registered before any lookup.
    /// </summary>
    static CalculatorCenter()
    {
        calcobjs = new ConcurrentDictionary<uint, ICalculatorInterface>();
        RegisterCalculator(new App.QuoteAdapters.CalculatorPositionIncreaseDaily());
        RegisterCalculator(new CalculatorPositionIncreaseDailyPercent());
        RegisterCalculator(new App.QuoteAdapters.CalculatorFuturesSpotPrice());
        RegisterCalculator(new App.QuoteAdapters.CalculatorFuturesPriceDiff());
        RegisterCalculator(new CalculatorAmplitude());
        RegisterCalculator(new CalculatorRealTurnOverRate());
        RegisterCalculator(new CalculatorFuturesRiseAmount());
        RegisterCalculator(new CalculatorFuturesRisePercentage());
        RegisterCalculator(new CalculatorFuturesRiseAmountByOpen());
        RegisterCalculator(new CalculatorFuturesRisePercentageByOpen());
        RegisterCalculator(new CalculatorRiseAmount());
        RegisterCalculator(new CalculatorRisePercentage());
        RegisterCalculator(new CalculatorRiseAmountByPreClose());
        RegisterCalculator(new CalculatorRisePercentageByPreClose());
        RegisterCalculator(new CalculatorOpenClosePosition());
        RegisterCalculator(new CalculatorIsEarning());
        RegisterCalculator(new CalculatorIsEarningCYB());
        RegisterCalculator(new CalculatorUsabeforeRisePercentage());
        RegisterCalculator(new CalculatorUsaAfterRisePercentage());
        RegisterCalculator(new CalculatorSecurityBidCount());
        RegisterCalculator(new CalculatorSecurityAskCount());
        RegisterCalculator(new CalculatorNewInVolume());
    }

    public static void RegisterCalculator(ICalculatorInterface calc)
    {
        // TryAdd keeps the first calculator for a FieldID and silently drops later ones, so
        // registration order decides which calculator wins a duplicate.
        calcobjs.TryAdd(calc.GetCalcField().FieldID, calc);
    }

    public static bool IsCalclatorId(QuoteField id)
    {
        return id != null && calcobjs.ContainsKey(id.FieldID);
    }

    public static ICollection<QuoteField> GetCalcBaseIds(QuoteField id)
    {
        if (id != null)
        {
            ICalculatorInterface cali;
            if (calcobjs.TryGetValue(id.FieldID, out cali))
            {
                // Every registered calculator must derive from CalculatorBase; otherwise the as
                // cast yields null and this line throws NullReferenceException.
                return (cali as CalculatorBase).GetCalculaterRequestIds();
            }
        }

        return new List<QuoteField>();
    }

    public static ICollection<CalculatorReleatedCodeInfo> GetCalcReleatedCodeInfos(QuoteField id)
    {
        if (id != null)
        {
            ICalculatorInterface cali;
            if (calcobjs.TryGetValue(id.FieldID, out cali))
            {
                return (cali as CalculatorBase).GetReleatedCodeInfos();
            }
        }

        return new List<CalculatorReleatedCodeInfo>();
    }

    public static object Calc(QuoteField field, Security security)
    {
        if (field != null)
        {
            ICalculatorInterface cali;
            if (calcobjs.TryGetValue(field.FieldID, out cali))
            {
                return cali.Calculator(security);
            }
        }

        return null;
    }

    /// <summary>
    /// Only calculators that also implement ICalculatorFromDicInterface compute from the supplied
    /// data dictionary; for any other registered calculator this overload returns null.
    /// </summary>
    public static object Calc(QuoteField field, Security security,
        Dictionary<Security, Dictionary<QuoteField,
            object>> data)
    {
        if (field != null)
        {
            ICalculatorInterface cali;
            if (calcobjs.TryGetValue(field.FieldID, out cali))
            {
                var d = cali as ICalculatorFromDicInterface;
                if (d != null)
                {
                    return d.Calculator(security, data);
                }
            }
        }

        return null;
    }
}
