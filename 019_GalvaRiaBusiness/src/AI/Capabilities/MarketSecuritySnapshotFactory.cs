/*
 * Turns a security or a code-database record into a MarketSecuritySnapshot carrying display names,
 * codes, a main-contract flag and a product class for capability callers. The two single-argument
 * overloads check their input, supply whichever half is missing, and delegate to the two-argument
 * overload, which fills absent record fields from the security itself. The product class is
 * derived from the market when no record exists, and bond and foreign-exchange markets override
 * it.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Business.AI.Capabilities;

internal static class MarketSecuritySnapshotFactory
{
   public static MarketSecuritySnapshot? Create(Security security)
   {
      if (Security.IsNullOrBad(security))
      {
         return null;
      }

      // The code-database record may be absent; the two-argument overload then builds the snapshot
      // from the security alone.
      var codeModel = CodeDBManager.GetCodeModel(security.Code.ToString(), security.Market);
      return Create(security, codeModel);
   }

   public static MarketSecuritySnapshot? Create(CodeModel codeModel)
   {
      // A record without both a code and a market code can't form a Security, so it yields null
      // instead of a snapshot.
      if (codeModel is null || string.IsNullOrWhiteSpace(codeModel.Code) || string.IsNullOrWhiteSpace(codeModel.MarketCode))
      {
         return null;
      }

      var security = new Security(codeModel.MarketCode, codeModel.Code);
      return Create(security, codeModel);
   }

   public static MarketSecuritySnapshot? Create(Security security, CodeModel? codeModel)
   {
      if (Security.IsNullOrBad(security))
      {
         return null;
      }

      bool isMain = MainContractClass.Getinstance().IsMainContract(security);
      // Without a record, the product class comes only from the market, so for example a China
      // stock market gives Stock.
      var productClass = codeModel?.ProductClass ?? ResolveProductClassByMarket(security.Market);
      (var resolvedProductClass, var resolvedProductClassDescription) = ResolveCapabilityProductClass(
         security.Market,
         productClass);
      return new MarketSecuritySnapshot(
         security,
         codeModel?.Name ?? security.Code.ToString(),
         codeModel?.MarketCode ?? security.Market.ToString(),
         codeModel?.DisplayCode ?? security.Code.ToString(),
         codeModel?.VarietyCode ?? string.Empty,
         resolvedProductClass,
         resolvedProductClassDescription,
         isMain,
         codeModel?.TradeCode ?? string.Empty);
   }

   /// <summary>
   /// Bond and foreign-exchange markets are checked first and override any product class. An
   /// unrecognised instrument type falls through to the incoming class and its enum description.
   /// </summary>
   private static (string ProductClass, string ProductClassDescription) ResolveCapabilityProductClass(
      Market market,
      ProductClass productClass)
   {
      if (market.IsOneofBonds())
      {
         return ("Bond", "债券");
      }

      if (market.IsOneOfForeign())
      {
         return ("Forex", "外汇");
      }

      // Only the generic class (None) is refined by market lookup. An unrecognised
      // instrument type keeps the generic class.
      if (productClass == ProductClass.None &&
          CapabilityMarketInstrumentTypes.TryResolve(market.ToString(), out var instrumentType))
      {
         switch (instrumentType)
         {
            case "index":
               return ("Index", "指数");
            case "future":
               return (ProductClass.Futures.ToString(), ProductClass.Futures.GetEnumDescription());
            case "forex":
               return ("Forex", "外汇");
         }
      }

      return (productClass.ToString(), productClass.GetEnumDescription());
   }

   public static ProductClass ResolveProductClassByMarket(Market market)
   {
      // Stock options are tested before general options, so a market that passes both checks maps
      // to StockOption; markets that pass none of the checks give None.
      if (market.IsStockOption())
      {
         return ProductClass.StockOption;
      }

      if (market.IsOption())
      {
         return ProductClass.Option;
      }

      if (market.IsChinaStock())
      {
         return ProductClass.Stock;
      }

      return ProductClass.None;
   }
}
