/*
 * Builds the address that a security-linked web panel loads for a given security, and supplies a
 * script that hides elements matching '.search.fr' in the loaded page. BuildNavigateUrl picks a
 * URL template by market, and in some cases rewrites the code first. FuturesF10Module registers
 * the widget under its key and returns a new widget on each CreateWidget call.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.CompositeControl.Resources;
using GalvaRia.Http;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets.ContractWeb;

internal sealed class FuturesF10Widget : SecurityLinkedWebWidgetBase
{
    protected override string PanelTitle => "F10";

    /// <summary>
    /// The market checks run in order and the first match wins: stock, bond and UKQBYG markets,
    /// then home futures, options and CME realtime, with the contract details page as the fallback
    /// for any other market.
    /// </summary>
    protected override string BuildNavigateUrl(Security security)
    {
        var baseUrl = HttpEndpoints.Resolve(UrlType.Futures_F10);
        if (Security.IsNullOrBad(security))
        {
            // A null or bad security still gets a page: the contract details template with an
            // empty code.
            return HttpEndpoints.Resolve(UrlType.Futures_Contract_DetailsPage, string.Empty, ToPageTheme());
        }

        var code = security.Code.ToString()!;
        var theme = ToPageTheme();
        if (security.Market.IsOneOfShanghaiShenzhenStockA() || security.Market.IsOneofBonds() ||
            security.Market.IsOneOfStockB() || security.Market.IsOneOf(Markets.UKQBYG))
        {
            var hyM = MarketEx.GetParentOldId(security.Market);
            // A nonzero hyM becomes an extra path segment: with hyM 17 and code "600000", the
            // result is baseUrl + "17/600000/".
            if (hyM != 0)
            {
                return $"{baseUrl}{hyM}/{Uri.EscapeDataString(code)}/";
            }
            
            return baseUrl + Uri.EscapeDataString(code) + '/';
        }

        if (security.Market.IsHomeFutures())
            return HttpEndpoints.Resolve(UrlType.Futures_Contract_DetailsPage, Uri.EscapeDataString(code), theme);
        if (security.Market.IsOption())
        {
            var displayCode = CodeDBManager.GetOptionDisplayCode(security);
            // The option display code replaces the raw code only when it is non-blank.
            if (!string.IsNullOrWhiteSpace(displayCode))
            {
                code = displayCode;
            }

            return HttpEndpoints.Resolve(UrlType.Futures_Option_ContractDetailsPage, Uri.EscapeDataString(code), theme);
        }

        if (security.Market.IsCMERealtimeMarket())
            return HttpEndpoints.Resolve(UrlType.Futures_FOREIGN_CONTRACT_DETAILS_PAGE,
                Uri.EscapeDataString(MarketEx.GetOldIdOrNewMarket(security.Market)), Uri.EscapeDataString(code), theme);
        return HttpEndpoints.Resolve(UrlType.Futures_Contract_DetailsPage, Uri.EscapeDataString(code), theme);
    }

    protected override string BuildNavigationPatchScript()
    {
        // The empty catch keeps a page that lacks these nodes, or throws, from surfacing a script
        // error.
        return """
               (function () {
                 try {
                   var nodes = document.querySelectorAll('.search.fr');
                   for (var i = 0; i < nodes.length; i++) {
                     nodes[i].style.display = 'none';
                   }
                 } catch (e) {}
               })();
               """;
    }
}

public sealed class FuturesF10Module : ViewableModule
{
    public override string WidgetKey => WidgetKeys.FuturesF10;

    public override Widget CreateWidget()
    {
        return new FuturesF10Widget();
    }
}
