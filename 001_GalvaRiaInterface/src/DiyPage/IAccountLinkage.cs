/*
 * Contract for panels that follow account switches and report the linkage group they belong to.
 */
namespace GalvaRia.Interface.DiyPage
{
    /// <summary>
    /// 账户联动面板接口。
    /// 交易模块的小面板通过此接口接收账户切换广播并加载对应类数据。
    /// </summary>
    public interface IAccountLinkage
    {
        void OnAccountChanged(AccountLinkageParam param);
        DiyGroupLinkageParam GetLinkageParam();
    }
}
