/*
 * Shows F10 reference pages for the linked security, picking a web URL by market and adding a
 * small quote bar above the page only when the AI F10 page is chosen. On navigation the widget
 * sets the bar's visibility and the header controller's security, then restarts the data feed. For
 * AI F10 securities it then sends a background availability request. If the service answers with
 * its "stock not found" reply and a basic F10 page exists, the widget hides the bar, stops quotes
 * and navigates to the basic page. ResolveUrl and ResolveBasicUrl are static and take the page
 * theme as an argument, and the module at the end creates this widget for its key.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Widgets.Header;
using GalvaRia.Http;
using GalvaRia.UI;
using GalvaRia.Logging;
using GalvaRia.Model;
using System.Text;
using Markets=GalvaRia.ServiceBase.MarketData.Markets;
using MarketEx=GalvaRia.ServiceBase.MarketData.MarketEx;
using MarketTypeExtension=GalvaRia.ServiceBase.MarketData.MarketTypeExtension;
using CodeDBManager=GalvaRia.ServiceBase.Instruments.CodeDBManager;
using System.Text.Json;
using GalvaRia.Util;
using LogHelper=GalvaRia.Logging.LogHelper;

namespace GalvaRia.Widgets.ContractWeb;

/// <summary>
/// 期货品种 F10 资料 WebWidget。
/// </summary>
internal sealed class FuturesF10Widget: SecurityLinkedWebWidgetBase
{
    /// <summary>
    /// Header controller that produces quote snapshots; its SnapshotChanged event feeds ApplyQuote,
    /// and its Security is set to BadSecurity whenever the bar is hidden.
    /// </summary>
    private readonly SecurityHeaderController _quote=new();
    private readonly FxTextBlock _latest=new();
    private readonly FxTextBlock _rise=new();
    private readonly FxStackPanel _quoteBar;
    /// <summary>
    /// Token source of the availability request in flight, or null; a new one is created on each
    /// navigation to an AI F10 security, and the old one is cancelled before each navigation and on
    /// dispose.
    /// </summary>
    private CancellationTokenSource? _availabilityCheck;

    public FuturesF10Widget():base()
    {
        _quote.SnapshotChanged+=ApplyQuote;
        _quoteBar=new FxStackPanel
        {
            Orientation=Orientation.Horizontal,
            Margin=new Avalonia.Thickness(16,6),
            Spacing=8,
            IsVisible=false
        };
        _quoteBar.Children.Add(_latest);
        _quoteBar.Children.Add(_rise);
        // The base class's page is taken out and Content cleared first, because an Avalonia
        // control can have only one parent and the page is re-added to the dock panel below.
        var page=(Control)Content!;
        Content=null;
        var layout=new FxDockPanel();
        // With the bar docked to the top, the page, added last, fills the rest of the dock panel.
        DockPanel.SetDock(_quoteBar,Dock.Top);
        layout.Children.Add(_quoteBar);
        layout.Children.Add(page);
        Content=layout;
    }

    public override async void StartDataFeed()
    {
        try
        {
            // Quotes start only while the bar is visible, so pages other than AI F10 never
            // subscribe; start failures are logged here because nothing awaits this method.
            if(_quoteBar.IsVisible)
                await _quote.StartAsync();
        }
        catch(Exception exception)
        {
            LogHelper.Quote.LogError($"F10 行情启动失败: {exception}");
        }
    }

    public override void StopDataFeed()
    {
        _quote.Stop();
    }

    public override void MarketInitial(string market)
    {
        // Only a market initialisation that matches the linked security restarts the feed; other
        // markets are ignored.
        if(IsMatchedMarketInitial(market))
            RestartDataFeed();
    }

    /// <summary>
    /// Resizing never restarts the quote feed.
    /// </summary>
    protected override bool ShouldRestartDataFeedOnSizeChanged(Avalonia.Size oldSize,Avalonia.Size newSize)
    {
        return false;
    }

    /// <summary>
    /// Copies the snapshot's texts and brush keys onto the two text blocks; navigation also calls
    /// it with a placeholder so old values are cleared before new data arrives.
    /// </summary>
    private void ApplyQuote(SecurityHeaderSnapshot snapshot)
    {
        _latest.Text=snapshot.LatestText;
        _latest.SetForegroundKey(snapshot.LatestBrushKey);
        _rise.Text=snapshot.RisePercentageText;
        _rise.SetForegroundKey(snapshot.RisePercentageBrushKey);
    }

    protected override string PanelTitle=>"F10";

    protected override string BuildNavigateUrl(Security security)
    {
        return ResolveUrl(security,ToPageTheme());
    }

    /// <summary>
    /// Takes the first URL that applies, in this order: AI F10 page, basic F10 page, industry chain
    /// for home futures, option contract brief, then CME realtime industry chain. Anything else,
    /// and a null or bad security, yields an empty string. For example, a Hong Kong stock with a
    /// valid code takes the AI F10 branch even though ResolveBasicUrl would also accept it.
    /// </summary>
    internal static string ResolveUrl(Security security,string pageTheme)
    {
        if(Security.IsNullOrBad(security))
            return string.Empty;

        var code=security.Code.ToString()!;
        if(UsesAiF10(security))
        {
            return HttpEndpoints.Resolve(UrlType.StockAiF10PageUrl,
                Uri.EscapeDataString(ToAiF10Code(security)),
                Uri.EscapeDataString(MarketEx.GetOldIdOrNewMarket(security.Market)));
        }
        var basicUrl=ResolveBasicUrl(security);
        if(basicUrl.Length!=0)
            return basicUrl;
        if(MarketTypeExtension.IsHomeFutures(security.Market))
            return HttpEndpoints.Resolve(UrlType.UrlIndustryChain,
                Uri.EscapeDataString(code),
                pageTheme);
        if(MarketTypeExtension.IsOption(security.Market))
        {
            // Options use their display code when one is available, otherwise the raw code.
            var displayCode=CodeDBManager.GetOptionDisplayCode(security);
            if(!string.IsNullOrWhiteSpace(displayCode))
                code=displayCode;
            return HttpEndpoints.Resolve(UrlType.OptionContractBriefUrl,
                Uri.EscapeDataString(code),
                pageTheme);
        }
        if(MarketTypeExtension.IsCMERealtimeMarket(security.Market))
        {
            return HttpEndpoints.Resolve(UrlType.CMRIndustryChainUrl,
                Uri.EscapeDataString(MarketEx.GetOldIdOrNewMarket(security.Market)),
                Uri.EscapeDataString(code),
                pageTheme);
        }
        return string.Empty;
    }

    protected override void OnSecurityNavigated(Security security)
    {
        // Cancels first so a reply for the previous security cannot act on this navigation.
        CancelAvailabilityCheck();
        _quoteBar.IsVisible=Security.IsGood(security) && UsesAiF10(security);
        _quote.Security=_quoteBar.IsVisible ? security : Security.BadSecurity;
        ApplyQuote(_quote.BuildPlaceholder());
        // Visibility and security are set before the feed is restarted; StartDataFeed only starts
        // quotes when the bar is visible.
        RestartDataFeed();
        if(!_quoteBar.IsVisible)
            return;
        _availabilityCheck=new CancellationTokenSource();
        // The task is not awaited, so navigation returns while the request runs with its 4000 ms
        // timeout.
        CheckAvailabilityAsync(security,_availabilityCheck.Token);
    }

    /// <summary>
    /// Falls back only when the reply is a JSON object with status_code -1 and a status_msg exactly
    /// equal to the service's not-found text built from this market and code. Any other reply, a
    /// failed request, a cancellation or a change of security leaves the AI F10 page in place.
    /// </summary>
    private async Task CheckAvailabilityAsync(Security target,CancellationToken cancellationToken)
    {
        var code=ToAiF10Code(target);
        var market=MarketEx.GetOldIdOrNewMarket(target.Market);
        try
        {
            var result=await HttpHelper.GetAsync(
                HttpEndpoints.Resolve(UrlType.StockAiF10AvailabilityUrl,
                    Uri.EscapeDataString(code),
                    Uri.EscapeDataString(market)),
                "application/x-www-form-urlencoded",
                timeout:4000,
                cancellationToken:cancellationToken);
            // Results are dropped when the request failed, was cancelled, or the widget moved to
            // another security in the meantime.
            if(!result.IsSuccess || cancellationToken.IsCancellationRequested || target!=security)
                return;
            using var document=JsonHelper.ParseDocument(result.GetString());
            var root=document.RootElement;
            if(root.ValueKind==JsonValueKind.Object
                && root.TryGetProperty("status_code",out var statusCode)
                && statusCode.ValueKind==JsonValueKind.Number
                && statusCode.TryGetInt32(out var value)
                && value==-1
                && root.TryGetProperty("status_msg",out var statusMessage)
                && statusMessage.ValueKind==JsonValueKind.String
                && string.Equals(statusMessage.GetString(),
                    "参数异常：找不到此股票:"+market+"-"+code,StringComparison.Ordinal))
            {
                // The fallback needs a basic URL; when there is none, the AI F10 page stays.
                var basicUrl=ResolveBasicUrl(target);
                if(basicUrl.Length!=0)
                {
                    _quoteBar.IsVisible=false;
                    _quote.Security=Security.BadSecurity;
                    StopDataFeed();
                    NavigateToPage(basicUrl);
                }
            }
        }
        catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested)
        {
        }
        catch(Exception exception)
        {
            LogHelper.Quote.LogWarn("AI-F10 资料检测失败: "+exception.GetType().Name);
        }
    }

    /// <summary>
    /// Cancels the pending check and unhooks the event before the base dispose, then disposes the
    /// controller last.
    /// </summary>
    public override void Dispose()
    {
        CancelAvailabilityCheck();
        _quote.SnapshotChanged-=ApplyQuote;
        base.Dispose();
        _quote.Dispose();
    }

    /// <summary>
    /// Also works with no pending check; clearing the field means the next navigation creates a
    /// fresh source.
    /// </summary>
    private void CancelAvailabilityCheck()
    {
        _availabilityCheck?.Cancel();
        _availabilityCheck?.Dispose();
        _availabilityCheck=null;
    }

    /// <summary>
    /// True for A shares, USTM, B shares, Hong Kong and US stocks, but only when a usable AI F10
    /// code exists; a Hong Kong code that cannot be normalised disables both the bar and the AI
    /// page.
    /// </summary>
    private static bool UsesAiF10(Security security)
    {
        return (security.Market.IsOneOfShanghaiShenzhenStockA()
                || security.Market==Markets.USTM
                || security.Market.IsOneOfStockB()
                || IsHongKongStock(security.Market)
                || IsUsStock(security.Market))
            && ToAiF10Code(security).Length!=0;
    }

    private static bool IsHongKongStock(Market market)
    {
        return market.IsOneOf(Markets.HongkongStock,Markets.HongkongStockG);
    }

    private static bool IsUsStock(Market market)
    {
        return market.IsOneOf(Markets.UsaNyse,Markets.UsaAmes,Markets.UsaNasdaqQ,
            Markets.UsaNasdaqS,Markets.UsaBatsNyse,Markets.UsaBatsNsdq);
    }

    /// <summary>
    /// Returns codes outside Hong Kong unchanged. Hong Kong codes lose an optional HK prefix in any
    /// case, must be one to five ASCII digits, and are then left-padded to five: "HK700" becomes
    /// "00700" and "5" becomes "00005", while "HK123456" or "HKAB" give an empty string.
    /// </summary>
    private static string ToAiF10Code(Security security)
    {
        var rawCode=security.Code.ToString()!;
        if(!IsHongKongStock(security.Market))
            return rawCode;
        var digits=rawCode.StartsWith("HK",StringComparison.OrdinalIgnoreCase) ? rawCode[2..] : rawCode;
        return digits.Length is >=1 and <=5 && digits.All(char.IsAsciiDigit)
            ? digits.PadLeft(5,'0')
            : string.Empty;
    }

    internal static string ResolveBasicUrl(Security security)
    {
        if(Security.IsNullOrBad(security))
            return string.Empty;
        var code=security.Code.ToString()!;
        if(IsUsStock(security.Market))
        {
            // US symbols must be 1 to 24 characters, start with an ASCII letter and contain only
            // letters, digits and dots; "BRK.B" passes, "1ABC" fails. Accepted symbols are
            // upper-cased and placed after a fixed path segment.
            if(code.Length is <1 or >24 || !char.IsAsciiLetter(code[0])
                || !code.All(character=>char.IsAsciiLetterOrDigit(character) || character=='.'))
                return string.Empty;
            var symbol=code.ToUpperInvariant();
            return HttpEndpoints.Resolve(UrlType.BasicF10HomeUrl)+"184/"+Uri.EscapeDataString(symbol)+"/";
        }
        // Funds use the fund F10 home resolved with the code, with a fixed page name appended.
        if(security.Market.IsOneOfFund())
            return HttpEndpoints.Resolve(UrlType.FundF10HomeUrl,Uri.EscapeDataString(code))+"interduce.html";
        if(security.Market.IsOneOfShanghaiShenzhenStockA()
            || security.Market==Markets.USTM
            || security.Market.IsOneOfStockB()
            || security.Market.IsOneofBonds()
            || security.Market.IsOneOf(Markets.UKQBYG)
            || IsHongKongStock(security.Market)
            || security.Market.IsOneOf(Markets.ShanghaiIndex,Markets.ShenzhenIndex)
			|| security.Market.IsOneOf(Markets.NewThreeBoardA,Markets.NewThreeBoardB,Markets.NewThreeBoardT))
        {
            return BuildBasicF10Url(security);
        }
        return string.Empty;
    }

    /// <summary>
    /// Puts the parent market's old id between root and code when that id is non-zero, giving
    /// root/id/code/; otherwise the result is root/code/.
    /// </summary>
    private static string BuildBasicF10Url(Security security)
    {
        var root=HttpEndpoints.Resolve(UrlType.BasicF10HomeUrl);
        var code=Uri.EscapeDataString(security.Code.ToString()!);
        var parentOldId=MarketEx.GetParentOldId(security.Market);
        return parentOldId!=0
            ? $"{root}{parentOldId}/{code}/"
            : root+code+"/";
    }

    /// <summary>
    /// Returns a script that hides every element matching .search.fr; errors inside it are
    /// swallowed, so a page without such elements is unaffected.
    /// </summary>
    protected override string BuildNavigationPatchScript()
    {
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

/// <summary>
/// F10 资料 Widget 模块。
/// </summary>
public sealed class FuturesF10Module:ViewableModule
{
    public override string WidgetKey=>WidgetKeys.FuturesF10;

    public override Widget CreateWidget()
    {
        return new FuturesF10Widget();
    }
}
