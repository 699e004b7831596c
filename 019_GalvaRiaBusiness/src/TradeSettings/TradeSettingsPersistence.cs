/*
 * Loads and saves the trade settings as a per-user JSON file and registers that persister, plus
 * one for simulation account settings, with the config registry. Both files resolve their folder
 * from the current user storage identity and the trade config directory. After a load, the
 * persister checks the raw JSON for an explicit priority variety list and passes that to the
 * normalizer, which fills null sections and lists; before a save it normalizes again, treating the
 * in-memory list as explicit.
 */
using System.Text.Json.Nodes;
using GalvaRia.ServiceBase.Configuration;

namespace GalvaRia.Business.TradeSettings;

internal static class TradeSettingsConfigNormalizer
{
    /// <summary>
    /// Apart from the priority list case below, only nulls are replaced, so values already present,
    /// including empty lists, survive.
    /// </summary>
    internal static void Normalize(TradeSettingsConfig settings, bool priorityVarietiesExplicitlyConfigured)
    {
        ArgumentNullException.ThrowIfNull(settings);

        settings.General ??= TradeGeneralSettings.CreateDefault();
        settings.DefaultPrice ??= TradeDefaultPriceSettings.CreateDefault();
        settings.DefaultQuantity ??= TradeDefaultQuantitySettings.CreateDefault();
        settings.CloseToday ??= CloseTodayPrioritySettings.CreateDefault();
        settings.FollowPrice ??= TradeFollowPriceSettings.CreateDefault();
        settings.OverPrice ??= TradeOverPriceSettings.CreateDefault();
        settings.ConditionOrder ??= TradeConditionOrderSettings.CreateDefault();
        settings.StopOrder ??= TradeStopOrderSettings.CreateDefault();
        settings.GridStrategy ??= TradeGridStrategySettings.CreateDefault();

        settings.DefaultQuantity.FuturesVarietyDefaultQty ??= [];
        settings.DefaultQuantity.OptionsVarietyDefaultQty ??= [];
        settings.DefaultQuantity.ArbitrageVarietyDefaultQty ??= [];
        // Preset lists get their stock values only when null; an empty list loaded from file stays
        // empty.
        settings.DefaultQuantity.MultiplierPresets ??= [1, 2, 3, 5];
        settings.DefaultQuantity.FundPercentPresets ??= [30, 50, 80, 100];
        settings.DefaultQuantity.FundPercentBaseMode ??= FundPercentBaseModes.AvailableCapital;
        settings.DefaultQuantity.PositionFillMode ??= PositionFillModes.VarietyDefault;
        // Example: a file whose CloseToday holds priorityVarieties: [] keeps the empty list, and a
        // JSON null there becomes []; a file with no such property gets the default varieties,
        // overwriting whatever deserialization left.
        if (priorityVarietiesExplicitlyConfigured)
        {
            settings.CloseToday.PriorityVarieties ??= [];
        }
        else
        {
            settings.CloseToday.PriorityVarieties = CloseTodayPrioritySettings.CreateDefaultPriorityVarieties();
        }

        settings.FollowPrice.PriceMode ??= "阶梯追价";
        settings.FollowPrice.StopAfterTicks ??= "不终止";
        settings.OverPrice.VarietySettings ??= [];
        settings.ConditionOrder.Validity ??= "永久有效";
        settings.StopOrder.Validity ??= "永久有效";
        settings.GridStrategy.LastTestDate ??= string.Empty;
    }
}

internal sealed class TradeSettingsConfigPersister :
    UserJsonConfigPersister<TradeSettingsConfig>
{
    private const string ConfigFileName = "trade-dialog-settings.json";

    /// <summary>
    /// Uses the current user's storage identity and the trade config directory to place the file.
    /// </summary>
    internal TradeSettingsConfigPersister()
        : base(
            ConfigFileName,
            TradeSettingsPersisterPaths.ResolveIdentity<TradeSettingsConfig>,
            identity => TradeSettingsPersisterPaths.ResolveTradeConfigPath(identity, ConfigFileName))
    {
    }

    /// <summary>
    /// Takes the identity and path resolvers from the caller instead of the current user lookup.
    /// </summary>
    internal TradeSettingsConfigPersister(
        Func<string> identityResolver,
        Func<string, string> filePathResolver)
        : base(ConfigFileName, identityResolver, filePathResolver)
    {
    }

    protected override TradeSettingsConfig CreateDefault() => TradeSettingsConfig.CreateDefault();

    protected override void NormalizeAfterLoad(TradeSettingsConfig config, JsonObject source)
    {
        TradeSettingsConfigNormalizer.Normalize(config, HasPriorityVarietiesProperty(source));
    }

    protected override void NormalizeBeforeSave(TradeSettingsConfig config)
    {
        // Passes true so a list the user emptied in memory is saved as empty rather than reset to
        // defaults.
        TradeSettingsConfigNormalizer.Normalize(config, priorityVarietiesExplicitlyConfigured: true);
    }

    private static bool HasPriorityVarietiesProperty(JsonObject source)
    {
        // Names are matched ignoring case, so closeToday and CloseToday both count; a CloseToday
        // value that is not a JSON object gives false.
        return GetPropertyIgnoreCase(source, nameof(TradeSettingsConfig.CloseToday)) is JsonObject closeToday
            && GetPropertyIgnoreCase(closeToday, nameof(CloseTodayPrioritySettings.PriorityVarieties), out _);
    }

    private static JsonNode? GetPropertyIgnoreCase(JsonObject source, string propertyName)
    {
        return GetPropertyIgnoreCase(source, propertyName, out var value) ? value : null;
    }

    private static bool GetPropertyIgnoreCase(JsonObject source, string propertyName, out JsonNode? value)
    {
        // Returns the first name that matches ignoring case, in the object's enumeration order.
        foreach (var (name, item) in source)
        {
            if (string.Equals(name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                value = item;
                return true;
            }
        }

        value = null;
        return false;
    }
}

internal static class TradeSettingsPersisterPaths
{
    internal static string ResolveIdentity<TConfig>()
        => GalvaRia.Business.Authentication.CurrentUserStorageIdentity.Require(typeof(TConfig).Name);

    internal static string ResolveTradeConfigPath(string identity, string fileName)
        => Path.Combine(GalvaRia.Business.Paths.AppPaths.GetTradeConfigDir(identity), fileName);
}

/// <summary>
/// 将交易设置类型的持久化策略注册进服务容器。
/// </summary>
public static class TradeSettingsPersisterRegistration
{
    private const string SimulationAccountSettingsFileName = "simulation-account-settings.json";

    /// <summary>
    /// 注册交易设置相关的 Persister。
    /// </summary>
    public static void Register(ConfigPersisterRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);

        registry.RegisterPersister(new TradeSettingsConfigPersister());
        // The simulation account settings use the generic persister directly, with the same
        // identity and folder rules as the trade settings file but a different file name.
        registry.RegisterPersister(new UserJsonConfigPersister<SimulationAccountSettingsConfig>(
            SimulationAccountSettingsFileName,
            TradeSettingsPersisterPaths.ResolveIdentity<SimulationAccountSettingsConfig>,
            identity => TradeSettingsPersisterPaths.ResolveTradeConfigPath(identity, SimulationAccountSettingsFileName),
            SimulationAccountSettingsConfig.CreateDefault));
    }
}
