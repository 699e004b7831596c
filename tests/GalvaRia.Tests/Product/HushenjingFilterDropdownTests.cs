/*
 * Calls the dropdown's private BuildSubItems through reflection with one parent item and one
 * child. It then reads the button contents of the single WrapPanel in the returned panel: the
 * parent's name comes first, then each child's name.
 */
using System.Reflection;
using Avalonia.Controls;
using GalvaRia.Product.Pages;
using GalvaRia.Tests.UI;
using GalvaRia.UI;
using Xunit;

namespace GalvaRia.Tests.Product;

public class HushenjingFilterDropdownTests
{
    [Fact]
    public void SubItemPanelLabelsTheParentTagWithItsName()
    {
        HeadlessSession.Run(() =>
        {
            // Only the name is used here, so the other two constructor arguments are left null.
            var parent = new HushenjingFilterItem("银行", null!, null!);
            var dropdown = new HushenjingFilterDropdown(new HushenjingFilter("industry", "行业", "stockIndustry"),
                _ => Task.FromResult<IReadOnlyList<HushenjingFilterItem>>([parent]), null,
                _ => Task.FromResult<IReadOnlyList<HushenjingFilterItem>>([]), (_, _) => { });

            var panel = (Panel)typeof(HushenjingFilterDropdown).GetMethod("BuildSubItems", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(dropdown, [parent, new List<HushenjingFilterItem> { new("国有大型银行", null!, null!) }])!;

            var tags = panel.Children.OfType<WrapPanel>().Single().Children.Cast<FxButton>().Select(tag => tag.Content);
            Assert.Equal(["银行", "国有大型银行"], tags);
        });
    }
}
