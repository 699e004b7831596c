/*
 * Registers the page with the market navigation registry, and declares the page class with its
 * rotation state fields.
 */
using System.Runtime.CompilerServices;
using Avalonia.Collections;
using Avalonia.Controls;
using GalvaRia.Business;
using GalvaRia.Business.Client.SytanoServices.MarketInformation.RecentAndBoard;
using GalvaRia.Business.Formatting;
using GalvaRia.Http;
using GalvaRia.Interface.MarketInformation.Hushenjing;
using GalvaRia.Interface.MarketInformation.Sector;
using GalvaRia.Interface.MarketNavigation;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.WorkSuite;
using GalvaRia.Model;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Workspace.Abstractions;
using GalvaRia.Workspace.Dispatch;

namespace GalvaRia.Product.Pages;

/// <summary>沪深京行情：行情列表 + 板块轮动。显式初始化避免并发静态构造器死锁。</summary>
internal static class HushenjingPageRegistration
{
    /// <summary>
    /// Runs once when the module loads, before other code in it. Each time the registry calls the
    /// factory, a new page is created.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        MarketNavigationPageRegistry.Register(MarketNavigationFunctionIds.Hushenjing, () => new HushenjingListsPage());
    }
}

/// <summary>
/// 沪深京行情功能树页。行情列表页签承载原列表表格及左侧远程行情树；板块轮动作为与
/// 行情列表并列的二级视图提供板块强弱分析。
/// </summary>
internal sealed partial class HushenjingListsPage : UserControl, IDisposable, IMarketNavigationPage
{
    private readonly string _persistedRotationMetricKey;
    private readonly string _persistedRotationSectorKindKey;
    /// <summary>
    /// Raised by each rotation load, and async results compare their captured value against it.
    /// </summary>
    private long _rotationLoadVersion;
    private IReadOnlyList<HushenjingRotationRank> _rotationRanks = [];
    /// <summary>
    /// Uses the default comparer; each load later replaces it with an ordinal-keyed copy.
    /// </summary>
    private IReadOnlyDictionary<string, Security> _rotationSectors = new Dictionary<string, Security>();
    private IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>>? _rotationData;
    private IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? _rotationRatioCounts;
    private IReadOnlyDictionary<int, Security>? _rotationMemberSectors;
    private IReadOnlyList<int>? _rotationAllMembers;
    /// <summary>
    /// When null, _allQuotes is used in its place for ratio counts.
    /// </summary>
    private RotationMemberCapture? _rotationRealtimeMembers;
    /// <summary>
    /// Trimmed search-box text used by RenderRotation and the watchlist filter.
    /// </summary>
    private string _rotationFilter = string.Empty;
}
