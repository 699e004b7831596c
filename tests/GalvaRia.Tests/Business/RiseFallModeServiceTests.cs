/*
 * Checks that RiseFallModeService falls back to SettlementPrice for unknown modes and acts only on
 * real changes. A real change updates the shared RiseType.ShowRiseType, raises
 * RiseTypeChangedEvent on the shared bus, and either saves the store or, when persist is false,
 * calls the store's NotifyChanged.
 */
using GalvaRia.Business.RiseFallMode;
using GalvaRia.Interface.Quote;
using GalvaRia.Model.Events.Quote;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.MarketData;
using Xunit;

namespace GalvaRia.Tests.Business;

public class RiseFallModeServiceTests
{
    /// <summary>
    /// The store stub counts Save and NotifyChanged calls so the test can tell which path ran.
    /// </summary>
    private sealed class Store : IRiseFallModeSettingsStore
    {
        public RiseFallModeType StoredMode { get; set; }
        public int Saves { get; private set; }
        public int Notices { get; private set; }
        public void Save() => Saves++;
        public void NotifyChanged() => Notices++;
    }

    [Fact]
    public void UnknownModesFallBackToSettlementAndOnlyChangesAreSavedOrAnnounced()
    {
        // The service writes the process-wide ShowRiseType, so the old value is restored in
        // finally.
        var before = RiseType.ShowRiseType;
        var announced = 0;
        // Counts announcements on the shared bus; the subscription is disposed when the test ends.
        using var subscription = GalvaRiaEventBus.Shared.Subscribe<RiseTypeChangedEvent>(_ => announced++);
        try
        {
            // A stored value of 7 is handled as unknown, and Initialize replaces it with
            // SettlementPrice in both the store and the service.
            var store = new Store { StoredMode = (RiseFallModeType)7 };
            var service = new RiseFallModeService(store);
            service.Initialize();
            Assert.Equal(RiseFallModeType.SettlementPrice, store.StoredMode);
            Assert.Equal(RiseFallModeType.SettlementPrice, service.CurrentMode);

            service.ApplyMode(RiseFallModeType.OpenPrice);
            // Applying the same mode again is a no-op, so the counts stay at one.
            service.ApplyMode(RiseFallModeType.OpenPrice);
            Assert.Equal(RiseFallModeType.OpenPrice, RiseType.ShowRiseType);
            // A persisted change saves once and announces once, without calling NotifyChanged.
            Assert.Equal((1, 0, 1), (store.Saves, store.Notices, announced));

            // Unsaved: listeners of the store are told instead, and the mode is still shared.
            service.ApplyMode((RiseFallModeType)42, persist: false);
            // 42 also falls back to SettlementPrice, and the store's mode is updated even though
            // it is not saved.
            Assert.Equal(RiseFallModeType.SettlementPrice, service.CurrentMode);
            Assert.Equal(RiseFallModeType.SettlementPrice, store.StoredMode);
            Assert.Equal((1, 1, 2), (store.Saves, store.Notices, announced));
        }
        finally
        {
            RiseType.ShowRiseType = before;
        }
    }
}
