/*
 * Lists six account actions: adding, removing, renaming, regrouping, moving to the top and setting
 * order sharing.
 */
namespace GalvaRia.Interface.Trade;

/// <summary>
/// 多账户交易窗体的按钮操作类型
/// </summary>
public enum MutliTradeAccountOperate
{
    AddAccount,
    RemoveAccount,
    ModifyAccountUserName,
    ChangeAccountGroup,
    UpAccountToTop,
    SetAccountUserOrderShare,
}
