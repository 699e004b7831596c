/*
 * Registers the trade settings accessor and the trade toast notification service as singletons, so
 * each resolve from one container returns the same instance, and returns the collection for
 * chaining.
 */
using GalvaRia.Business.TradeSettings;
using GalvaRia.Interface.Trade;
using Microsoft.Extensions.DependencyInjection;

namespace GalvaRia.CompositeControl.Trade.Notification;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddGalvaRiaTradeServices(
        this IServiceCollection services)
    {
        services.AddSingleton<ITradeSettingsAccessor, TradeSettingsAccessor>();
        services.AddSingleton<ITradeToastNotificationService, TradeToastNotificationService>();
        return services;
    }
}
