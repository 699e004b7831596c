using Avalonia;
using GalvaRia.Business.TradeSettings;
using GalvaRia.CompositeControl.Settings.Trade;
using GalvaRia.Tests.UI;
using GalvaRia.UI;
using Xunit;

namespace GalvaRia.Tests.CompositeControl;

public class CloseTodaySettingsPanelTests
{
    /// <summary>With no products loaded there are no toggles, and saving keeps the saved priority list.</summary>
    [Fact]
    public void SaveWithNoProductsLoaded_keepsTheSavedPriorities()
    {
        HeadlessSession.Run(() =>
        {
            ThemeManager.Current.Initialize(Application.Current!);
            var settings = new CloseTodayPrioritySettings { PriorityVarieties = ["cu", "au"] };

            new CloseTodaySettingsPanel(settings).Save();

            Assert.Equal(["cu", "au"], settings.PriorityVarieties);
        });
    }
}
