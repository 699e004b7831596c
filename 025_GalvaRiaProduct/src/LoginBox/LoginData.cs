using System.IO;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Product.LoginBox;

/// <summary>
/// 当前这一次登录的凭据状态：网页登录回调或历史记录给出的记住密码到期时间，以及是否提示改密。
/// </summary>
internal static class LoginData
{
    /// <summary>记住密码的到期时间（Unix 秒）；空串表示不记住。</summary>
    public static string ExpireTimestamp { get; set; } = string.Empty;

    /// <summary>登录后是否提示用户修改密码。</summary>
    public static bool ModifyPasswordCue { get; set; } = true;

    /// <summary>本次凭据来自新的登录（而不是历史记录里保存的密码）。</summary>
    public static bool IsNewLogin { get; set; }

    /// <summary>
    /// 到期时间是一个晚于当前时刻的 Unix 秒数时，密码算作已记住；空串或无法解析的值不算。
    /// </summary>
    public static bool IsSavedPassword(string? expireTimestamp) =>
        long.TryParse(expireTimestamp, out long expiresAt)
        && expiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}

/// <summary>
/// 自动登录开关，保存在认证配置目录下；读不到时视为关闭。
/// </summary>
internal sealed class LoginManager
{
    /// <summary>
    /// The private constructor makes this field the only instance.
    /// </summary>
    public static readonly LoginManager instance = new();

    private static string SettingPath => Path.Combine(AppPaths.AuthConfigDir, "auto-login.json");

    private LoginManager()
    {
    }

    /// <summary>
    /// A missing or unreadable file, a null setting and Enabled false all read as off.
    /// </summary>
    public bool GetAutoValue() =>
        JsonHelper.TryReadJsonFileData<AutoLoginSetting>(SettingPath, out var setting) && setting?.Enabled == true;

    public void SetAutoValue(bool enabled)
    {
        try
        {
            // Save failures are logged and not rethrown, so callers never see an error from this
            // method.
            JsonHelper.SaveJsonFileAllType(new AutoLoginSetting { Enabled = enabled }, SettingPath);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[LoginManager] 保存自动登录设置失败: " + ex.GetType().Name);
        }
    }

    private sealed class AutoLoginSetting
    {
        public bool Enabled { get; set; }
    }
}
