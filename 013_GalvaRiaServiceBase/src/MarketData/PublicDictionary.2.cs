/*
 * Holds shared lookup tables of per-security time-zone offsets and daylight-saving membership,
 * reached through the static instance. Both getters read these tables under one lock.
 */
using System;
using System.Collections.Generic;

using GalvaRia.Model;
using GalvaRia.ServiceBase.QuoteEngine;

namespace GalvaRia.ServiceBase.MarketData;

public class PublicDictionary
{
    /// <summary>
    /// Returns the stored offset for the security, or the fixed default -28800 when the security
    /// has no entry.
    /// </summary>
    public int get_time_zone(Security code)
    {
        lock (_sync)
        {
            if (combinecode_to_time_zone.TryGetValue(code, out var value))
                return value;
        }
        return -28800;
    }

    public bool get_time_daylights(Security code)
    {

        lock (_sync)
        {
            // Membership is a linear search of the list, so the cost grows with the number of
            // daylight-saving securities.
            if (combinecode_to_daylight.IndexOf(code) >= 0)
                return true;
        }
        return false;
    }

    public Dictionary<Security, int> combinecode_to_time_zone = new();
    public Dictionary<Market, int> market_to_time_zone = new();
    public List<Market> market_to_daylight = new();
    public List<Security> combinecode_to_daylight = new();

    private object _sync = new();

    static public PublicDictionary instance = new();


    List<Market> _multiMarkets = new()
    {
        Markets.foreign_exchange, Markets.ZhengZhouFutures, Markets.ForeignFutures, Markets.PreciousMetal,
        Markets.ForeignFutures,Markets.DaLianFutures,Markets.ShangHaiFutures,
        Markets.ZhengZhouFutures,Markets.UsaIndex,Markets.IndexFuture,Markets.UCTF,Markets.UNXF,Markets.UCXF,Markets.UMEF,
    };



}
