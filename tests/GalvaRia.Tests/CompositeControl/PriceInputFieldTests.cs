using GalvaRia.CompositeControl.TradeControl;
using GalvaRia.Model;
using Xunit;

namespace GalvaRia.Tests.CompositeControl;

public class PriceInputFieldTests
{
    /// <summary>The price-type popup and the trade settings' price combos show each choice's Chinese name.</summary>
    [Fact]
    public void SelectablePriceTypes_showTheirChineseNames()
    {
        Assert.Equal(["最新价", "对手价", "涨跌停价", "最优价", "中间价"],
            PriceInputField.GetSelectablePriceTypes().Select(PriceInputField.GetPriceTypeDisplayText));
    }
}
