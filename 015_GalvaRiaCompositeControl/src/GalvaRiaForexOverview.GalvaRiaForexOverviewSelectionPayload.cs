using GalvaRia.Model;

namespace GalvaRia.CompositeControl;

/// <summary>
/// 外汇行情总览单行点击后向页面宿主传递的参数。
/// </summary>
/// <param name="Security">选中的品种合约。</param>
/// <param name="BaseCurrency">当前展示口径的基准币种。</param>
/// <param name="QuoteCurrency">当前展示口径的计价币种。</param>
/// <param name="Inverted">最近价与涨跌幅是否按反向报价取倒数。</param>
/// <param name="UnitScale">展示成交额与成交量时使用的单位倍率。</param>
public sealed record GalvaRiaForexOverviewSelectionPayload(
    Security Security,
    string BaseCurrency,
    string QuoteCurrency,
    bool Inverted,
    int UnitScale);
