/*
 * Names the account-list operations, from adding and removing to top placement and order share.
 */
namespace GalvaRia.Interface.Trade;

public enum MutliTradeAccountOperate
{
    AddAccount,
    RemoveAccount,
    ModifyAccountUserName,       // 修改账号显示名称
    ChangeAccountGroup,          // 修改账号组
    UpAccountToTop,              // 账号置顶
    SetAccountUserOrderShare,    // 设置自定义单笔下单数
}
