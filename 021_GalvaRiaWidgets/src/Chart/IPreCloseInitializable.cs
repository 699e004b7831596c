namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 昨收价初始化接口
/// </summary>
public interface IPreCloseInitializable
{
    /// <summary>
    /// 使用昨收价初始化
    /// </summary>
    /// <param name="preClose">昨收价（大于0有效）</param>
    void Initialize(double preClose);
}
