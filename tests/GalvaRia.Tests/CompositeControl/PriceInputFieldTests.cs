using Avalonia.LogicalTree;
using GalvaRia.CompositeControl.TradeControl;
using GalvaRia.Model;
using GalvaRia.Tests.UI;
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

    /// <summary>Without negatives allowed, the down stepper stops at 0 instead of committing -0.01.</summary>
    [Fact]
    public void StepDownFromZero_staysAtZero()
    {
        HeadlessSession.Run(() =>
        {
            var field = new PriceInputField { Value = 0m };
            field.GetLogicalDescendants().OfType<TradeSpinButtonPair>().Single().SpinInvoked!(false);
            Assert.Equal(0m, field.Value);
        });
    }
}
