/*
 * Lays out two market charts side by side and keeps them showing one shared security. The two
 * controls passed in may be zero-size MarketAnalysisChartSlot placeholders. A slot adds itself as
 * a child, supplies a combo-chart node for the horizontal split, and relays any security set on it
 * to ApplySecurity. ApplySecurity stores that security and forwards it to the DiyPage connected
 * through ConnectWorkspace. ResolveContent builds the actual charts. Each chart is tracked while
 * it sits in the visual tree and receives the stored security when it loads.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.UI;
using GalvaRia.Workspace.DiyPage;
using System.Text.Json;

namespace GalvaRia.Product.Pages;

internal sealed class MarketAnalysisCharts : FxGrid, IDisposable
{
	private DiyPage? _workspace;
	private bool _disposed;
	private readonly MarketAnalysisChartSlot? _trendSlot;
	private readonly MarketAnalysisChartSlot? _daySlot;
	private readonly Control _trend;
	private readonly Control _day;
	private Security _security = Security.BadSecurity;
	private readonly HashSet<Widget> _activeCharts = [];
	/// <summary>
	/// Only slot controls join the grid. A plain control is kept only so ResolveContent can lease
	/// it for its fallback container. Bind can already forward a security the slot holds.
	/// </summary>
	public MarketAnalysisCharts(Control trend, Control day)
	{
		_trend = trend;
		_day = day;
		_trendSlot = trend as MarketAnalysisChartSlot;
		_daySlot = day as MarketAnalysisChartSlot;
		_trendSlot?.Bind(this);
		_daySlot?.Bind(this);
		if(_trendSlot is not null) Children.Add(trend);
		if(_daySlot is not null) Children.Add(day);
	}
	internal string StorageKey => _trendSlot?.StorageKey ?? "market-analysis";
	internal DiyLayoutNode CreateLayout() => DiyLayoutNode.CreateSplitFromChildren(
		DiyLayoutNode.SplitDirection.Horizontal,
		_trendSlot?.CreateNode() ?? DiyLayoutNode.CreateContainer("__market_trend", "分时图"),
		_daySlot?.CreateNode() ?? DiyLayoutNode.CreateContainer("__market_day", "分析图"),
		0.5);
	/// <summary>
	/// Each fallback container key gets a lease on the original control, and the combo-chart key
	/// gets a new widget. Any other key yields null.
	/// </summary>
	internal Control? ResolveContent(string key, DiyLayoutNode node)
	{
		if(key == "__market_trend") return new MarketPanelLease(_trend, false);
		if(key == "__market_day") return new MarketPanelLease(_day, false);
		if(key != WidgetKeys.ComboChart) return null;
		// Reads the config of the active tab, with the index clamped. For example, index 5 with
		// two tabs reads tab 1. No tabs means a null config.
		string? config=node.Tabs.Count==0 ? null : node.Tabs[Math.Clamp(node.ActiveTabIndex,0,node.Tabs.Count-1)].WidgetConfigJson;
		var chart=ModuleHost.CreateWidget(key,config);
		// The set holds only charts now in the tree, so ClearSecurity resets just those.
		chart.AttachedToVisualTree+=(_,_)=>_activeCharts.Add(chart);
		chart.DetachedFromVisualTree+=(_,_)=>_activeCharts.Remove(chart);
		// The security is applied at load, not at creation, so a chart that loads late still gets
		// the latest stored value.
		chart.Loaded+=(_,_)=>{if(!_disposed&&chart is ISecuritySettable settable) settable.security=_security;};
		return chart;
	}
	internal void ConnectWorkspace(DiyPage workspace)
	{
		// Unhooks any earlier workspace so only one receives attach callbacks.
		DisconnectWorkspace();
		_workspace=workspace;
		workspace.AttachedToVisualTree+=OnWorkspaceAttached;
		if(Security.IsGood(_security)) workspace.ApplySecuritySelection(_security);
	}
	private void OnWorkspaceAttached(object? sender,Avalonia.VisualTreeAttachmentEventArgs e)
	{
		// Replays the selection when the workspace enters the tree, in case it was stored before
		// then.
		if(Security.IsGood(_security)) _workspace?.ApplySecuritySelection(_security);
	}
	internal void DisconnectWorkspace()
	{
		if(_workspace is not null) _workspace.AttachedToVisualTree-=OnWorkspaceAttached;
		_workspace=null;
	}
	internal void RefreshVisibility() { }
	internal void ClearSecurity()
	{
		_security=Security.BadSecurity;
		foreach(var chart in _activeCharts) if(chart is ISecuritySettable settable) settable.security=Security.BadSecurity;
	}
	internal void ApplySecurity(Security security)
	{
		// A repeat of the same security does nothing. An invalid one clears the charts instead of
		// being forwarded.
		if(_disposed || _security==security) return;
		if(!Security.IsGood(security)) { ClearSecurity(); return; }
		_security=security;
		_workspace?.ApplySecuritySelection(security);
	}
	public void Dispose()
	{
		if(_disposed) return;
		_disposed=true;
		ContextMenu?.Close();
		DisconnectWorkspace();
	}
}

internal sealed class MarketAnalysisChartSlot : Control, ISecuritySettable, ISecuritySelectionReceiver, IDisposable
{
	private readonly string _period;
	private readonly IReadOnlyList<string> _indicators;
	private MarketAnalysisCharts? _owner;
	private Security _security=Security.BadSecurity;
	public MarketAnalysisChartSlot(string storageKey,string period,IReadOnlyList<string> indicators)
	{
		StorageKey=storageKey;
		_period=period;
		_indicators=indicators;
		Width=Height=0;
		IsHitTestVisible=false;
	}
	internal string StorageKey { get; }
	/// <summary>
	/// Setting the property always forwards to the owner, which ignores duplicates.
	/// </summary>
	public Security security { get=>_security; set { _security=value; _owner?.ApplySecurity(value); } }
	internal void Bind(MarketAnalysisCharts owner)
	{
		_owner=owner;
		// A security set before binding is replayed to the new owner.
		if(Security.IsGood(_security))owner.ApplySecurity(_security);
	}
	protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if(change.Property==IsVisibleProperty) _owner?.RefreshVisibility();
	}
	internal DiyLayoutNode CreateNode()
	{
		var node=DiyLayoutNode.CreateContainer(WidgetKeys.ComboChart,"分析图");
		// Puts the period and indicator list into the first tab's config JSON, which
		// ResolveContent later passes to CreateWidget.
		node.Tabs[0].WidgetConfigJson=Util.JsonHelper.SerializeObjectByModel(new{Type=_period,IsFilter=false,IndList=_indicators});
		return node;
	}
	public void Dispose() { _owner?.Dispose(); _owner=null; }
}
