/*
 * Static predicates that decide, from a Security's market and code text, whether it needs bid
 * quotes, whether it is filtered out, whether a futures order is forbidden, and whether it is a
 * treasury future. The order check first applies a set of market and code patterns, then clears
 * the result for option, arbitrage, stock-option and stock markets as its flags allow. The
 * out-parameter overload adds a redirect for codes containing 9999 to their main contract, fetched
 * through the MainContractClass instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.ServiceBase.SecurityData;

public static class SecurityHelper
{
    /// <summary>
    /// 判定行情是否需要看空，通过标的代码一级交易系统配置的需要看空的列表.
    /// </summary>
    /// <param name="m_security"></param>
    /// <returns></returns>
    public static bool IsNeedBidBySecurity(Security m_security)
    {
        // The market test runs first, so markets whose NeedsBidQuotation is true get an answer
        // without scanning the list. Otherwise the answer is membership in NeedBidSecurityList
        // through List.Contains, which relies on Security's equality.
        if(m_security.Market.NeedsBidQuotation()) // 期货＋期权
            return true;
        
        if (NeedBidSecurityList.Contains(m_security))
            return true;
        return false;
    }
    
    /// <summary>
    /// Public and not readonly, so callers can add to it or replace it and so change what
    /// IsNeedBidBySecurity returns. It starts with the six RelatedSecurities indices.
    /// </summary>
    public static List<Security> NeedBidSecurityList = new List<Security>()
    {
        RelatedSecurities.ShanghaiIndex,
        RelatedSecurities.ShanghaiKeChuang50Index,
        RelatedSecurities.ShanghaiLegacyIndex,
        RelatedSecurities.ShenzhenIndex, 
        RelatedSecurities.ShenzhenSmallCapIndex, 
        RelatedSecurities.ShenzhenChiNextIndex,
    };
    
    public static bool IsNeedFilterSecurity(Security security)
    {
        // Any single hit gives true. A code containing 7777, 8888 or 9999 anywhere, or ending in
        // LX0 to LX3, is filtered whatever its market; for example, a code ending in 9999 on a
        // China futures market is filtered. Otherwise a security is filtered only when its market
        // is neither China-futures-only nor IsProOrderOption.
        return security.Code.ToString().Contains("7777")
            || security.Code.ToString().Contains("8888")
            || security.Code.ToString().Contains("9999")
            || security.Code.ToString().EndsWith("LX0")
            || security.Code.ToString().EndsWith("LX1")
            || security.Code.ToString().EndsWith("LX2")
            || security.Code.ToString().EndsWith("LX3")
            || (!security.Market.IsOnlyChinaFutures() && !security.Market.IsProOrderOption());
    }

    public static bool IsForbidFutOrder(Security security, out Security convertSecurity)
    {
        // convertSecurity starts as the input and stays that way when the order is already
        // forbidden, because the main-contract lookup runs only when r is false.
        convertSecurity = security;
        var r = IsForbidFutOrder(security);
        // The pattern list in the overload below has no 9999, so a code containing 9999 can pass
        // that check and is then redirected to its main contract. A null or bad main contract
        // turns the answer into forbidden.
        if (!r && security.Code.ToString().Contains("9999"))
        {
            convertSecurity = MainContractClass.Getinstance().GetMainSecurity(security);
            if (Security.IsNullOrBad(convertSecurity))
                return true;
        }
            
        return r;
    }

    public static  bool IsForbidFutOrder(Security security, bool allowOption = true, bool allowArbitrage = true, bool allowStockOption = true, bool allowStock = true)
    {
        // Starts true for any market that is not China-futures-only, and for any code that
        // contains 7777 or 8888 or ends in LX0 to LX3.
        var forbidFutOrder = !security.Market.IsOnlyChinaFutures()
                             || security.Code.ToString().Contains("7777")
                             || security.Code.ToString().Contains("8888")
                             || security.Code.ToString().EndsWith("LX0")
                             || security.Code.ToString().EndsWith("LX1")
                             || security.Code.ToString().EndsWith("LX2")
                             || security.Code.ToString().EndsWith("LX3"); // 免交易市场、套利市场 禁用下单功能

        // Each allow flag can only clear the result, never set it. With the flag true, a market of
        // that kind is allowed even when a code pattern matched; for example, an arbitrage-market
        // code ending in LX0 ends false under the defaults. With the flag false, the step leaves
        // the value unchanged.
        forbidFutOrder = allowOption
                             ? (forbidFutOrder && !security.Market.IsProOrderOption())
                             : forbidFutOrder;        // 期权是否禁用
        forbidFutOrder = allowArbitrage
                             ? (forbidFutOrder && !security.Market.IsArbitrageMarket())
                             : forbidFutOrder;  // 套利是否禁用
        forbidFutOrder = allowStockOption
                             ? (forbidFutOrder && !security.Market.IsStockOption())
                             : forbidFutOrder;     // 禁用50ETF期权
        
        // The stock rule is applied last, in the same way as the flags above. With allowStock
        // true, a stock market is never forbidden, whatever the code patterns gave.
        if (allowStock)
        {
            return forbidFutOrder && !security.Market.IsStock();
        }

        return forbidFutOrder;
    }

    public static bool IsTreasuryFuture(Security security)
    {
        // Null or bad input returns false before the market is read.
        if (Security.IsNullOrBad(security))
            return false;
        
        // Only the IndexFuture market counts, and then the code's first character must be an
        // uppercase T. For example, a code starting with TS gives true. The string comparison is
        // ordinal, so a lowercase t gives false.
        return security.Market == Markets.IndexFuture //CFFEX
               && security.Code.ToString().Substring(0,1) == "T"; //国债期货
    }
}
