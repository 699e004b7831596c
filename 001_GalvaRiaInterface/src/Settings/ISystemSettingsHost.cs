/*
 * Opens system settings, optionally on the content tab named by a key.
 */
namespace GalvaRia.Interface.Settings;

public interface ISystemSettingsHost
{
    void ShowSystemSettings(string? initialContentTabKey);
}
