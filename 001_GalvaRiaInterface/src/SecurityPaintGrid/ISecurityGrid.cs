/*
 * Main contract of a security grid. It tracks the result state and source version of its security
 * request, and it holds the displayed, local and cached full security lists along with the block
 * and markets it shows. Outside code can push lists in through the Out methods and register
 * function components.
 */
using Avalonia.Media;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using System;
using System.Collections.Generic;

namespace GalvaRia.Interface.SecurityPaintGrid;

public interface ISecurityGrid
{
    SecurityListResultState SecuritiesResultState { get; }
    long SecuritiesSourceVersion { get; }
    event EventHandler SecuritiesStateChanged;
    /// <summary>
    /// Lets the request side report the outcome state; listeners watch SecuritiesStateChanged.
    /// </summary>
    void ReportSecuritiesResult(SecurityListResultState state);
    /// <summary>
    /// Returns a handle that ends route tracking when disposed, so a request can be wrapped in a
    /// using block.
    /// </summary>
    IDisposable TrackSecuritiesRequestRoutes();
    string DisplayName { set; get; }
    List<Security> DisplayedSecurities { get; set; }
    /// <summary>
    /// The flag lets the caller set the list without subscribing real-time data for it right away.
    /// </summary>
    void SetDisplayedSecurities(List<Security> securities, bool deferRealtimeSubscription);
    List<Security> LocalSecurities { get; }
    Block GridBlock { get; set; }
    List<Market> LocalMarkets { get; set; }

    /// <summary>
    /// 筛选功能,当前全部数据,因为请求证券完成(股票)后,表格自动选中第一个才请求期权,因而当前缓存的是请求此证券列表
    /// </summary>
    public List<Security> CachedFullSecurityList { get; set; }
    public QuoteField SortField { get; }
    IRealTimeReplyData ExtraRealtimeData { get; set; }

    HashSet<int> CurrentFilterTagIndexSet { get; set; }
    void OutSetLocalSecurities(List<Security> securities);
    void OutUpdateLocalSecurityOrder(List<Security> securities);
    /// <summary>
    /// Applies a new local list together with the securities that were added and removed.
    /// </summary>
    void OutApplyLocalSecurities(List<Security> securities, IReadOnlyList<Security> added, IReadOnlyList<Security> removed);
    void RegisterFunction(IPaintGridFunction value);
    void PushStop();
    void GotoQuotationPage();
    void RequestBlockSecurities(Block block);
    void SetScrollGridProperty(bool isChecked);
}
