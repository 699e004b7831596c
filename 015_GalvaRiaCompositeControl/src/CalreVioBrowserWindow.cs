using GalvaRia.CompositeControl;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl;

/// <summary>
/// 暴露当前 composite 认可的 <see cref="GalvaRiaBrowserView" /> 类型，
/// 创建页面配置、更新窗口外观、重置状态等生命周期操作都由具体 browser view 类型自行承载。
///
/// <para>
/// 业务 bridge 据此读取当前窗口的订阅 URL，并在调用栈上向下转型到
/// composite 内部具体子类，开展完整的内部生命周期方法调用。
/// </para>
/// </summary>
internal interface CalreVioBrowserWindow
{
    /// <summary>
    /// 获取当前窗口持有的 <see cref="GalvaRiaBrowserView" />，运行时类型为
    /// composite 内部具体子类。
    /// </summary>
    GalvaRiaBrowserView BrowserView { get; }
}
