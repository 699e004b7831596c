using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Chart;

/// <summary>
/// 异步指标数据仓
/// <para>将耗时的指标计算逻辑卸载至后台线程（如 Task.Run）执行，不阻塞 UI 渲染主线程。</para>
/// <para>计算完成后，当需要更新绘图或触发重绘时，必须调用 context.InvokeOnUIThreadAsync 或 context.RequestRedraw()。</para>
/// </summary>
public interface IAsyncIndicatorDataFeeder
{
    /// <summary>
    /// 异步重新刷新数据
    /// </summary>
    /// <param name="context">图表数据仓环境基础设施</param>
    /// <param name="cancellationToken">异步任务取消令牌（当标的或周期切换时抛出）</param>
    /// <returns>异步任务</returns>
    Task RefreshAsync(IIndicatorDataFeedContext context, CancellationToken cancellationToken);
}
