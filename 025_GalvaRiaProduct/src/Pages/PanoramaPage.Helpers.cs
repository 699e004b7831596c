/*
 * Keeps at most one cancellable load running for a caller whose isActive check gates both new
 * starts and failure reporting.
 */
using GalvaRia.Logging;
namespace GalvaRia.Product.Pages;

internal sealed class PanoramaRequest:IDisposable{
    private readonly Func<bool> _isActive;
    private CancellationTokenSource? _request;
    
        private bool _disposed;
    internal PanoramaRequest(Func<bool> isActive){_isActive=isActive;}
    internal void Start(Func<CancellationToken,Task> load,Action failed){if(_disposed||!_isActive())return;Cancel();var request=new CancellationTokenSource();_request=request;RunAsync(load,failed,request,request.Token);}
    /// <summary>
    /// Cancellation of its own token is swallowed. Other errors are always logged but report
    /// failure only when the request is not cancelled, disposed or inactive. The finally disposes
    /// the source only while it is still current, because Cancel has already disposed a replaced
    /// one.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken,Task> load,Action failed,CancellationTokenSource request,CancellationToken token){try{await load(token);}catch(OperationCanceledException)when(token.IsCancellationRequested){}catch(Exception ex){if(!token.IsCancellationRequested&&!_disposed&&_isActive())failed();LogHelper.Quote.LogWarn($"[AStockPanorama] 区域读取失败: {ex.GetType().Name}: {ex.Message}");}finally{if(ReferenceEquals(_request,request)){_request=null;request.Dispose();}}}
    internal void Cancel(){var old=_request;_request=null;if(old==null)return;old.Cancel();old.Dispose();}
    
        public void Dispose(){_disposed=true;Cancel();}
}
