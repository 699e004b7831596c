/*
 * Wraps a security grid control in a themed container that overlays an empty-state panel and a
 * retry button, and keeps both in step with the grid's result state. While the view is attached,
 * the grid's state-change event drives UpdateState. An optional eight-second timer turns a long
 * pending load into a slow state that offers a retry. Retry either re-requests the grid's block or
 * restarts a widget's feed, then refreshes metadata. Dispose unhooks everything and removes the
 * view from its parent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business.Layout;
using GalvaRia.Http;
using GalvaRia.Interface;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;
using System.Threading.Tasks;
namespace GalvaRia.Product.Pages;

using Blocks=ServiceBase.MarketData.Blocks;

internal sealed class MarketBoardView:UserControl,IDisposable{
    private readonly ISecurityGrid? _grid;
    private WeakReference<CompositionContainerVisual>? _compositionParent;
    private readonly GalvaRiaEmptyStatePanel _empty;
    private readonly FxButton _retry;
    private readonly DispatcherTimer? _loadingTimer;
    private long _loadingSource;
    private bool _slow;
    private string? _unavailableMessage;
        private Task? _metadataRefresh;
    private bool _attached;
    private bool _disposed;

    internal Func<Task>? RetryMetadataAsync{get; set;}

    /// <summary>
    /// Concurrent callers share one run: RetryMetadataAsync is called again only when no refresh
    /// exists or the last one has completed. After Dispose, or with no delegate set, a completed
    /// task is returned.
    /// </summary>
    internal Task RefreshMetadataAsync()=>_disposed||RetryMetadataAsync==null?Task.CompletedTask:_metadataRefresh is not{IsCompleted:false}?_metadataRefresh=RetryMetadataAsync():_metadataRefresh;

    public MarketBoardView(Control control,MarketWorkspaceThemeResources? themeResources=null,bool showLoading=false){
        _empty=new GalvaRiaEmptyStatePanel("当前暂无数据");
        _empty.IsHitTestVisible=false;
        _empty.IsVisible=false;
        _retry=new FxButton{Content="重试",Variant=GalvaRiaButtonVariant.Ghost,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Bottom};
        GridControl=control;
        _grid=control as ISecurityGrid;
                // The timer exists only when loading feedback is asked for. Its presence enables
                // the loading and slow states and changes how retry visibility is decided.
                if(showLoading){
                        _loadingTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(8)};
                        _loadingTimer.Tick+=OnSlowRequest;
                }
        var container=new FxGrid{ClipToBounds=true};
        if(themeResources==null)container.SetBackgroundKey("Brush.SurfaceSecondary");else container.Background=themeResources.CategoryContentBrush;
        container.Children.Add(control);
        container.Children.Add(_empty);
        _retry.SetMarginMetrics(ComponentMetricKeys.MarginMd,ComponentMetricKeys.MarginMd,ComponentMetricKeys.MarginMd,ComponentMetricKeys.MarginMd);
        _retry.IsVisible=false;_retry.Click+=OnRetry;
        container.Children.Add(_retry);
        Content=container;
    }

    public Control GridControl{get;}

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e){
        base.OnAttachedToVisualTree(e);
        // The _attached flag stops a repeated attach from subscribing twice. The parent's
        // composition visual is held weakly so that detaching can remove this element's visual
        // from it.
        if(_disposed||_attached)return;
        if(this.GetVisualParent() is{}parent&&ElementComposition.GetElementVisual(parent) is CompositionContainerVisual compositionParent)_compositionParent=new WeakReference<CompositionContainerVisual>(compositionParent);
        _attached=true;
        if(_grid!=null)_grid.SecuritiesStateChanged+=OnGridStateChanged;
        UpdateState();
    }
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e){
        Unsubscribe();
        if(_compositionParent?.TryGetTarget(out var parent)==true&&ElementComposition.GetElementVisual(this) is{}visual)parent.Children.Remove(visual);
        _compositionParent=null;
        base.OnDetachedFromVisualTree(e);
    }
    private void OnGridStateChanged(object? sender,EventArgs e)=>UpdateState();
    private void Unsubscribe(){if(_attached&&_grid!=null)_grid.SecuritiesStateChanged-=OnGridStateChanged;_attached=false;_loadingTimer?.Stop();_slow=false;_empty.IsVisible=false;_retry.IsVisible=false;}
    private async void OnRetry(object? sender,RoutedEventArgs e){
        if(_disposed)return;
        _retry.IsEnabled=false;
        try{
            // Local securities skip the block request path. Marking the grid Pending and calling
            // UpdateState before the request shows the loading text and starts a fresh slow
            // countdown.
            if(_loadingTimer!=null&&_grid!=null&&_grid.GridBlock!=Blocks.local_securities){
                _slow=false;_loadingTimer.Stop();
                _grid.ReportSecuritiesResult(SecurityListResultState.Pending);
                UpdateState();_grid.RequestBlockSecurities(_grid.GridBlock);
            }else if(GridControl is Widget widget)widget.RestartDataFeed();
            await RefreshMetadataAsync();
        }catch(Exception ex){
            LogHelper.Quote.LogError($"[MarketBoardView] 行情重试失败: {ex}");
            SetUnavailableMessage("行情请求失败，请重试");
        }finally{if(!_disposed)_retry.IsEnabled=true;}
    }
    internal void SetUnavailableMessage(string message){_unavailableMessage=message;UpdateState();}
    private void OnSlowRequest(object? sender,EventArgs e){_loadingTimer?.Stop();_slow=true;UpdateState();}
    /// <summary>
    /// Example with a timer: no rows and a Pending state mean loading, so the timer starts. If
    /// eight seconds pass without change, OnSlowRequest sets _slow, the text switches to the slow
    /// message and retry appears.
    /// </summary>
    private void UpdateState(){
        if(_disposed||!_attached||_grid==null)return;
        var state=_grid.SecuritiesResultState;
        bool empty=_grid.DisplayedSecurities.Count==0;
        bool loading=_loadingTimer!=null&&empty&&state==SecurityListResultState.Pending;
        // A new source version, or leaving the loading state, clears the slow flag and stops the
        // timer, so each source gets its own countdown.
        if(_loadingSource!=_grid.SecuritiesSourceVersion||!loading){
            _loadingSource=_grid.SecuritiesSourceVersion;_slow=false;_loadingTimer?.Stop();
        }
        if(loading&&!_slow)_loadingTimer?.Start();
        bool failed=state==SecurityListResultState.Failed||_loadingTimer!=null&&state==SecurityListResultState.Failed;
        // The panel shows only when there are no rows and there is a reason to explain: an
        // external message, loading, failure or an explicit Empty result.
        _empty.IsVisible=empty&&(_unavailableMessage!=null||loading||failed||state==SecurityListResultState.Empty);
        _empty.IsIconVisible=!loading;
        // Text priority is the external message first, then failure, then slow, then loading, then
        // the plain no-data text.
        _empty.Text=_unavailableMessage??(failed?"行情请求失败，请重试":loading?_slow?"行情响应较慢，可重试":"正在加载行情…":"当前暂无数据");
                _retry.Content=failed&&!empty?"行情刷新失败，重试":"重试";
                // Without a timer the button follows the panel. With one, it appears on failure,
                // on a slow load, or on an empty list with an external message.
                _retry.IsVisible=_loadingTimer==null?_empty.IsVisible:failed||_slow||(empty&&_unavailableMessage!=null);
        // The message is cleared only after the text is set, so it stays until rows arrive.
        if(!empty)_unavailableMessage=null;
    }
    
        public void Dispose(){
        if(_disposed)return;
        _disposed=true;RetryMetadataAsync=null;_retry.Click-=OnRetry;
        if(_loadingTimer!=null)_loadingTimer.Tick-=OnSlowRequest;
        Unsubscribe();
        var parent=this.GetVisualParent();
        // Detaches according to the parent's kind. A ContentPresenter is cleared through its
        // templated ContentControl owner when that owner holds this view, and directly otherwise.
        // A Panel drops the view from Children, and a Decorator clears its Child.
        switch(parent){
            case ContentPresenter presenter when ReferenceEquals(presenter.Content,this):
                if(presenter.TemplatedParent is ContentControl owner&&ReferenceEquals(owner.Content,this))owner.Content=null;else presenter.Content=null;
                break;
            case Panel panel:panel.Children.Remove(this);break;
            case Decorator decorator when ReferenceEquals(decorator.Child,this):decorator.Child=null;break;
        }
        Content=null;
    }
}
