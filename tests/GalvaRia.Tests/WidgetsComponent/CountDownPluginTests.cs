/*
 * Counts ReplotAll notifications from a countdown plugin to check that it reacts to changes in the
 * shared display settings only while it is attached.
 */
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.Interface.Chart;
using GalvaRia.Tests.UI;
using GalvaRia.Widgets.Component.Chart;
using Xunit;

namespace GalvaRia.Tests.WidgetsComponent;

public class CountDownPluginTests
{
    [Fact]
    public void AnAttachedCountdownReplotsOnADisplaySettingChangeAndADetachedOneNoLonger()
    {
        HeadlessSession.Run(() =>
        {
            var plugin = new CountDownPlugin();
            var replots = 0;
            // Other event types add 0, so only ReplotAll requests are counted.
            plugin.NotifyHost += (_, type, _) => replots += type == ChartEventType.ReplotAll ? 1 : 0;

            plugin.OnAttached();
            ChartDisplaySettings.Instance.NotifyChanged();
            Assert.Equal(1, replots);

            plugin.OnDetached();
            ChartDisplaySettings.Instance.NotifyChanged();
            // The count is still 1, because detaching must unsubscribe the plugin from the
            // singleton settings.
            Assert.Equal(1, replots);
        });
    }
}
