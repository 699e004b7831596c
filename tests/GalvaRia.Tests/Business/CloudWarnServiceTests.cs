/*
 * Checks how CloudWarnService tracks unread triggers. A trigger pushed on the event bus raises
 * CloudWarnTriggered and marks the matching security as unread. Only marking that same trigger
 * read clears the flag, and each real display-state change is reported once through
 * SecurityCloudWarnDisplayStateChanged.
 */
using GalvaRia.Business.CloudWarn;
using GalvaRia.Interface.CloudWarn;
using GalvaRia.Model;
using GalvaRia.Model.Events.Gms;
using GalvaRia.ServiceBase.Events;
using Xunit;

namespace GalvaRia.Tests.Business;

public class CloudWarnServiceTests
{
    [Fact]
    public void AnOpenTriggerPushLeavesTheSecurityUnreadUntilThatTriggerIsMarkedRead()
    {
        var bus = new GalvaRiaEventBus();
        using var service = new CloudWarnService(bus);
        var security = new Security("SH", "600000");
        CloudWarnTriggerNotification? triggered = null;
        var displays = new List<CloudWarnSecurityDisplayState>();
        service.CloudWarnTriggered += notification => triggered = notification;
        service.SecurityCloudWarnDisplayStateChanged += (_, display) => displays.Add(display);

        // The push names warn w1 and the market and code of the test security, so it maps to that
        // security.
        bus.Publish(new CloudWarnTriggeredPushedEvent
        {
            Data = """{"title":"t","protocol":{"alert_type":"BASIC","business_id":"w1","market":"SH","security_code":"600000"}}"""
        });
        Assert.NotNull(triggered);
        Assert.True(service.GetSecurityDisplayState(security).HasUnreadTrigger);
        Assert.True(service.HasCloudWarn(security));

        // Marking another (older) trigger read changes nothing.
        service.MarkCloudWarnTriggerAsRead(triggered with { WarnId = "w0" });
        Assert.True(service.GetSecurityDisplayState(security).HasUnreadTrigger);
        // There is still just one display change, the one from the push.
        Assert.Single(displays);

        service.MarkCloudWarnTriggerAsRead(triggered);
        var state = service.GetSecurityDisplayState(security);
        // After the read, the unread flag is cleared, there is no alert, and the triggered flag
        // stays set.
        Assert.Equal((false, false, true), (state.HasUnreadTrigger, state.HasAlert, state.HasTriggered));
        // The read that took effect adds exactly one more display change.
        Assert.Equal(2, displays.Count);
        Assert.False(displays[^1].HasUnreadTrigger);
    }
}
