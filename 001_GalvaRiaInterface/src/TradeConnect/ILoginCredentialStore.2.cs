namespace GalvaRia.Interface.TradeConnect;

/// <summary>
/// Credentials are keyed by scope plus user name; the bool results report whether the store hit or
/// changed.
/// </summary>
public interface ILoginCredentialStore
{
    /// <summary>
    /// 获取用户的登录凭证
    /// </summary>
    bool TryGetCredential(string scope, string userName, out string credential);

    /// <summary>
    /// 保存用户登录凭证
    /// </summary>
    bool SaveCredential(string scope, string userName, string credential);

    /// <summary>
    /// 删除用户登录凭证
    /// </summary>
    bool DeleteCredential(string scope, string userName);
}
