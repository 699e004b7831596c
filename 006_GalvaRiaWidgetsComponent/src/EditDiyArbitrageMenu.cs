/*
 * A single-security menu item whose visibility check returns false, so the base sets IsVisible to
 * false every time the menu opens; its action completes at once without doing anything.
 */
using System.Threading.Tasks;
using GalvaRia.Business.DiyArbitrage;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
namespace GalvaRia.Widgets.Component;

/// <summary>
/// 编辑套利菜单处理器。
/// 功能：在右键菜单中显示”修改套利”选项，用于编辑已存在的套利配置。
/// </summary>
public class EditDiyArbitrageMenu : SingleSecurityMenuItem
{
    /// <summary>
    /// 构造函数。
    /// </summary>
    public EditDiyArbitrageMenu() : base("DiyArbitrage.Modify")
    {
    }

    /// <summary>
    /// 判断是否显示菜单项。
    /// 用于套利窗体，当前不再使用菜单项。
    /// </summary>
    /// <returns>false → 不显示</returns>
    protected override bool ShouldShowMenuItem()
    {
        return false;
    }

    protected override async Task ExecuteActionAsync()
    {
        await Task.CompletedTask;
    }
}
