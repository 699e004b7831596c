using Avalonia.Controls;
using System.Threading.Tasks;

namespace GalvaRia.Interface.GridHeader
{
    /// <summary>
    /// 表格表头设置对话框服务。
    /// 数据层行情面板通过该接口请求顶层打开表头设置，不直接依赖具体窗口实现。
    /// </summary>
    public interface IGridHeaderSettingsDialogService
    {
        /// <summary>
        /// 显示行情表头设置对话框。
        /// </summary>
        /// <param name="boardTypeKey">当前表格面板标识。</param>
        /// <param name="sourceControl">右键菜单打开位置所在控件。</param>
        Task ShowSecurityGridHeaderSettingsAsync(string boardTypeKey, Control? sourceControl);
    }
}
