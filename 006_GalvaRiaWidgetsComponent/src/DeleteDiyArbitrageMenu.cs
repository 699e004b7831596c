/*
 * A menu item that shows whenever at least one security is selected and, on press, hands the whole
 * selection to the arbitrage manager in a single call.
 */
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.Business.DiyArbitrage;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Model;
namespace GalvaRia.Widgets.Component;

/// <summary>
/// 删除套利菜单处理器。
/// 功能：在选中一个或多个合约时显示”删除套利”菜单项，并删除对应的套利设置。
/// </summary>
public class DeleteDiyArbitrageMenu : BaseSecurityGridMenuItem
{
    /// <summary>
    /// 构造函数。
    /// </summary>
    public DeleteDiyArbitrageMenu() : base("DiyArbitrage.Delete")
    {
    }

    /// <summary>
    /// 判断是否显示菜单项。
    /// 只要选中了合约，就显示此菜单项。
    /// </summary>
    /// <returns>true：显示菜单项；false：不显示</returns>
    protected override bool ShouldShowMenuItem()
    {
        // Together with the base's count check, the action only runs when the selection is not
        // empty.
        return SelectedSecurities.Any();
    }

    protected override async Task ExecuteActionAsync()
    {
        // 使用方法重载，传入合约列表，一次性处理所有选中的合约
        await DiyArbitrageContractManager.DeleteDiyArbitrageRange(SelectedSecurities);
    }
}
