/*
 * Three discovery-page skin modes; Auto, valued zero, is the enum default.
 */
namespace GalvaRia.CompositeControl;

/// <summary>
/// 发现页的皮肤模式。
/// </summary>
public enum GalvaRiaDiscoverySkinMode
{
    Auto = 0,
    FollowClientTheme = 1,
    ForceLight = 2,
}
