/*
 * Keeps a process-wide cache of option Greeks (Delta, Gamma, Rho, Theta, Vega) for each option
 * code. Accounts register the codes they want through SubGreek. Each DateTimeService clock change
 * can start a refresh, at most one per ten seconds of event time. A refresh requests the union of
 * all registered codes in one batch, replaces the cache with what comes back and raises
 * GreekUpdated. Callers read the current cache through the two TryGetOptionGreekValue overloads.
 */
using GalvaRia.ServiceBase.Holiday;
using GalvaRia.Model;
using GalvaRia.Tools.Json;
using GalvaRia.ServiceBase.SecurityData;
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Contract;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;

namespace GalvaRia.ServiceBase.MarketData;
public class OptionGreekManager
{
    //获取期权希腊字母
    private static readonly List<QuoteField> _optionExtDataTypeFields;

    /// <summary>
    /// 期权希腊字母
    /// </summary>
    private static ConcurrentDictionary<Code_F, Dictionary<string, double>> _dicOptionExtraValue;
    /// <summary>
    /// Time of the last refresh, on the clock carried by the DataTimeChange event;
    /// DateTime.MinValue makes the next tick refresh.
    /// </summary>
    private static DateTime _optionExtraValueUpdateDt;

    //按账户订阅的期权
    private static ConcurrentDictionary<BrokerAccount, List<Code_F>> _dicOptionCodeList;


    //字段名称
    private static readonly FrozenDictionary<QuoteField, string> _greekFieldNames;

    /// <summary>
    /// Raised after each attempted refresh with the codes that returned data, or with an empty
    /// dictionary when nothing came back.
    /// </summary>
    public static event Action<Dictionary<Code_F, Dictionary<string, double>>> GreekUpdated;

    static OptionGreekManager()
    {
        // Maps each requested field to the key used in the per-code Greek dictionaries; a field
        // without an entry here is requested but left out of the results.
        _greekFieldNames = new Dictionary<QuoteField, string>
        {
            { QuoteFields.delta, "Delta" },
            { QuoteFields.gamma, "Gamma" },
            { QuoteFields.rho, "Rho" },
            { QuoteFields.theta, "Theta" },
            { QuoteFields.vega, "Vega" }
        }.ToFrozenDictionary();

        _optionExtDataTypeFields = new List<QuoteField>
        {
            QuoteFields.delta,
            QuoteFields.gamma,
            QuoteFields.rho,
            QuoteFields.theta,
            QuoteFields.vega,
        };
        _dicOptionExtraValue = new ConcurrentDictionary<Code_F, Dictionary<string, double>>();
        _dicOptionCodeList = new ConcurrentDictionary<BrokerAccount, List<Code_F>>();
        DateTimeService.DataTimeChange += DateTimeService_DataTimeChange;
    }
    public static void SubGreek(BrokerAccount account, List<Code_F> optionList)
    {
        // Replaces the account's earlier list rather than merging, so codes left out of the new
        // list are no longer requested by later refreshes.
        _dicOptionCodeList[account] = optionList;
        // Resetting the timestamp makes the next clock tick refresh at once instead of waiting out
        // the ten-second interval.
        _optionExtraValueUpdateDt = DateTime.MinValue;
    }


    public static bool TryGetOptionGreekValue(List<Code_F> codeList, out Dictionary<Code_F,Dictionary<string,double>> result)
    {
        result = new Dictionary<Code_F, Dictionary<string, double>>();
        List<Code_F> unGerrCodes = new();
        foreach (var code in codeList)
        {            
            if (_dicOptionExtraValue.TryGetValue(code, out var dic))
            {
                // Hands out the cached inner dictionary itself, not a copy.
                result[code] = dic;
                continue;
            }
            unGerrCodes.Add(code);            
        }
        // The result still holds every code that was found; for example, 3 codes with 2 cached
        // give 2 entries and false.
        return unGerrCodes.Count == 0;
    }

    public static bool TryGetOptionGreekValue(Code_F code, out Dictionary<string, double> result)
    {        
        result = new Dictionary<string, double>();        
        if (_dicOptionExtraValue.TryGetValue(code, out var dic))
        {
            result = dic;
            return true;
        }
        return false;
    }

    private static async Task<Dictionary<Code_F, Dictionary<string, double>>> RequestOptionExtraValue(List<Code_F> codeList)
    {
        // The cache is replaced only once the request returns data, so lookups keep the previous
        // values while it runs and if it fails.

        var securityToCode = new Dictionary<GalvaRia.Model.Security, Code_F>();
        foreach (var code in codeList)
        {
            // Codes that cannot be mapped to a market code and instrument ID are skipped and get
            // no Greeks.
            if (QuerySupport.GetJALSAVANMarketCode(code, out string marketCode, out string instrumentID))
            {
                var security = new GalvaRia.Model.Security(marketCode, instrumentID);
                securityToCode[security] = code;
            }
        }

        var result = new Dictionary<Code_F, Dictionary<string, double>>();
        if (securityToCode.Count == 0)
            return result;

        try
        {
            var quoteLib = ServiceLocator.GetService<IQuoteDataCore>();
            if (quoteLib == null)
                return result;

            var resp = await quoteLib.RequestOptionArg(securityToCode.Keys, _optionExtDataTypeFields);
            if (resp?.data == null || resp.data.Count == 0)
                return result;

            foreach (var kv in resp.data)
            {
                // Response entries for securities that were not requested are ignored.
                if (!securityToCode.TryGetValue(kv.Key, out var code))
                    continue;

                var greekDic = new Dictionary<string, double>();
                foreach (var item in _optionExtDataTypeFields)
                {
                    if (_greekFieldNames.TryGetValue(item, out var key))
                        greekDic[key] = GetValueInDic(kv.Value, item);
                }

                result[code] = greekDic;
            }
            // The whole cache is swapped for this response, so codes missing from it stop
            // resolving in lookups.
            _dicOptionExtraValue = new ConcurrentDictionary<Code_F, Dictionary<string, double>>(result);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"RequestOptionExtraValue error: {ex}");
        }

        return result;
    }


    /// <summary>
    /// Returns 0 when the field is absent or its value is NaN.
    /// </summary>
    private static double GetValueInDic(Dictionary<QuoteField, object> dic, QuoteField field)
    {
        double result = 0;
        if (dic.TryGetValue(field, out var val))
        {
            double value = val.ValueAsDouble();
            if (!double.IsNaN(value))
            {
                return value;
            }
            return result;
        }
        return result;
    }

    /// <summary>
    /// The handler is async void, so exceptions are caught and logged here because they cannot
    /// reach the code raising the event.
    /// </summary>
    private static async void DateTimeService_DataTimeChange(DateTime dt)
    {
        try
        {
            // Throttles refreshes; if the last refresh was at 09:30:00, a tick at 09:30:09 is
            // skipped and one at 09:30:10 refreshes. The timestamp is set before the await, so
            // ticks arriving during the request do not start another one.
            if (dt - _optionExtraValueUpdateDt >= new TimeSpan(0, 0, 10))
            {
                _optionExtraValueUpdateDt = dt;
                // Merges all accounts' lists and removes duplicates, so a code shared by several
                // accounts is requested once.
                var codeList = _dicOptionCodeList.Values.SelectMany(codeList => codeList).Distinct().ToList();
                var data = await RequestOptionExtraValue(codeList);                
                GreekUpdated?.Invoke(data);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"OptionGreekManager.DateTimeService_DataTimeChange error: {ex}");
        }
    }
}
