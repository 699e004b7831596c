using System.Threading.Tasks;
using GalvaRia.Business;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
namespace GalvaRia.Widgets.Component;

/// <summary>
/// 期货下单菜单处理器。
/// 功能：在行情网格中提供”下单”菜单项，点击后发送命令给期货下单组件。
/// 继承自 SingleSecurityMenuItem，只处理单选合约的情况。
/// </summary>
public class FutureOrderMenu : SingleSecurityMenuItem
{
    /// <summary>
    /// 构造函数。
    /// </summary>
    public FutureOrderMenu() : base("LeftListWidget.Order")
    {
    }

    /// <summary>
    /// 判断是否显示菜单项。
    /// 只有在合约有效且未被禁止期货下单时，才显示”下单”选项。
    /// </summary>
    /// <returns>
    /// true → 显示下单菜单；
    /// false → 隐藏。
    /// </returns>
    protected override bool ShouldShowMenuItem()
    {
        // 若没有选中合约，或该合约被禁止期货下单，则不显示
        return !Security.IsNullOrBad(SelectedSecurity) && !SecurityHelper.IsForbidFutOrder(SelectedSecurity, false, true, true, true);
    }

    /// <summary>
    /// 菜单点击后的执行动作。
    /// 功能：构造期货下单命令参数 → 发送至全局事件中心 ConsoleEvents → 通知下单控件（FutureHelper）弹出下单窗口并定位到指定合约。
    /// </summary>
    protected override async Task ExecuteActionAsync()
    {
        // 构造下单命令参数
        var futOrderCommand = new FutureHelperCommandArg
        {
            CommandType = FutureCommandType.SendMessage,   // 命令类型：强制激活下单窗口
            MessageType = CommandMessageType.ShowFutureOrder,         // 消息类型：市场+代码
            MessageArg = new string[] // 消息内容：市场编号 & 合约代码
            {
                SelectedSecurity.Market.ToString(),   // 合约所属交易所或市场编码
                SelectedSecurity.Code.ToString()      // 合约代码（如 IF2510）
            }
        };

        // 通过全局事件总线发送命令，通知期货下单模块激活选中合约
        ConsoleEvents.InvokeFutureHelper(futOrderCommand);
        await Task.CompletedTask;
    }
}
