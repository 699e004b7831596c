namespace GalvaRia.Interface.Chart;

/// <summary>
/// 特约指标工厂接口。
/// 为插件基础类库提供创建上下文指标的能力。
/// 内核具体实现该工厂，负责将 Indicator ID 绑定到插件实体的映射。
/// </summary>
public interface ISpecialIndicatorFactory
{
    /// <summary>
    /// 根据指标 ID 创建对应的插件实例。
    /// </summary>
    /// <param name="indicatorId">指标标识字符串（如 "SELL"）。</param>
    /// <returns>返回对应注册的指标插件实例，不支持则返回 null。</returns>
    ISpecialIndicatorPlugin? Create(string indicatorId);

    /// <summary>
    /// 判断该指标 ID 是否属于本插件体系支持的上下文特殊工矿绘制（例如主图 MAI 或副图 SELL）。
    /// </summary>
    bool IsSpecialIndicator(string indicatorId);
}
