/*
 * Contract for panels that follow time switches and report the linkage group they belong to.
 */
namespace GalvaRia.Interface.DiyPage
{
    /// <summary>
    /// 时间联动面板接口。
    /// 交易模块的历史成交等需要按时间搜索的小面板通过此接口接收时间切换广播。
    /// </summary>
    public interface ITimeLinkage
    {
        void OnTimeChanged(TimeLinkageParam param);
        DiyGroupLinkageParam GetLinkageParam();
    }
}
