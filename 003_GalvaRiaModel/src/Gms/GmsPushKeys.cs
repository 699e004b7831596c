/*
 * Holds push keys as compile-time string constants. Because they are const, each value is copied
 * into every assembly that references it, so changing a key means rebuilding those callers. Keys
 * must match character for character.
 */
namespace GalvaRia.Model.Gms;

/// <summary>
/// GMS 已确认功能 push key。
/// </summary>
public static class GmsPushKeys
{
    /// <summary>
    /// 云预警有效性配置变更通知。
    /// </summary>
    public const string CloudWarnConfigChange = "jalsavan_security_alert_config_change";

    public const string DrawLineSync = "drawline_client_sync";
    public const string IndicatorCustom = "indicator_custom";
    public const string IndicatorExtras = "indicator_extras";
    public const string DiyArbitrage = "mobileweb_optdata_futures_diyarbitrage_modify_notify";
    public const string CodeUpdate = "LJ_Stock_Code_Table";
    public const string IndicatorSquareInstallChange = "futures_square_indicator_install_change";
    public const string GridHeaderSetting = "mobileweb_optdata_futures_headersetting_modify_notify";
}
