/*
 * Names other securities, and which of their fields, a calculator reads.
 */
using GalvaRia.Model;

namespace GalvaRia.QuoteCenter.Calculators;

public class CalculatorReleatedCodeInfo
{
    public ICollection<QuoteField> Fields; //依赖Security 相关的字段
    public ICollection<Security> Securities; //依赖相关证券信息
}
