namespace GalvaRia.CompositeControl;

/// <summary>
/// 外汇报价选中明细载荷。
/// </summary>
/// <param name="Security">品种参考数据。</param>
/// <param name="BaseCurrency">交易对基础币种，如 EUR。</param>
/// <param name="QuoteCurrency">交易对计价币种，如 USD。</param>
/// <param name="Inverted">是否反转。</param>
/// <param name="UnitScale">单位倍数。</param>
public sealed record GalvaRiaForexOverviewSelectionPayload(
    GalvaRia.Model.Security Security,
    string BaseCurrency,
    string QuoteCurrency,
    bool Inverted,
    int UnitScale);
