/*
 * Contract for panels that follow product class switches. Like the other linkage interfaces, it
 * also returns its group parameters.
 */
namespace GalvaRia.Interface.DiyPage
{
    /// <summary>
    /// 品种类联动面板接口。
    /// 行情模块的小面板通过此接口接收品种切换广播并加载对应类数据。
    /// </summary>
    public interface IProductClassLinkage
    {
        void OnProductClassChanged(ProductClassLinkageParam param);
        DiyGroupLinkageParam GetLinkageParam();
    }
}
