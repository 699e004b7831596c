namespace GalvaRia.Model.Gms;

/// <summary>
/// GMS 推送环境。
/// </summary>
public enum GmsEnvironment
{
    /// <summary>
    /// Production is implicitly 0, so it is the default value of any unset GmsEnvironment.
    /// </summary>
    Production,
    Test
}
